/*
 * Loads the expenses view and turns a double tap into the view model's edit command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class ExpensesView : UserControl
{
    public ExpensesView() => InitializeComponent();

    void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Does nothing unless the DataContext is an ExpensesViewModel.
        if (DataContext is ExpensesViewModel vm) vm.EditCommand.Execute(null);
    }
}
