/*
 * Runs a stock count from start to finish. A new counting session is opened, a product is counted
 * by scanning its code, a bad code and a bad count are refused, and the count is then corrected.
 * Finishing the session creates an adjustment voucher that brings stock to the counted quantity.
 * The page is taken from a ShellViewModel and made its selected page, as the app shows it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using Xunit;

namespace SoRieng.Tests;

public class StocktakeTests
{
    [AvaloniaFact]
    public async Task CountSetAndFinishIntoAnAdjustment()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        AppState.Session = session;
        var repo = session.Repo!;
        var pid = repo.SaveProduct(new Product { Model = "FX3U-32MT" });
        repo.SaveVoucher(new VoucherInput { Type = "IN", Date = Clock.Now, Lines = [new LineInput(pid, 10, 100_000)] });
        var window = Dialogs.Owner();
        var shell = new ShellViewModel(session);
        var vm = shell.Pages.OfType<StocktakeViewModel>().Single();
        shell.SelectedPage = vm;

        // The session code is "KK", four digits, then "-001".
        await vm.NewSessionCommand.ExecuteAsync(null);
        Assert.Matches(@"^KK\d{4}-001$", vm.Session!.Code);
        Assert.True(vm.IsOpen);

        vm.Scan = "FX3U-32MT";
        vm.QtyText = "3";
        // Scanning the model with a quantity of 3 gives a line with a system quantity of 10 and a
        // counted quantity of 3.
        await vm.CountCommand.ExecuteAsync(null);
        Assert.Equal((10, 3), (vm.Line!.L.SystemQty, vm.Line.L.CountedQty));

        // An unknown code is reported and counts nothing.
        vm.Scan = "KHONG-CO";
        var unknown = vm.CountCommand.ExecuteAsync(null);
        Assert.Contains("Không tìm thấy mã hàng / SN \"KHONG-CO\"", Dialogs.Text(window));
        Dialogs.Click(window, "OK");
        await unknown;
        // The unknown code added no line.
        Assert.Single(vm.Lines);

        // A negative count is refused.
        vm.CountText = "-1";
        var bad = vm.SetCountCommand.ExecuteAsync(null);
        Assert.Contains("Số đếm phải là số nguyên ≥ 0.", Dialogs.Text(window));
        Dialogs.Click(window, "OK");
        await bad;
        // SetCount replaces the count instead of adding to it: 8 − 10 = −2, where adding would
        // give 3 + 8 − 10 = +1.
        vm.CountText = "8";
        await vm.SetCountCommand.ExecuteAsync(null);
        Assert.Equal(-2, vm.Line!.Diff);

        var finish = vm.FinishCommand.ExecuteAsync(null);
        // After the finish is confirmed, a second box reports the adjustment voucher and is closed
        // with OK.
        Dialogs.Click(window, "Chốt kiểm kê");
        Assert.Contains("tạo phiếu điều chỉnh", Dialogs.Text(window));
        Dialogs.Click(window, "OK");
        await finish;
        Assert.False(vm.IsOpen);
        // The adjustment takes stock from 10 down to the counted 8.
        Assert.Equal(8, repo.Stock(pid));
        Assert.Equal("ADJ", repo.VoucherById(vm.Session!.AdjVoucherId!.Value)!.Type);
        window.Close();
    }
}
