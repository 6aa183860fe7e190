/*
 * Code-behind that opens the selected recent voucher through the view model's command on
 * double-tap.
 */
using Avalonia.Controls;
using SoRieng.Core.Data;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    private void OnRecentDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Does nothing unless the DataContext is a HomeViewModel and the selection is a
        // VoucherRow.
        if (DataContext is HomeViewModel vm && RecentGrid.SelectedItem is VoucherRow row)
            vm.OpenVoucherCommand.Execute(row);
    }
}
