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
