/*
 * User control code-behind that loads its XAML content and, once loaded, gives keyboard focus to
 * the element named Pw.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace SoRieng.Desktop.Views;

public partial class LockView : UserControl
{
    public LockView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Done on load rather than in the constructor, since focus needs a control that is already
        // attached.
        Pw.Focus();
    }
}
