/*
 * Loads every voucher row from the repository once per reload, then filters that list in memory by
 * type, period and text query. Changing the query, type filter or period reruns the filtering,
 * which rebuilds the visible rows and the summary footer. Commands act on the selected row or
 * create a new voucher through the editor, printing and UI helpers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

public sealed record NamedId(long? Id, string Name) { public override string ToString() => Name; }
public sealed record TypeFilter(string Label, string[]? Types) { public override string ToString() => Label; }

public sealed partial class VouchersViewModel : PageViewModel
{
    public override string Title => "Phiếu";

    public IReadOnlyList<TypeFilter> TypeFilters { get; } =
    [
        new("Tất cả", null),
        new("Nhập", ["IN"]),
        new("Bán", ["OUT"]),
        new("Báo giá", ["QUOTE"]),
        new("Nội bộ & trả hàng", ["USE", "RET_IN", "RET_OUT", "ADJ"]),
        new("Còn nợ", null),
    ];
    /// <summary>
    /// Set to the first entry, the unfiltered "all" choice, in the constructor.
    /// </summary>
    [ObservableProperty] private TypeFilter _typeFilter;
    public IReadOnlyList<string> Periods { get; } = ["Tất cả thời gian", "Hôm nay", "Tháng này", "Tháng trước", "Năm nay"];

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _period = "Tất cả thời gian";
    private List<VoucherRow> _all = [];
    [ObservableProperty] private IReadOnlyList<VoucherRow> _rows = [];
    [ObservableProperty] private VoucherRow? _selected;
    [ObservableProperty] private string _footer = "";

    public VouchersViewModel() => _typeFilter = TypeFilters[0];

    public override void Reload()
    {
        // The selected id is captured before the list is replaced so the same voucher can be
        // reselected; if it no longer exists, Selected becomes null.
        var keep = Selected?.V.Id;
        _all = AppState.Repo.VoucherRows();
        Apply();
        Selected = Rows.FirstOrDefault(r => r.V.Id == keep);
    }

    private DateRange? Range()
    {
        var now = Clock.ToLocal(Clock.Now);
        // The cases must match the Periods strings exactly; the first period and any unknown value
        // yield null, which means no date filter.
        return Period switch
        {
            "Hôm nay" => DateRange.Days(Clock.Now, Clock.Now),
            "Tháng này" => DateRange.Month(now.Year, now.Month),
            "Tháng trước" => DateRange.Month(now.AddMonths(-1).Year, now.AddMonths(-1).Month),
            "Năm nay" => DateRange.Year(now.Year),
            _ => null,
        };
    }

    private void Apply()
    {
        var range = Range();
        IEnumerable<VoucherRow> rows = _all;
        // The outstanding-debt filter has null Types, so it must be matched by label before the
        // Types check, or it would behave like "all".
        if (TypeFilter.Label == "Còn nợ") rows = rows.Where(r => r.Remaining != 0);
        else if (TypeFilter.Types is { } types) rows = rows.Where(r => types.Contains(r.V.Type));
        if (range is { } rg) rows = rows.Where(r => rg.Contains(r.V.Date));
        rows = rows.Where(r => Text.Matches(Query, [r.V.Code, r.PartnerName, r.PartnerPhone, r.Models,
            r.Serials, r.V.Note, r.ProjectName]));
        // The filtered rows are materialized once, so the count and sums below do not rerun the
        // filters.
        Rows = [.. rows];
        // Sales and gross profit count only filtered OUT rows, while debt sums Remaining over
        // every visible row; e.g. OUT rows netting 100 and 50 plus one IN row give sales 150.
        var sales = Rows.Where(r => r.V.Type == "OUT").ToList();
        Footer = $"{Rows.Count} phiếu · bán {Fmt.Money(sales.Sum(r => r.Net))} · lãi gộp {Fmt.Money(sales.Sum(r => r.Profit))} · còn nợ {Fmt.Money(Rows.Sum(r => r.Remaining))}";
    }

    partial void OnQueryChanged(string value) => Apply();
    partial void OnTypeFilterChanged(TypeFilter value) => Apply();
    partial void OnPeriodChanged(string value) => Apply();

    public IReadOnlyList<NamedType> NewTypes { get; } = VoucherType.Creatable
        .Select(t => new NamedType(t, VoucherType.Label(t))).ToList();

    [RelayCommand]
    private Task New(string type) => VoucherEditorViewModel.OpenNew(type);

    [RelayCommand]
    private Task Print() => Selected is { } s ? Printing.Invoice(s.V.Id) : Task.CompletedTask;

    [RelayCommand]
    private Task Open() => Selected is { } s ? VoucherEditorViewModel.OpenExisting(s.V.Id) : Task.CompletedTask;

    [RelayCommand]
    private async Task Delete()
    {
        // With nothing selected, or if the user declines the confirmation, nothing is deleted.
        if (Selected is not { } s) return;
        if (!await Ui.Confirm($"Xoá phiếu {s.V.Code}? Tồn kho, công nợ và lịch sử SN sẽ tính lại.",
            "Xoá phiếu", true, "Xác nhận")) return;
        await Ui.Run(() => AppState.Repo.DeleteVoucher(s.V.Id));
    }
}

public sealed record NamedType(string Type, string Label);
