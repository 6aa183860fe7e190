/*
 * Tests the voucher editor dialog from start to finish. This covers a sale with a serial picked in
 * a dialog, a refused empty save, the default reason for internal use and turning a quote into a
 * sale. It also covers adding a payment to a saved sale and writing an invoice PDF. Setup gives
 * every test the same product, with two serials in stock, and a shown owner window. Commands that
 * open dialogs are started, their windows are found among the owner's owned windows after UI jobs
 * run, and the tasks are awaited once the dialogs are closed.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using Xunit;

namespace SoRieng.Tests;

public class VoucherEditorTests
{
    /// <summary>
    /// Creates the product (serial-tracked, sale price 150,000) and buys in SN1 and SN2 at 100,000.
    /// The caller must dispose both the platform and AppState.Session, because nothing here does.
    /// </summary>
    private static (TestPlatform, Repo, Window, long) Setup()
    {
        var m = new TestPlatform();
        AppState.Session = m.OpenSession();
        var repo = AppState.Session.Repo!;
        var pid = repo.SaveProduct(new Product { Model = "FX3U-32MT", Name = "PLC", TrackSerial = true, SalePrice = 150_000 });
        repo.SaveVoucher(new VoucherInput { Type = "IN", Date = Clock.Now, PartnerName = "Cty ABC", Lines = [new LineInput(pid, 2, 100_000, ["SN1", "SN2"])] });
        var window = new Window { Width = 1200, Height = 800 };
        window.Show();
        Ui.Owner = window;
        return (m, repo, window, pid);
    }

    /// <summary>
    /// Runs pending UI jobs so that a dialog opened by a command is shown, then returns the view
    /// model of the single owned window.
    /// </summary>
    private static VoucherEditorViewModel Dialog(Window owner)
    {
        Dispatcher.UIThread.RunJobs();
        return Assert.IsType<VoucherEditorViewModel>(Assert.Single(owner.OwnedWindows).Content);
    }

    [AvaloniaFact]
    public async Task SaleWithSerialPickedInTheDialog()
    {
        var (m, repo, window, pid) = Setup();
        using var _ = m;
        using var s = AppState.Session!;
        var vm = new VoucherEditorViewModel(new VoucherInput { Type = "OUT", Date = Clock.Now });
        object? closed = null;
        vm.CloseRequested = r => closed = r;
        vm.PartnerName = "Anh Nam";
        vm.Search = "FX3U";
        // Searching "FX3U" and pressing Enter adds one line for the product.
        await vm.SearchEnterCommand.ExecuteAsync(null);
        var line = Assert.Single(vm.Lines);

        // The picker offers only the SNs in stock; tick SN2 and OK.
        var pick = vm.PickSerialsCommand.ExecuteAsync(line);
        Dispatcher.UIThread.RunJobs();
        var picker = Assert.Single(window.OwnedWindows);
        var boxes = picker.GetLogicalDescendants().OfType<CheckBox>().ToList();
        Assert.Equal(["SN1", "SN2"], boxes.Select(b => (string?)b.Content));
        // The second box is SN2, so SN1 stays in stock.
        boxes[1].IsChecked = true;
        Assert.IsType<SerialPickerViewModel>(picker.Content).OkCommand.Execute(null);
        await pick;
        Assert.Equal("SN2", line.SerialsText);

        vm.DiscountText = "10.000";
        // With PaidFull turned off, the typed PaidNowText is used as the amount paid.
        vm.PaidFull = false;
        vm.PaidNowText = "100.000";
        // 150,000 − 10,000 = 140,000; paying 100,000 leaves 40,000 due.
        Assert.Equal(140_000, vm.Net);
        await vm.SaveCommand.ExecuteAsync(null);

        var sale = repo.VoucherRow(Assert.IsType<long>(closed))!;
        Assert.Equal(("Anh Nam", 140_000L, 100_000L, 40_000L), (sale.PartnerName, sale.Net, sale.Paid, sale.Remaining));
        Assert.Equal(["SN1"], repo.SerialsInStock(pid));
    }

    [AvaloniaFact]
    public async Task SaveWithoutLinesShowsItsMessage()
    {
        var (m, repo, window, _) = Setup();
        using var __ = m;
        using var s = AppState.Session!;
        var vm = new VoucherEditorViewModel(new VoucherInput { Type = "OUT", Date = Clock.Now });
        // A save with no lines stops on its message box and stores no OUT voucher.
        var save = vm.SaveCommand.ExecuteAsync(null);
        Assert.Contains("Phiếu chưa có sản phẩm nào", Dialogs.Text(window));
        Dialogs.Click(window, "OK");
        await save;
        Assert.DoesNotContain(repo.VoucherRows(), v => v.V.Type == "OUT");
    }

    [AvaloniaFact]
    public void NewInternalUseDefaultsToTheSampleReason()
    {
        var (m, _, _, _) = Setup();
        using var __ = m;
        using var s = AppState.Session!;
        Assert.Equal("Hàng mẫu, test", new VoucherEditorViewModel(new VoucherInput { Type = "USE", Date = Clock.Now }).Reason.Name);
    }

    [AvaloniaFact]
    public async Task QuoteBecomesASaleAndIsWon()
    {
        var (m, repo, window, pid) = Setup();
        using var _ = m;
        using var s = AppState.Session!;
        // A quote for 1 × 160,000 with no serials.
        var quoteId = repo.SaveVoucher(new VoucherInput { Type = "QUOTE", Date = Clock.Now, PartnerName = "Chị Lan", Lines = [new LineInput(pid, 1, 160_000, [])] });

        // OpenExisting's task stays pending while its editor is open, so it is awaited last.
        var open = VoucherEditorViewModel.OpenExisting(quoteId);
        var quote = Dialog(window);
        Assert.True(quote.IsQuote);
        var toSale = quote.ToSaleCommand.ExecuteAsync(null);
        var sale = Dialog(window);
        // Paid in full follows the derived lines before any of them is touched.
        Assert.Equal(("OUT", "Chị Lan", 160_000L, "160.000"), (sale.Type, sale.PartnerName, Assert.Single(sale.Lines).Price, sale.PaidNowText));
        // Giving the sale SN1 leaves only SN2 in stock after the save.
        sale.Lines[0].SerialsText = "SN1";
        await sale.SaveCommand.ExecuteAsync(null);
        await toSale;
        await open;

        // Saving the derived sale marks the quote as WON.
        Assert.Equal("WON", repo.VoucherById(quoteId)!.Status);
        Assert.Equal(["SN2"], repo.SerialsInStock(pid));
    }

    [AvaloniaFact]
    public async Task PaymentOnASavedSaleLowersWhatIsDue()
    {
        var (m, repo, window, pid) = Setup();
        using var _ = m;
        using var s = AppState.Session!;
        // A sale of 150,000 with 50,000 paid leaves 100,000 due.
        var id = repo.SaveVoucher(new VoucherInput { Type = "OUT", Date = Clock.Now, PartnerName = "Anh Nam", Lines = [new LineInput(pid, 1, 150_000, ["SN1"])], PaidNow = 50_000 });

        var open = VoucherEditorViewModel.OpenExisting(id);
        var vm = Dialog(window);
        var editor = Assert.Single(window.OwnedWindows);
        var add = vm.AddPaymentCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        // The payment dialog is the newest owned window, and the amount due of 100,000 is filled
        // in.
        var pay = Assert.IsType<PaymentViewModel>(window.OwnedWindows[^1].Content);
        Assert.Equal("100.000", pay.AmountText);
        Assert.Contains("Còn lại 100.000 ₫", window.OwnedWindows[^1].GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
        // Paying 60,000 of the 100,000 leaves 40,000.
        pay.AmountText = "60.000";
        pay.Method = "Chuyển khoản";
        await pay.SaveCommand.ExecuteAsync(null);
        await add;

        // The sale now has two payments: the 50,000 paid at sale and the 60,000 added here.
        Assert.Equal(2, vm.Payments.Count);
        Assert.EndsWith("còn 40.000 ₫", vm.PaymentSummary);
        // UI jobs run so the editor's view draws the new payment row before the texts are read.
        Dispatcher.UIThread.RunJobs();
        // Each payment shows as a row of the view: date · amount · method.
        var rows = editor.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Inlines?.Text).Where(t => t?.Contains("Chuyển khoản") == true);
        Assert.Contains("60.000 ₫", Assert.Single(rows));
        // Cancel closes the editor, which lets the OpenExisting task finish.
        vm.CancelCommand.Execute(null);
        await open;
    }

    [AvaloniaFact]
    public void InvoicePdfOfASaleWithBankDue()
    {
        var (m, repo, _, pid) = Setup();
        using var __ = m;
        using var s = AppState.Session!;
        // With a bank BIN and account number set, the invoice can carry a payment QR code.
        repo.PutSetting("bank_bin", "970436");
        repo.PutSetting("bank_account", "0123456789");
        // Nothing is paid, so the whole 150,000 is due and is what the QR code is made for.
        var id = repo.SaveVoucher(new VoucherInput { Type = "OUT", Date = Clock.Now, PartnerName = "Anh Nam", Lines = [new LineInput(pid, 1, 150_000, ["SN1"])], PaidNow = 0 });

        // What Printing.Invoice writes once the user has picked the file.
        var row = repo.VoucherRow(id)!;
        var lines = repo.LineDetails(id);
        var file = Path.Combine(m.Root, "HoaDon.pdf");
        var shop = repo.ShopInfo();
        Pdf.Invoice(file, shop, s.ImageFile(shop.Logo), row, lines, lines.ToDictionary(l => l.LineId, l => repo.SerialsOfLine(l.LineId)));

        var pdf = File.ReadAllText(file);
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("/Title (" + row.V.Code + ")", pdf);
        Assert.Contains("/MediaBox [0 0 420 59", pdf);   // A5
        Assert.Contains("/Subtype /Image", pdf);        // the VietQR code for what is due
    }
}
