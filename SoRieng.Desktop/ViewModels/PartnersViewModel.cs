/*
 * Lists partners with their balances, filtered by a fixed set of filter names and a text query,
 * and shows the selected partner's vouchers and payments. Reload fetches every row into _all, and
 * Apply narrows _all into Rows and rebuilds the footer. Apply reruns whenever Query or Filter
 * changes, and selecting a row loads its detail lists.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Đối tác + công nợ & phiếu — khách & nhà cung cấp đều là đối tác.</summary>
public sealed partial class PartnersViewModel : PageViewModel
{
    /// <summary>
    /// Unfiltered rows from the last Reload; Apply reads only this, so typing a query does not go
    /// back to the repository.
    /// </summary>
    List<PartnerRow> _all = [];

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _filter = "Tất cả";
    [ObservableProperty] private IReadOnlyList<PartnerRow> _rows = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DetailTitle))]
    private PartnerRow? _selected;

    // Chi tiết đối tác đang chọn
    [ObservableProperty] private IReadOnlyList<VoucherRow> _vouchers = [];
    [ObservableProperty] private IReadOnlyList<Payment> _payments = [];
    [ObservableProperty] private string _footer = "";

    public override string Title => "Đối tác & công nợ";
    public string DetailTitle => Selected?.Partner.Name ?? "Chọn 1 đối tác để xem phiếu";

    public IReadOnlyList<string> Filters { get; } =
        ["Tất cả", "Khách hàng", "Nhà cung cấp", "Khách nợ mình", "Mình nợ NCC"];

    public override void Reload()
    {
        var keep = Selected?.Partner.Id;
        _all = AppState.Repo.PartnerRows();
        Apply();
        // Rows are fresh objects, so the selection is restored by id; if that partner is gone or
        // filtered out, Selected becomes null and the detail lists empty.
        Selected = Rows.FirstOrDefault(r => r.Partner.Id == keep);
    }

    private void Apply()
    {
        // Filter must equal an entry in Filters, and any other text shows all rows; a positive
        // Balance counts as owed to us, a negative one as owed by us.
        var scope = Filter switch
        {
            "Khách hàng" => _all.Where(r => r.Partner.IsCustomer),
            "Nhà cung cấp" => _all.Where(r => r.Partner.IsSupplier),
            "Khách nợ mình" => _all.Where(r => r.Balance > 0),
            "Mình nợ NCC" => _all.Where(r => r.Balance < 0),
            _ => _all
        };
        Rows = scope.Where(r => Text.Matches(Query, r.Partner.Name, r.Partner.Phone, r.Partner.Address, r.Partner.Note)).ToList();
        // Payable is negated to read as positive: balances 100, -40 and 0 give receivable 100 and
        // payable 40.
        Footer = $"{Rows.Count} đối tác · phải thu {Fmt.Money(Rows.Where(r => r.Balance > 0).Sum(r => r.Balance))}" +
                 $" · phải trả {Fmt.Money(-Rows.Where(r => r.Balance < 0).Sum(r => r.Balance))}";
    }

    partial void OnQueryChanged(string value) => Apply();
    partial void OnFilterChanged(string value) => Apply();

    partial void OnSelectedChanged(PartnerRow? value)
    {
        Vouchers = value is null ? [] : AppState.Repo.VoucherRows(partnerId: value.Partner.Id);
        Payments = value is null ? [] : AppState.Repo.PaymentsOfPartner(value.Partner.Id);
    }

    /// <summary>
    /// A new partner starts marked as a customer.
    /// </summary>
    [RelayCommand] private Task Add() => Ui.ShowDialog(new PartnerEditorViewModel(new Partner { IsCustomer = true }));

    [RelayCommand] private async Task Edit()
    {
        if (Selected is not null) await Ui.ShowDialog(new PartnerEditorViewModel(Selected.Partner));
    }

    [RelayCommand]
    private async Task Pay()
    {
        if (Selected is not null) await Ui.ShowDialog(new PaymentViewModel(Selected));
    }

    [RelayCommand]
    private async Task Delete()
    {
        var p = Selected;
        // The selection is captured before awaiting, so the id deleted is the one that was
        // confirmed.
        if (p is null || !await Ui.Confirm($"Xoá đối tác {p.Partner.Name}?", "Xoá", true, "Xác nhận")) return;
        await Ui.Run(() => AppState.Repo.DeletePartner(p.Partner.Id));
    }

    [RelayCommand]
    private Task OpenVoucher(VoucherRow? row) =>
        row is null ? Task.CompletedTask : VoucherEditorViewModel.OpenExisting(row.V.Id);
}
