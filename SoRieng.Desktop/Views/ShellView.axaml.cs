/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class ShellView : UserControl
{
    public ShellView()
    {
        InitializeComponent();
    }
}
