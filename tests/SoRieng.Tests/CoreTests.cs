/*
 * Tests the core library against a TestPlatform data folder per test: session passwords and
 * encryption, voucher effects on stock, serials and debts, stocktakes, backup and restore, CSV
 * templates and round trips, and the trial licence. Each test opens a session, works through its
 * Repo and checks the stored results, often reopening or copying the data to prove they persist.
 */
using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Licensing;
using Xunit;

namespace SoRieng.Tests;

public class SessionTests
{
    [Fact]
    public void PasswordGuardsTheDatabase()
    {
        using var m = new TestPlatform();
        using (var s = m.OpenSession("secret"))
        {
            s.Repo!.SavePartner(new Partner { Name = "Cty ABC" });
            // The password is changed inside the first session, so the reopened session below must
            // accept only the new one.
            s.ChangePassword("secret", "secret2");
        }
        // The file is encrypted: without its key it is not a database.
        var err = Assert.ThrowsAny<Exception>(() => { using var plain = Db.Open(Path.Combine(m.DataDir, "mideren.db"), null); });
        Assert.Contains("not a database", err.Message);

        // A new Session on the same platform reads the same data folder.
        using var again = new Session(m);
        Assert.False(again.Unlock("secret"));
        Assert.True(again.Unlock("secret2"));
        Assert.Equal("Cty ABC", again.Repo!.Partners().Single().Name);
        again.Lock();
        Assert.False(again.IsOpen);
    }
}

public class RepoTests
{
    [Fact]
    public void VouchersMoveStockSerialsAndDebt()
    {
        using var m = new TestPlatform();
        using var s = m.OpenSession();
        var r = s.Repo!;
        var pid = r.SaveProduct(new Product { Model = "FX3U-32MT", TrackSerial = true });
        // The product is saved without a SKU, and this first one gets DD00001.
        Assert.Equal("DD00001", r.ProductById(pid)!.Sku);
        var now = Clock.Now;

        var inId = r.SaveVoucher(new VoucherInput
        {
            Type = "IN", Date = now, PartnerName = "Cty ABC",
            Lines = [new LineInput(pid, 2, 100_000, ["SN1", "SN2"])], PaidNow = 50_000,
        });
        // The code starts with N, the year and month of the local date as yyMM, and -001 for this
        // first voucher.
        Assert.StartsWith("N" + Clock.ToLocal(now).ToString("yyMM") + "-001", r.VoucherById(inId)!.Code);
        Assert.Equal(2, r.Stock(pid));
        Assert.Equal(["SN1", "SN2"], r.SerialsInStock(pid));

        r.SaveVoucher(new VoucherInput
        {
            Type = "OUT", Date = now, PartnerName = "Anh Nam",
            Lines = [new LineInput(pid, 1, 150_000, ["SN1"])], Discount = 10_000, PaidNow = 100_000,
        });
        Assert.Equal(1, r.Stock(pid));
        Assert.Equal(["SN2"], r.SerialsInStock(pid));
        // SN1 left stock with the sale above, so a second sale of it is refused with this message.
        var ex = Assert.Throws<AppException>(() => r.SaveVoucher(new VoucherInput
        {
            Type = "OUT", Date = now, Lines = [new LineInput(pid, 1, 150_000, ["SN1"])],
        }));
        Assert.Equal("SN SN1 không còn trong kho (đã bán/xuất)", ex.Message);
        // A voucher with no lines is refused too.
        Assert.Equal("Phiếu chưa có sản phẩm nào",
            Assert.Throws<AppException>(() => r.SaveVoucher(new VoucherInput { Type = "OUT", Date = now })).Message);

        // Balances are signed: money owed to a supplier is negative, money a customer owes is
        // positive.
        var balances = r.PartnerRows().ToDictionary(p => p.Partner.Name, p => p.Balance);
        Assert.Equal(-150_000, balances["Cty ABC"]);   // owed to the supplier: 200.000 − 50.000 paid
        Assert.Equal(40_000, balances["Anh Nam"]);      // 150.000 − 10.000 discount − 100.000 paid
        var sale = r.VoucherRows().First(v => v.V.Type == "OUT");
        Assert.Equal((140_000, 100_000, 40_000), (sale.Net, sale.Paid, sale.Remaining));

        // Deleting the sale puts the serial back in stock.
        r.DeleteVoucher(sale.V.Id);
        Assert.Equal(["SN1", "SN2"], r.SerialsInStock(pid));
        // The sale's payment of 100.000 is removed with the voucher.
        Assert.Empty(r.PaymentsOfVoucher(sale.V.Id));
    }

    [Fact]
    public void FinishStocktakeMakesAdjustmentForDifference()
    {
        using var m = new TestPlatform();
        using var s = m.OpenSession();
        var r = s.Repo!;
        var pid = r.SaveProduct(new Product { Model = "HMI-7IN" });
        r.SaveVoucher(new VoucherInput { Type = "IN", Date = Clock.Now, Lines = [new LineInput(pid, 10, 1_000)] });

        var st = r.CreateStocktake();
        // The count of 8 is set against a stock of 10.
        r.CountStock(st, pid, setTo: 8);
        // The result is nullable; here the difference of 2 produces an adjustment voucher and
        // returns its id.
        var adj = r.FinishStocktake(st);

        Assert.NotNull(adj);
        var v = r.VoucherById(adj!.Value)!;
        Assert.Equal("ADJ", v.Type);
        Assert.Equal(r.ExpenseCategoryId("Hao hụt kiểm kê"), v.ReasonId);
        // The line quantity is the count minus the stock: 8 − 10 = −2.
        Assert.Equal(-2, r.Lines(v.Id).Single().Qty);
        Assert.Equal(8, r.Stock(pid));
        Assert.Equal("DONE", r.StocktakeById(st)!.Status);
        // A DONE stocktake cannot be finished a second time.
        Assert.Throws<AppException>(() => r.FinishStocktake(st));

        r.DeleteStocktake(st);
        // Deleting the stocktake removes its counted lines as well.
        Assert.Equal(0, r.Db.Scalar<long>("SELECT COUNT(*) FROM stocktake_line"));
    }
}

public class BackupTests
{
    [Fact]
    public void BackupRestoresIntoAFreshDataFolder()
    {
        using var m = new TestPlatform();
        string file;
        using (var s = m.OpenSession("pw-old"))
        {
            s.Repo!.SavePartner(new Partner { Name = "Anh Nam" });
            // auto: false makes a manual backup, whose file name starts with Backup.ManualPrefix.
            file = new Backup(s).BackupToFolder(Path.Combine(m.Root, "bk"), auto: false);
        }
        Assert.StartsWith(Backup.ManualPrefix, Path.GetFileName(file));

        using var other = new TestPlatform();
        using var fresh = new Session(other);
        // The fresh data folder gets its own password before the restore.
        fresh.CreatePasswordForRestore("pw-new");
        // Restore needs the password the backup was made with; after it the fresh folder still
        // opens with its own password.
        Assert.StartsWith("Sai mật khẩu", Assert.ThrowsAny<Exception>(() => new Backup(fresh).Restore(file, "wrong")).Message);
        new Backup(fresh).Restore(file, "pw-old");
        Assert.Equal("Anh Nam", fresh.Repo!.Partners().Single().Name);
        fresh.Lock();
        Assert.True(fresh.Unlock("pw-new"));
    }
}

public class CsvTests
{
    [Fact]
    public void TemplatesImportAndExportsImportBack()
    {
        using var m = new TestPlatform();
        using var s = m.OpenSession();
        var r = s.Repo!;
        var csv = new CsvService(r);
        // Each built-in template must add rows with no message containing "lỗi"; Summary() serves
        // as the failure text.
        foreach (var t in new[] { CsvService.TemplateProducts(), CsvService.TemplateVouchers(), CsvService.TemplateExpenses() })
        {
            var rep = csv.ImportText(t);
            Assert.True(rep.Added > 0 && rep.Messages.All(x => !x.Contains("lỗi")), rep.Summary());
        }
        // Together the templates hold 3 products, 2 vouchers and 2 expenses, and leave 3 of
        // FX3U-32MT in stock.
        Assert.Equal((3, 2, 2), (r.Products().Count, r.Vouchers().Count, r.Expenses().Count));
        var stock = r.Stock(r.ProductByModel("FX3U-32MT")!.Id);
        Assert.Equal(3, stock);

        // The exports of the first store are imported into an empty second store, which must end
        // with the same counts, stock and expense total.
        using var m2 = new TestPlatform();
        using var s2 = m2.OpenSession();
        var r2 = s2.Repo!;
        var csv2 = new CsvService(r2);
        csv2.ImportText(csv.ExportProducts());
        csv2.ImportText(csv.ExportVouchers());
        csv2.ImportText(csv.ExportExpenses());
        Assert.Equal((3, 2, 2), (r2.Products().Count, r2.Vouchers().Count, r2.Expenses().Count));
        Assert.Equal(stock, r2.Stock(r2.ProductByModel("FX3U-32MT")!.Id));
        Assert.Equal(r.Expenses().Sum(e => e.Amount), r2.Expenses().Sum(e => e.Amount));
    }
}

public class LicenseTests
{
    [Fact]
    public void TrialRunsSixtyDaysThenBlocksWrites()
    {
        using var m = new TestPlatform();
        using var s = m.OpenSession();
        // A new session starts a 60-day trial, and a made-up key does not activate.
        Assert.Equal((License.Status.Trial, 60), (s.License.State.Status, s.License.State.DaysLeft));
        Assert.False(s.License.Activate(s.Repo!, "SRW1-AAAA-BBBB-CCCC-DDDD"));

        // The same machine 61 days later: the trial is over and every write is refused.
        var later = new LicenseManager(m.HardwareId(), m.LicenseStores(), Seller.Embedded, () => Clock.Now + 61 * 86_400_000L);
        later.Refresh(s.Repo!);
        Assert.Equal(License.Status.Expired, later.State.Status);
        // Repo.CanWrite is pointed at the later state, so saving a partner throws.
        s.Repo!.CanWrite = () => later.State.CanWrite;
        Assert.Throws<AppException>(() => s.Repo!.SavePartner(new Partner { Name = "X" }));
    }
}
