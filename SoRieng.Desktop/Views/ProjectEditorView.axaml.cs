/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia;
using Avalonia.Controls;

namespace SoRieng.Desktop.Views;

public partial class ProjectEditorView : UserControl {
    public ProjectEditorView() {
        // Builds the child controls from the paired markup file.
        InitializeComponent();
    }
}
