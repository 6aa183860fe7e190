/*
 * Avalonia user control code-behind that only builds its markup-defined layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
namespace SoRieng.Desktop.Views;
public partial class PartnerEditorView : UserControl
{
    public PartnerEditorView()
    {
        // Loads the XAML-declared child controls into this control.
        InitializeComponent();
    }
}
