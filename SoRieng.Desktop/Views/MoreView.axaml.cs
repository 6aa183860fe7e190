using Avalonia.Controls;
using Avalonia.Interactivity;


namespace SoRieng.Desktop.Views;

public partial class MoreView : UserControl
{
    public MoreView()
    {
        // Loads the layout from the markup; without it the view stays empty.
        InitializeComponent();
    }
}
