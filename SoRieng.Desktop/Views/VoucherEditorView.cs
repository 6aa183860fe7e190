/*
 * Filters product suggestions by SKU, model or name; Enter without a chosen suggestion passes the
 * typed text to the view model's search command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using SoRieng.Core.Util;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Views;

/// <summary>Voucher editor dialog UI.</summary>
public partial class VoucherEditorView : UserControl
{
    public VoucherEditorView()
    {
        InitializeComponent();

        SearchBox.ItemFilter = (q, item) => item is Core.Data.Product p &&
            Text.Matches(q, p.Sku, p.Model, p.Name);
        // Choosing a suggestion leaves the box text empty.
        SearchBox.ItemSelector = (_, _) => "";
        // Tunnel routing lets this handler see Enter before the box itself does.
        SearchBox.AddHandler(KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Tunnel);
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        SearchBox.Focus();
    }

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not VoucherEditorViewModel vm) return;
        // An open list with a highlighted item means Enter picks that item, so the box handles it.
        if (SearchBox.IsDropDownOpen && SearchBox.SelectedItem != null) return;

        vm.Search = SearchBox.Text ?? "";
        vm.SearchEnterCommand.Execute(null);
        SearchBox.Text = "";
        e.Handled = true;
    }
}
