/*
 * Serial lookup page: each change to the query re-runs the search, which refreshes the result
 * rows, the footer hint and the selection. Changing the selection loads that serial's movement
 * history and builds a detail text showing where the unit is and its warranty status. Commands
 * open the voucher behind a history row, or open a repair dialog prefilled from the selected
 * serial.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

public sealed partial class SerialLookupViewModel : PageViewModel
{
    public override string Title => "Tra cứu serial";

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private IReadOnlyList<SerialStatus> _rows = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailTitle))] private SerialStatus? _selected;
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private IReadOnlyList<SerialMove> _moves = [];
    [ObservableProperty] private string _footer = "Gõ ít nhất 2 ký tự của số serial (hoặc quét mã vạch).";

    public string DetailTitle => Selected is { } s ? "SN " + s.Serial : "Chọn 1 SN để xem lịch sử";

    public override void Reload() => Search();

    private void Search()
    {
        var q = Query.Trim();
        var keep = Selected?.Id;
        // A trimmed query shorter than 2 characters clears the list without touching the
        // repository, so " a " counts as one character and shows nothing.
        Rows = q.Length < 2 ? new List<SerialStatus>() : AppState.Repo.SearchSerials(q);
        Footer = q.Length < 2
            ? "Gõ ít nhất 2 ký tự của số serial (hoặc quét mã vạch)."
            : Rows.Count >= 100 ? "Hiện 100 kết quả đầu, gõ thêm để lọc." : $"{Rows.Count} kết quả";
        // The previous Id is captured before Rows is replaced, so the same serial stays selected
        // after a reload. If it is gone, a single remaining result is picked automatically;
        // otherwise the selection is cleared.
        Selected = Rows.FirstOrDefault(r => r.Id == keep) ?? (Rows.Count == 1 ? Rows[0] : null);
    }

    partial void OnQueryChanged(string value) => Search();

    partial void OnSelectedChanged(SerialStatus? value)
    {
        // Moves and detail are cleared when nothing is selected or when the history lookup does
        // not deconstruct into a pair, for example when it returns null.
        if (value is null || AppState.Repo.SerialMoves(value.Serial) is not (_, var moves))
        {
            Moves = [];
            Detail = "";
            return;
        }

        Moves = moves;
        var end = Warranty.End(moves, value.WarrantyMonths);
        // The checks run in order: in stock, then sold (a missing partner is shown as a walk-in
        // customer), then the last voucher type, then no voucher. A missing LastDate is formatted
        // as the default date.
        var where = value.InStock
            ? "Đang ở trong kho"
            : value.Sold
                ? "Đã bán cho " + (value.LastPartner ?? "khách lẻ") + " ngày " + Fmt.Date(value.LastDate.GetValueOrDefault())
                : value.LastType is { } vt
                    ? VoucherType.Label(vt) + " ngày " + Fmt.Date(value.LastDate.GetValueOrDefault())
                    : "Chưa có phiếu";
        // The warranty line appears only when Warranty.End yields a date. An end date equal to the
        // current time still counts as under warranty.
        Detail = $"{value.Model} · {value.Name}\n{where}"
            + (end is { } e ? "\nHạn bảo hành " + Fmt.Date(e) + " · " + (e >= Clock.Now ? "còn bảo hành" : "hết bảo hành") : "");
    }

    [RelayCommand]
    private Task OpenVoucher(SerialMove? m)
        => m is null ? Task.CompletedTask : VoucherEditorViewModel.OpenExisting(m.VoucherId);

    [RelayCommand]
    private Task NewRepair()
        => Selected is null ? Task.CompletedTask : Ui.ShowDialog(new RepairEditorViewModel(new Repair
        {
            ReceivedDate = Clock.Now,
            Serial = Selected.Serial,
            ProductId = Selected.ProductId,
        }, null));
}
