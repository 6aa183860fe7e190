using SoRieng.Core.Util;

namespace SoRieng.Core.Data;

/// <summary>
/// Aggregate results with the derived revenue, profit and cash figures.
/// </summary>
public sealed record Summary {
    public long InAmount { get; init; }
    public long RetOutAmount { get; init; }
    public long SalesAmount { get; init; }
    public long ReturnAmount { get; init; }
    public long Discount { get; init; }
    public long RepairCharge { get; init; }
    public long Cogs { get; init; }
    public long VoucherFees { get; init; }
    public long Expenses { get; init; }
    public long UseCost { get; init; }
    public long RepairCost { get; init; }
    public long AdjNet { get; init; }
    public long CashIn { get; init; }
    public long CashOut { get; init; }
    public int InQty { get; init; }
    public int OutQty { get; init; }
    public int InVouchers { get; init; }
    public int OutVouchers { get; init; }

    public long NetPurchase => InAmount - RetOutAmount;

    /// <summary>
    /// Repair charges count as revenue, while returns and discounts reduce it.
    /// </summary>
    public long Revenue => SalesAmount - ReturnAmount - Discount + RepairCharge;

    public long GrossProfit => Revenue - Cogs;

    /// <summary>
    /// AdjNet is subtracted, so a positive adjustment lowers total costs and raises net profit.
    /// </summary>
    public long TotalCosts => VoucherFees + Expenses + UseCost + RepairCost - AdjNet;

    public long NetProfit => GrossProfit - TotalCosts;

    public long CashFlow => CashIn - CashOut;

    /// <summary>
    /// Returns 0 when revenue is zero or negative, which avoids dividing by zero. For example,
    /// revenue 200 and COGS 150 give gross profit 50 and a margin of 25.0.
    /// </summary>
    public double Margin => Revenue > 0 ? GrossProfit * 100.0 / Revenue : 0;
}

public sealed record ProductStat(long ProductId, string Model, string Name, int Qty, long Revenue, long Profit);

public sealed record GroupStat(long? Key, long InAmount, long OutAmount, long Profit);

/// <summary>Materialized working set so a statistics query runs in memory.</summary>
public sealed record StatsData(
    IReadOnlyList<LineFact> Facts,
    IReadOnlyList<Voucher> Vouchers,
    IReadOnlyList<Expense> Expenses,
    IReadOnlyList<Repair> Repairs,
    IReadOnlyList<Payment> Payments)
{
    /// <summary>
    /// Loads every record from all five sources without any filtering.
    /// </summary>
    public static StatsData Load(Repo repo) => new(
        repo.LineFacts(), repo.Vouchers(), repo.Expenses(), repo.Repairs(), repo.Payments());
}

/// <summary>Lọc thống kê: khoảng ngày (null = mọi ngày), loại hàng, công trình.</summary>
public sealed record StatsFilter(DateRange? Range = null, long? CategoryId = null, long? ProjectId = null);

/// <summary>Tổng chi phí phát sinh của một loại chi (Category = id loại chi, null = chưa chọn loại).</summary>
public sealed record ExpenseStat(long? Category, long Amount);

/// <summary>Tính các con số của <see cref="Summary"/> trên <see cref="StatsData"/> đã nạp sẵn.</summary>
public static class Stats
{
    private static bool InRange(StatsFilter f, long date) => f.Range is not { } r || r.Contains(date);

    /// <summary>QUOTE lines move neither stock nor money, so no figure uses them.</summary>
    private static IEnumerable<LineFact> Lines(IEnumerable<LineFact> facts, StatsFilter f) => facts.Where(l =>
        l.Type != "QUOTE" && InRange(f, l.Date)
        && (f.CategoryId is null || l.CategoryId == f.CategoryId)
        && (f.ProjectId is null || l.ProjectId == f.ProjectId));

    private static IEnumerable<Expense> ExpensesIn(IEnumerable<Expense> es, StatsFilter f) =>
        es.Where(e => InRange(f, e.Date) && (f.ProjectId is null || e.ProjectId == f.ProjectId));

    private static long Sum(IEnumerable<LineFact> ls, string type, Func<LineFact, long> v) =>
        ls.Where(l => l.Type == type).Sum(v);

    /// <summary>Sold net of what customers brought back.</summary>
    private static long NetSold(IEnumerable<LineFact> ls, Func<LineFact, long> v) => Sum(ls, "OUT", v) - Sum(ls, "RET_IN", v);

    private static long Amount(LineFact l) => l.Qty * l.UnitPrice;
    private static long Cost(LineFact l) => l.Qty * l.CostPrice;

    public static Summary Summarize(StatsData data, StatsFilter f)
    {
        var ls = Lines(data.Facts, f).ToList();
        var s = new Summary
        {
            InAmount = Sum(ls, "IN", Amount),
            RetOutAmount = Sum(ls, "RET_OUT", Amount),
            SalesAmount = Sum(ls, "OUT", Amount),
            ReturnAmount = Sum(ls, "RET_IN", Amount),
            // Goods a customer brings back return to stock at the cost they left with.
            Cogs = NetSold(ls, Cost),
            UseCost = Sum(ls, "USE", Cost),
            // ADJ lines carry the signed difference at average cost: a surplus is positive.
            AdjNet = Sum(ls, "ADJ", Amount),
            InQty = (int)Sum(ls, "IN", l => l.Qty),
            OutQty = (int)Sum(ls, "OUT", l => l.Qty),
            InVouchers = ls.Where(l => l.Type == "IN").Select(l => l.VoucherId).Distinct().Count(),
            OutVouchers = ls.Where(l => l.Type == "OUT").Select(l => l.VoucherId).Distinct().Count(),
        };
        // A category filter keeps only the line figures: fees, discounts, expenses, repairs and
        // payments belong to no product category.
        if (f.CategoryId is not null) { return s; }

        var vs = data.Vouchers.Where(v => v.Type != "QUOTE" && InRange(f, v.Date)
            && (f.ProjectId is null || v.ProjectId == f.ProjectId)).ToList();
        var es = ExpensesIn(data.Expenses, f).ToList();
        // A repair counts once the device is back with the customer: its charge and cost are then
        // final, and ReturnedDate is when that happened. Repairs are tied to no project.
        var rs = data.Repairs.Where(r => f.ProjectId is null && r.ReturnedDate is { } d && InRange(f, d)).ToList();
        // A payment belongs to the project of its voucher; one without a voucher to none.
        var projectOf = data.Vouchers.ToDictionary(v => v.Id, v => v.ProjectId);
        var ps = data.Payments.Where(p => InRange(f, p.Date) && (f.ProjectId is null
            || (p.VoucherId is { } vid && projectOf.TryGetValue(vid, out var pid) && pid == f.ProjectId))).ToList();

        // Cash is money that really moved: payments received or paid, and expenses, which are
        // recorded as paid. Repairs keep no payment record, so they are left out of cash.
        return s with
        {
            Discount = vs.Where(v => v.Type == "OUT").Sum(v => v.Discount),
            VoucherFees = vs.Sum(v => v.ShippingFee + v.OtherFee),
            Expenses = es.Sum(e => e.Amount),
            RepairCharge = rs.Sum(r => r.Charge),
            RepairCost = rs.Sum(r => r.Cost),
            CashIn = ps.Where(p => p.Type == "RECEIVE").Sum(p => p.Amount),
            CashOut = ps.Where(p => p.Type == "PAY").Sum(p => p.Amount) + es.Sum(e => e.Amount),
        };
    }

    /// <summary>Twelve summaries, January first, each over that month of <paramref name="year"/>.</summary>
    public static IReadOnlyList<Summary> Monthly(StatsData data, int year, StatsFilter f) =>
        Enumerable.Range(1, 12).Select(m => Summarize(data, f with { Range = DateRange.Month(year, m) })).ToList();

    /// <summary>Sales per product net of customer returns (discounts are per voucher, so not
    /// spread over products), highest revenue first.</summary>
    public static IReadOnlyList<ProductStat> TopProducts(IReadOnlyList<LineFact> facts, StatsFilter f) =>
        Lines(facts, f).Where(l => l.Type is "OUT" or "RET_IN")
            .GroupBy(l => l.ProductId)
            .Select(g =>
            {
                var ls = g.ToList();
                long revenue = NetSold(ls, Amount);
                return new ProductStat(g.Key, ls[0].Model, ls[0].Name, (int)NetSold(ls, l => l.Qty), revenue, revenue - NetSold(ls, Cost));
            })
            .OrderByDescending(p => p.Revenue).ThenByDescending(p => p.Qty).ToList();

    /// <summary>Per product category: purchases net of returns to suppliers, sales net of
    /// customer returns, and the gross profit on them; highest sales first.</summary>
    public static IReadOnlyList<GroupStat> ByCategory(IReadOnlyList<LineFact> facts, StatsFilter f) =>
        Lines(facts, f).GroupBy(l => l.CategoryId)
            .Select(g =>
            {
                var ls = g.ToList();
                long outAmount = NetSold(ls, Amount);
                return new GroupStat(g.Key, Sum(ls, "IN", Amount) - Sum(ls, "RET_OUT", Amount), outAmount, outAmount - NetSold(ls, Cost));
            })
            .OrderByDescending(x => x.OutAmount).ToList();

    /// <summary>Expenses per expense category, largest first. Under a product category filter
    /// there are none, as in <see cref="Summarize"/>.</summary>
    public static IReadOnlyList<ExpenseStat> ExpensesByCategory(IReadOnlyList<Expense> expenses, StatsFilter f) =>
        f.CategoryId is not null ? [] : ExpensesIn(expenses, f)
            .GroupBy(e => e.CategoryId)
            .Select(g => new ExpenseStat(g.Key, g.Sum(e => e.Amount)))
            .OrderByDescending(x => x.Amount).ToList();
}
