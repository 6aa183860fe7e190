/*
 * Drives a profit-and-loss statistics page. Reload loads the vouchers, expenses and facts into one
 * StatsData snapshot, then builds the year list and the category and project pickers. Compute
 * turns the current year, month, category and project into a StatsFilter and refreshes the KPI
 * cards, P&L lines, monthly rows and breakdown lists. Each selection change re-runs Compute
 * through the generated change hooks. A loading flag holds those calls back until Reload has set
 * every picker.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SoRieng.Core.Data;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

public sealed partial class StatsViewModel : PageViewModel
{
    public override string Title => "Thống kê lãi lỗ";

    /// <summary>
    /// Snapshot read by every Compute call; it stays null until the first Reload, and Compute
    /// checks for that.
    /// </summary>
    private StatsData _data = null!;
    /// <summary>
    /// True while Reload assigns the pickers, so their change hooks skip computing against a
    /// half-built selection; Reload then calls Compute once itself.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private int _year;
    [ObservableProperty] private string _month = null!;
    [ObservableProperty] private NamedId? _category;
    [ObservableProperty] private NamedId? _project;

    public IReadOnlyList<int> Years { get; private set; } = [];
    /// <summary>
    /// A label's position in this list is its month number: 0 is the whole year and 1 to 12 are the
    /// months.
    /// </summary>
    public IReadOnlyList<string> Months { get; } = new[]
    {
        "Cả năm", "Tháng 1", "Tháng 2", "Tháng 3", "Tháng 4", "Tháng 5", "Tháng 6",
        "Tháng 7", "Tháng 8", "Tháng 9", "Tháng 10", "Tháng 11", "Tháng 12",
    };
    [ObservableProperty] private IReadOnlyList<NamedId> _categories = null!;
    [ObservableProperty] private IReadOnlyList<NamedId> _projects = null!;

    [ObservableProperty] private IReadOnlyList<Kpi> _kpis = [];
    [ObservableProperty] private IReadOnlyList<PnlLine> _pnl = [];
    [ObservableProperty] private IReadOnlyList<MonthRow> _monthly = [];
    [ObservableProperty] private IReadOnlyList<NamedAmount> _topProducts = [];
    [ObservableProperty] private IReadOnlyList<NamedAmount> _byCategory = [];
    [ObservableProperty] private IReadOnlyList<NamedAmount> _expenseCats = [];
    [ObservableProperty] private string _note = "";

    public override void Reload()
    {
        var repo = AppState.Repo;
        _loading = true;
        _data = StatsData.Load(repo);

        int nowY = Clock.ToLocal(Clock.Now).Year;
        // Earliest date among vouchers and expenses. When both are empty it falls back to now, so
        // the year list then holds only the current year.
        long earliest = _data.Vouchers.Select(v => v.Date).Concat(_data.Expenses.Select(e => e.Date))
            .DefaultIfEmpty(Clock.Now).Min();
        // Years run newest first. For example, an earliest year three years back gives a count of
        // 4, with the current year first.
        Years = Enumerable.Range(Clock.ToLocal(earliest).Year,
            nowY - Clock.ToLocal(earliest).Year + 1).Reverse().ToList();
        // Years is a plain property with no generated notification, so the change is raised by
        // hand.
        OnPropertyChanged(nameof(Years));
        // Keeps the chosen year across reloads while it is still listed. Otherwise, including the
        // initial 0, it falls back to the current year.
        if (!Years.Contains(Year)) Year = nowY;

        // The selected ids are saved before the lists are rebuilt, so the same choice is found
        // again by id among the new NamedId instances. An id that no longer exists falls back to
        // the "all" entry at index 0.
        var catId = Category?.Id;
        var prjId = Project?.Id;
        Categories = new List<NamedId> { new(null, "Mọi loại hàng") }
            .Concat(repo.Categories().Select(c => new NamedId(c.Id, c.Name))).ToList();
        Projects = new List<NamedId> { new(null, "Mọi công trình") }
            .Concat(repo.Projects().Select(p => new NamedId(p.Id, p.Name))).ToList();
        Category = Categories.FirstOrDefault(c => c.Id == catId) ?? Categories[0];
        Project = Projects.FirstOrDefault(p => p.Id == prjId) ?? Projects[0];
        _loading = false;
        Compute();
    }

    partial void OnYearChanged(int value) => Compute();
    partial void OnMonthChanged(string value) => Compute();
    partial void OnCategoryChanged(NamedId? value) => Compute();
    partial void OnProjectChanged(NamedId? value) => Compute();

    private void Compute()
    {
        if (_loading || _data is null || Year == 0) return;
        // A month not found in the list gives -1, which, like 0, selects the whole-year range.
        int m = Months.ToList().IndexOf(Month);
        var f = new StatsFilter(m <= 0 ? DateRange.Year(Year) : DateRange.Month(Year, m),
            Category?.Id, Project?.Id);
        var s = Stats.Summarize(_data, f);
        string scope = m <= 0 ? $"năm {Year}" : $"tháng {m}/{Year}";

        Kpis = new[]
        {
            new Kpi("Doanh thu", Fmt.Money(s.Revenue), $"{s.OutVouchers} phiếu bán · {s.OutQty} sp"),
            new Kpi("Lãi gộp", Fmt.Money(s.GrossProfit), $"Biên {s.Margin:0.#}%"),
            new Kpi("Tổng chi phí", Fmt.Money(s.TotalCosts), "Phí phiếu, chi phí, hao hụt"),
            new Kpi("Lãi ròng", Fmt.Money(s.NetProfit), scope),
            new Kpi("Tiền thu − chi", Fmt.Money(s.CashFlow), "Tiền thực thu − thực chi"),
            new Kpi("Nhập hàng", Fmt.Money(s.NetPurchase), $"{s.InVouchers} phiếu nhập · {s.InQty} sp"),
        };

        Pnl = new[]
        {
            new PnlLine("Tiền bán hàng + dịch vụ", s.SalesAmount),
            new PnlLine("Khách trả hàng", -s.ReturnAmount),
            new PnlLine("Giảm giá", -s.Discount),
            new PnlLine("Thu sửa chữa", s.RepairCharge),
            new PnlLine("DOANH THU", s.Revenue, true, 0),
            new PnlLine("Giá vốn hàng bán", -s.Cogs),
            new PnlLine("LÃI GỘP", s.GrossProfit, true, 0),
            new PnlLine("Ship / phí trên phiếu", -s.VoucherFees),
            new PnlLine("Chi phí phát sinh", -s.Expenses),
            new PnlLine("Xuất dùng / hỏng", -s.UseCost),
            new PnlLine("Chi phí sửa chữa", -s.RepairCost),
            new PnlLine("Chênh lệch kiểm kê", s.AdjNet),
            new PnlLine("LÃI RÒNG", s.NetProfit, true, 0),
        };

        // With a category filter, only product lines are counted, so the note warns that fees and
        // expenses are left out.
        Note = Category?.Id is not null
            ? "Lọc theo loại hàng: chỉ tính dòng hàng (không gồm phí phiếu, chi phí, sửa chữa)." : "";

        // Range is cleared so Monthly works across the whole year but still keeps the category and
        // project filters; row index i becomes the label month i+1.
        Monthly = Stats.Monthly(_data, Year, f with { Range = null }).Select((x, i) => new MonthRow($"Tháng {i + 1}", x)).ToList();

        TopProducts = Stats.TopProducts(_data.Facts, f).Select(p =>
            new NamedAmount($"{p.Model} · {p.Name}", Fmt.Num(p.Qty), p.Revenue, p.Profit)).ToList();

        // A null category key, or an id missing from this lookup, is shown as the unclassified
        // label.
        var cats = AppState.Repo.Categories().ToDictionary(c => c.Id, c => c.Name);
        ByCategory = Stats.ByCategory(_data.Facts, f).Select(g =>
            new NamedAmount(g.Key is { } k && cats.TryGetValue(k, out var n) ? n : "(chưa phân loại)",
                "", g.OutAmount, g.Profit)).ToList();

        var ecats = AppState.Repo.ExpenseCategories().ToDictionary(c => c.Id, c => c.Name);
        ExpenseCats = Stats.ExpensesByCategory(_data.Expenses, f).Select(x =>
            new NamedAmount(x.Category is { } k && ecats.TryGetValue(k, out var n) ? n : "(khác)",
                "", x.Amount, 0)).ToList();
    }
}
