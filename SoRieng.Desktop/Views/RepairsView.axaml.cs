/*
 * Code-behind that loads the view's markup and passes a double-tap on to the bound view model's
 * edit command.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class RepairsView : UserControl
{
    public RepairsView() => InitializeComponent();

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Nothing runs unless the DataContext is a RepairsViewModel.
        if (DataContext is RepairsViewModel vm)
            vm.EditCommand.Execute(null);
    }
}
