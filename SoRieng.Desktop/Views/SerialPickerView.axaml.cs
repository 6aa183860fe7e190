/*
 * Code-behind for a user control whose constructor only loads its declared layout.
 */
using Avalonia.Controls;

namespace SoRieng.Desktop.Views;

public partial class SerialPickerView : UserControl
{
    public SerialPickerView()
    {
        InitializeComponent();
    }
}
