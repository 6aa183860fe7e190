/*
 * Double-tapping the grid hands its selected SerialMove to the view model's OpenVoucherCommand.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace SoRieng.Desktop.Views;

public partial class SerialLookupView : UserControl
{
    public SerialLookupView() => InitializeComponent();

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Nothing happens when either type check fails, such as when no row is selected.
        if (DataContext is ViewModels.SerialLookupViewModel vm && MGrid.SelectedItem is Core.Data.SerialMove m)
            vm.OpenVoucherCommand.Execute(m);
    }
}
