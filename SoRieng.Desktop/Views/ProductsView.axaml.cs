/*
 * Code-behind for the products view that turns a double-tap into the view model's edit command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class ProductsView : UserControl
{
    public ProductsView() => InitializeComponent();

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-taps are ignored when the DataContext is not a ProductsViewModel; the command
        // receives no parameter.
        if (DataContext is ProductsViewModel vm) vm.EditCommand.Execute(null);
    }
}
