/*
 * Loads the vouchers view's markup and runs the view model's open command from its tap handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class VouchersView : UserControl
{
    public VouchersView()
    {
        InitializeComponent();
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Nothing happens unless the data context is a VouchersViewModel; the command gets no
        // parameter.
        if (DataContext is VouchersViewModel vm) vm.OpenCommand.Execute(null);
    }
}
