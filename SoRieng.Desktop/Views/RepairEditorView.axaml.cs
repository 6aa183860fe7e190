/*
 * Avalonia user control code-behind whose constructor only builds its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace SoRieng.Desktop.Views;

public partial class RepairEditorView : UserControl
{
    public RepairEditorView()
    {
        // Without this call, the controls declared in the paired markup never appear.
        InitializeComponent();
    }
}
