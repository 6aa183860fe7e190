using Avalonia.Controls;
using Avalonia.Interactivity;


namespace SoRieng.Desktop.Views;

public partial class MoreView : UserControl
{
    public MoreView()
    {
        // Builds the layout in code (MoreView.Layout.cs); without it the view stays empty.
        InitializeComponent();
    }
}
