using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Util;
using Xunit;

namespace SoRieng.Tests;

public sealed class StatsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sorieng-stats-").FullName;
    private readonly Db _db;
    private readonly Repo _repo;
    private long _plc, _hmi, _prj, _other;

    public StatsTests()
    {
        _db = Db.Open(Path.Combine(_dir, "t.db"), null);
        _repo = new Repo(_db);
    }

    public void Dispose() { _db.Dispose(); Directory.Delete(_dir, true); }

    private static long At(int month, int day) => Clock.FromLocal(new DateTime(2025, month, day, 10, 0, 0));

    /// <summary>
    /// 2025-03-01 IN: P1 (PLC) 10 × 100, P2 (HMI) 5 × 200, ship 30, paid 1000 (PAY).
    /// 2025-03-05 OUT: P1 3 × 150, discount 20, paid 430 (RECEIVE); cost 3 × 100.
    /// 2025-03-20 USE: P2 1, cost 200.
    /// 2025-03-25 expense "Khác" 50.
    /// 2025-03-28 repair received, returned 2025-04-02: charge 80, cost 30.
    /// 2025-04-10 OUT for the project: P2 2 × 300, other fee 10, paid 600 (RECEIVE); cost 2 × 200.
    /// 2025-04-12 RET_IN: P1 1 × 150; cost 100.
    /// </summary>
    private StatsData Load()
    {
        long c1 = _repo.GetOrCreateCategory("PLC")!.Value, c2 = _repo.GetOrCreateCategory("HMI")!.Value;
        _plc = c1; _hmi = c2;
        long p1 = _repo.SaveProduct(new Product { Model = "FX3U", Name = "PLC", CategoryId = c1 });
        long p2 = _repo.SaveProduct(new Product { Model = "GT2107", Name = "HMI", CategoryId = c2 });
        _prj = _repo.SaveProject(new Project { Name = "Nhà máy A" });
        _other = _repo.ExpenseCategoryId("Khác")!.Value;
        _repo.SaveVoucher(new VoucherInput { Type = "IN", Date = At(3, 1), PartnerName = "NCC", ShippingFee = 30, PaidNow = 1000,
            Lines = [new(p1, 10, 100), new(p2, 5, 200)] });
        _repo.SaveVoucher(new VoucherInput { Type = "OUT", Date = At(3, 5), PartnerName = "Khách", Discount = 20, PaidNow = 430,
            Lines = [new(p1, 3, 150)] });
        _repo.SaveVoucher(new VoucherInput { Type = "USE", Date = At(3, 20), Lines = [new(p2, 1, 200)] });
        _repo.SaveExpense(new Expense { Date = At(3, 25), Amount = 50, CategoryId = _other });
        _repo.SaveRepair(new Repair { ReceivedDate = At(3, 28), ReturnedDate = At(4, 2), Charge = 80, Cost = 30, Status = "RETURNED" }, "Khách", "");
        _repo.SaveVoucher(new VoucherInput { Type = "OUT", Date = At(4, 10), PartnerName = "Khách", ProjectId = _prj, OtherFee = 10,
            PaidNow = 600, Lines = [new(p2, 2, 300)] });
        _repo.SaveVoucher(new VoucherInput { Type = "RET_IN", Date = At(4, 12), PartnerName = "Khách", Lines = [new(p1, 1, 150)] });
        return StatsData.Load(_repo);
    }

    [Fact]
    public void Summarize_year_project_and_category()
    {
        var data = Load();
        var year = new StatsFilter(DateRange.Year(2025));

        // Revenue 450 + 600 − 150 − 20 + 80 = 960; COGS 300 + 400 − 100 = 600; gross 360.
        // Costs: fees 30 + 10, expense 50, use 200, repair 30 = 320; net 40.
        // Cash: in 430 + 600, out 1000 + expense 50 → −20.
        var s = Stats.Summarize(data, year);
        Assert.Equal((960L, 600L, 360L, 320L, 40L, -20L), (s.Revenue, s.Cogs, s.GrossProfit, s.TotalCosts, s.NetProfit, s.CashFlow));
        Assert.Equal((2000L, 15, 1, 5, 2), (s.NetPurchase, s.InQty, s.InVouchers, s.OutQty, s.OutVouchers));

        // Project: sale 600, cost 400, fee 10 → net 190; cash in 600. No expense or repair.
        var p = Stats.Summarize(data, year with { ProjectId = _prj });
        Assert.Equal((600L, 190L, 600L), (p.Revenue, p.NetProfit, p.CashFlow));

        // Category PLC, lines only: sales 450 − return 150 = 300, COGS 200, no costs or cash.
        var c = Stats.Summarize(data, year with { CategoryId = _plc });
        Assert.Equal((300L, 200L, 0L, 100L, 0L), (c.Revenue, c.Cogs, c.TotalCosts, c.NetProfit, c.CashFlow));

        // March: 450 − 20 = 430. April: 600 − 150 + 80 = 530. Other months zero.
        var m = Stats.Monthly(data, 2025, year with { Range = null });
        Assert.Equal(12, m.Count);
        Assert.Equal((430L, 530L, 960L), (m[2].Revenue, m[3].Revenue, m.Sum(x => x.Revenue)));
    }

    [Fact]
    public void Products_categories_and_expenses()
    {
        var data = Load();
        var year = new StatsFilter(DateRange.Year(2025));

        // GT2107: 2 sold, 600, profit 200. FX3U: 3 − 1 = 2, 450 − 150 = 300, profit 300 − 200 = 100.
        var top = Stats.TopProducts(data.Facts, year);
        Assert.Equal([("GT2107", 2, 600L, 200L), ("FX3U", 2, 300L, 100L)], top.Select(x => (x.Model, x.Qty, x.Revenue, x.Profit)));

        // HMI: bought 1000, sold 600, profit 200. PLC: bought 1000, sold 300, profit 100.
        var cats = Stats.ByCategory(data.Facts, year);
        Assert.Equal([((long?)_hmi, 1000L, 600L, 200L), (_plc, 1000L, 300L, 100L)],
            cats.Select(x => (x.Key, x.InAmount, x.OutAmount, x.Profit)));

        Assert.Equal([new ExpenseStat(_other, 50)], Stats.ExpensesByCategory(data.Expenses, year));
        Assert.Empty(Stats.ExpensesByCategory(data.Expenses, year with { CategoryId = _plc }));
    }

    /// <summary>
    /// TLV by hand: 38 = 0010A000000727 + 0124(0006970436 0110 0123456789) + 0208QRIBFTTA = 54 chars;
    /// 62 = 0807"TT X001" = 11 chars. CRC-16/CCITT-FALSE of all that plus "6304" is A64A.
    /// </summary>
    [Fact]
    public void VietQr_payload()
    {
        Assert.Equal("00020101021238540010A00000072701240006970436011001234567890208QRIBFTTA"
                     + "530370454061500005802VN62110807TT X0016304A64A",
            VietQr.Payload("970436", "0123456789", 150000, "TT X001"));
        Assert.Equal("Vietcombank", VietQr.BankName("970436"));
    }
}
