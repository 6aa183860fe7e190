/*
 * Page model for construction projects that lists them with per-project profit figures and shows
 * the vouchers and expenses of the selected one. Reload loads the statistics data once and
 * summarizes it per project into _all. Apply then narrows _all by status and search text into Rows
 * and writes the footer totals. Setting Selected fills the KPI cards, vouchers and expenses. The
 * commands open editor dialogs or delete through Ui.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Công trình — danh sách, lãi lỗ + phiếu/chi phí của công trình đang chọn.</summary>
public sealed partial class ProjectsViewModel : PageViewModel
{
    /// <summary>
    /// A change here also raises DetailTitle and runs OnSelectedChanged, which rebuilds the detail
    /// panes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DetailTitle))] ProjectItem? _selected;

    /// <summary>
    /// Holds every project with its summary; Rows is only the filtered view of it.
    /// </summary>
    List<ProjectItem> _all = [];

    public override string Title => "Công trình";
    public IReadOnlyList<string> Filters { get; } = ["Tất cả", "Đang làm", "Hoàn thành", "Huỷ"];
    public string DetailTitle => Selected?.P.Name ?? "Chọn 1 công trình để xem lãi lỗ";

    public override void Reload()
    {
        // Items are rebuilt as new objects, so the selection is restored by id; if the project is
        // gone or filtered out, Selected becomes null and the details clear.
        var keep = Selected?.P.Id;
        // Loaded once and shared by every per-project summary instead of being reloaded for each
        // row.
        var data = StatsData.Load(AppState.Repo);
        _all = AppState.Repo.ProjectRows()
            .Select(r => new ProjectItem(r, Stats.Summarize(data, new StatsFilter(ProjectId: r.P.Id))))
            .ToList();
        Apply();
        Selected = Rows.FirstOrDefault(r => r.P.Id == keep);
    }

    void Apply()
    {
        // "Tất cả" or any unknown label yields null, which turns off the status filter.
        var status = Filter switch { "Đang làm" => "ACTIVE", "Hoàn thành" => "DONE", "Huỷ" => "CANCELLED", _ => null };
        Rows = _all
            .Where(r => (status is null || r.P.Status == status)
                        && Text.Matches(Query, r.P.Name, r.Row.PartnerName, r.P.Note))
            .ToList();
        // Totals cover only the rows that pass the filter, not all projects.
        Footer = $"{Rows.Count} công trình · doanh thu {Fmt.Money(Rows.Sum(r => r.S.Revenue))} · lãi ròng {Fmt.Money(Rows.Sum(r => r.S.NetProfit))}";
    }

    // ---- sửa công trình -------------------------------------------------------

    [RelayCommand]
    Task Add() => Ui.ShowDialog(new ProjectEditorViewModel(new Project { StartDate = Clock.Now }));

    [RelayCommand]
    async Task Edit()
    {
        if (Selected is { } s) await Ui.ShowDialog(new ProjectEditorViewModel(s.P));
    }

    [RelayCommand]
    async Task Delete()
    {
        if (Selected is not { } s) return;
        if (!await Ui.Confirm($"Xoá công trình {s.P.Name}?\nPhiếu và chi phí vẫn giữ, chỉ bỏ gắn công trình.",
                              "Xoá", true, "Xác nhận")) return;
        await Ui.Run(() => AppState.Repo.DeleteProject(s.P.Id));
    }

    [RelayCommand]
    Task AddExpense() => Selected is null ? Task.CompletedTask
        : Ui.ShowDialog(new ExpenseEditorViewModel(new Expense
            { Date = Clock.Now, ProjectId = Selected.P.Id, PartnerId = Selected.P.PartnerId }));

    [RelayCommand]
    Task NewOut() => Selected is null ? Task.CompletedTask : VoucherEditorViewModel.OpenNew("OUT", Selected.P.Id);

    [RelayCommand]
    Task OpenVoucher(VoucherRow? row) => row is null ? Task.CompletedTask : VoucherEditorViewModel.OpenExisting(row.V.Id);

    [RelayCommand]
    async Task OpenExpense(ExpenseRow? row)
    {
        if (row is not null) await Ui.ShowDialog(new ExpenseEditorViewModel(row.E));
    }

    // ---- chi tiết ---------------------------------------------------------------

    [ObservableProperty] string _query = "";
    [ObservableProperty] string _filter = "Tất cả";
    [ObservableProperty] IReadOnlyList<ProjectItem> _rows = [];
    [ObservableProperty] IReadOnlyList<Kpi> _kpis = [];
    [ObservableProperty] IReadOnlyList<VoucherRow> _vouchers = [];
    [ObservableProperty] IReadOnlyList<ExpenseRow> _expenses = [];
    [ObservableProperty] string _footer = "";

    /// <summary>
    /// Filtering reruns over _all without touching the repository and leaves Selected unchanged
    /// even if it drops out of Rows.
    /// </summary>
    partial void OnQueryChanged(string value) => Apply();
    partial void OnFilterChanged(string value) => Apply();

    partial void OnSelectedChanged(ProjectItem? value)
    {
        if (value is null)
        {
            Kpis = [];
            Vouchers = [];
            Expenses = [];
            return;
        }

        var s = value.S;
        Kpis =
        [
            new Kpi("Giá trị hợp đồng", value.P.ContractValue > 0 ? Fmt.Money(value.P.ContractValue) : "—",
                ProjectStatus.Label(value.P.Status)),
            new Kpi("Doanh thu", Fmt.Money(s.Revenue), $"{s.OutVouchers} phiếu xuất"),
            new Kpi("Giá vốn hàng", Fmt.Money(s.Cogs), $"Lãi gộp {Fmt.Money(s.GrossProfit)}"),
            new Kpi("Chi phí", Fmt.Money(s.TotalCosts), "Chi phí + phí phiếu"),
            new Kpi("Lãi ròng", Fmt.Money(s.NetProfit),
                s.Revenue > 0 ? $"{(double)s.NetProfit * 100 / s.Revenue:0.#}% doanh thu" : ""),
        ];
        Vouchers = AppState.Repo.VoucherRows(projectId: value.P.Id);
        // Expenses are fetched in full and filtered here by project id, while vouchers are
        // requested by project id.
        Expenses = AppState.Repo.ExpenseRows().Where(e => e.E.ProjectId == value.P.Id).ToList();
    }
}
