/*
 * Avalonia view that loads its XAML layout and focuses the First control once loaded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SoRieng.Desktop.Views;

public partial class ProductEditorView : UserControl
{
    public ProductEditorView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Done here rather than in the constructor, once the view is attached.
        First.Focus();
    }
}
