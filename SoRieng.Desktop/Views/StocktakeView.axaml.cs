/*
 * Code-behind for the stocktake screen: an Enter keypress runs the view model's count command,
 * then returns focus to the scan box.
 */
using Avalonia.Controls;
using Avalonia.Input;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

public partial class StocktakeView : UserControl
{
    public StocktakeView()
    {
        InitializeComponent();
    }

    private void OnScanKey(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (DataContext is not StocktakeViewModel vm) return;
        e.Handled = true;
        vm.CountCommand.Execute(null);
        // Focus goes back to the scan box so the next scan can be typed in straight away.
        ScanBox.Focus();
    }
}
