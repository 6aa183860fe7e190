/*
 * Checks the home page figures computed by HomeViewModel.Reload from one month of data: a
 * purchase, a sale and an expense for one product, plus a second product with no stock.
 */
using SoRieng.Core.Data;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using Xunit;

namespace SoRieng.Tests;

public sealed class HomeTests
{
    /// <summary>
    /// This month: IN 5 × 100.000 from Cty ABC, OUT 2 × 150.000 − 10.000 to Anh Nam (cost 200.000),
    /// expense 20.000, nothing paid. A second product, never bought and with no warning level, is
    /// out of stock but not listed as low.
    /// </summary>
    [Fact]
    public void Home_shows_this_months_figures_recent_vouchers_and_low_stock()
    {
        using var platform = new TestPlatform();
        using var session = platform.OpenSession();
        AppState.Session = session;
        var r = session.Repo!;
        long plc = r.SaveProduct(new Product { Model = "FX3U", MinStock = 3 });
        r.SaveProduct(new Product { Model = "HMI" });
        r.SaveVoucher(new VoucherInput { Type = "IN", Date = Clock.Now, PartnerName = "Cty ABC", Lines = [new(plc, 5, 100_000)] });
        r.SaveVoucher(new VoucherInput { Type = "OUT", Date = Clock.Now, PartnerName = "Anh Nam", Discount = 10_000,
            Lines = [new(plc, 2, 150_000)] });
        r.SaveExpense(new Expense { Date = Clock.Now, Amount = 20_000, CategoryId = r.ExpenseCategoryId("Khác") });

        var vm = new HomeViewModel();
        vm.Reload();

        var now = Clock.ToLocal(Clock.Now);
        Assert.Equal($"Tháng {now.Month}/{now.Year}", vm.MonthLabel);
        // Revenue 2 × 150.000 − 10.000 = 290.000; gross 290.000 − 200.000 = 90.000, a margin of
        // 31%; net 90.000 − 20.000 = 70.000; cash −20.000 as only the expense was paid; stock 3 ×
        // 100.000 = 300.000; receivable 290.000, payable 500.000.
        Assert.Equal(
        [
            new Kpi("Doanh thu", "290.000 ₫", "1 phiếu bán"),
            new Kpi("Lãi gộp", "90.000 ₫", "Biên 31%"),
            new Kpi("Lãi ròng", "70.000 ₫", "Sau chi phí"),
            new Kpi("Tiền thu − chi", "-20.000 ₫", "Thực thu trong tháng"),
            new Kpi("Giá trị tồn kho", "300.000 ₫", "2 mã hàng"),
            new Kpi("Khách nợ mình", "290.000 ₫", "Phải thu"),
            new Kpi("Mình nợ NCC", "500.000 ₫", "Phải trả"),
        ], vm.Kpis);
        // Recent lists the sale before the purchase.
        Assert.Equal([("OUT", "Anh Nam", 290_000L), ("IN", "Cty ABC", 500_000L)],
            vm.Recent.Select(v => (v.V.Type, v.PartnerName, v.Net)));
        // FX3U is listed at stock 3 with MinStock 3, so a stock equal to the warning level counts
        // as low.
        Assert.Equal([("FX3U", 3)], vm.LowStock.Select(p => (p.P.Model, p.Stock)));
    }
}
