/*
 * Passes double-taps on two grids to the view model's open commands, sending along the grid's
 * selected voucher or expense row.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SoRieng.Core.Data;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class ProjectsView : UserControl
{
    public ProjectsView() => InitializeComponent();

    private void OnVoucherDoubleTapped(object? sender, TappedEventArgs e)
    {
        // This does nothing unless the data context is a ProjectsViewModel and the selected item
        // is a VoucherRow, so a tap with no row selected runs no command.
        if (DataContext is ProjectsViewModel vm && VGrid.SelectedItem is VoucherRow v)
            vm.OpenVoucherCommand.Execute(v);
    }

    private void OnExpenseDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The expense grid follows the same rule: it needs an ExpenseRow selection and a
        // ProjectsViewModel data context.
        if (DataContext is ProjectsViewModel vm && EGrid.SelectedItem is ExpenseRow x)
            vm.OpenExpenseCommand.Execute(x);
    }
}
