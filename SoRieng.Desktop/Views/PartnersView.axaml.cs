/*
 * Avalonia view for partners: double-tapping passes the grid's selected voucher row to the view
 * model's open-voucher command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class PartnersView : UserControl
{
    public PartnersView() => InitializeComponent();

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing unless the data context is a PartnersViewModel and a VoucherRow is
        // selected.
        if (DataContext is PartnersViewModel vm && VGrid.SelectedItem is Core.Data.VoucherRow r)
            vm.OpenVoucherCommand.Execute(r);
    }
}
