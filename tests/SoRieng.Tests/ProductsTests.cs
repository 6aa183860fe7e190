/*
 * Covers the product editor's checks, deleting or archiving products and printing labels to PDF,
 * each test against a fresh session held in AppState.Session. Dialogs are handled with
 * Dialogs.Answer. That helper runs pending UI jobs, returns the text of the single open dialog,
 * clicks the named button and runs the jobs again, which lets a running command move on to its
 * next box. The print test shows its own window and gives the PDF path to the print command
 * through Picks.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using Xunit;

namespace SoRieng.Tests;

public class ProductsTests
{
    [AvaloniaFact]
    public async Task EditorSavesNewProductAndRefusesEmptyOrUsedModel()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        // Declared after m, so the session is disposed before the test folder is deleted.
        AppState.Session = session;
        var window = Dialogs.Owner();

        // A null id opens the editor for a new product.
        var ed = new ProductEditorViewModel(null);
        var save = ed.SaveCommand.ExecuteAsync(null);
        Assert.Contains("Model không được trống", Dialogs.Answer(window, "OK"));
        await save;

        ed.Model = "FX3U-32MT";
        ed.Category = "PLC";
        ed.WarrantyMonths = "12";
        ed.MinStock = "2";
        // Dots are thousands separators: "3.200.000" is saved as 3,200,000.
        ed.SalePrice = "3.200.000";
        ed.TrackSerial = true;
        object? closed = null;
        ed.CloseRequested = r => closed = r;
        await ed.SaveCommand.ExecuteAsync(null);
        // CloseRequested carries the new product's id as a long.
        var row = session.Repo!.ProductRow(Assert.IsType<long>(closed))!;
        // The first product in an empty database gets the code DD00001.
        Assert.Equal(("DD00001", "PLC", 12, 2, 3_200_000L, true),
            (row.P.Sku, row.CategoryName, row.P.WarrantyMonths, row.P.MinStock, row.P.SalePrice, row.P.TrackSerial));

        // A model that differs only in letter case still counts as taken, and the message names
        // the existing code.
        var again = new ProductEditorViewModel(null) { Model = "fx3u-32mt" };
        save = again.SaveCommand.ExecuteAsync(null);
        Assert.Contains("đã có (mã DD00001)", Dialogs.Answer(window, "OK"));
        await save;
        window.Close();
    }

    [AvaloniaFact]
    public async Task RemovedPictureIsSavedAsNone()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        AppState.Session = session;
        var id = session.Repo!.SaveProduct(new Product { Model = "E3Z", ImagePath = "images/a.png" });

        var ed = new ProductEditorViewModel(id);
        // Removing the picture and saving stores an empty path instead of keeping "images/a.png".
        ed.RemoveImageCommand.Execute(null);
        await ed.SaveCommand.ExecuteAsync(null);
        Assert.Equal("", session.Repo.ProductById(id)!.ImagePath);
    }

    [AvaloniaFact]
    public async Task DeleteRemovesUnusedProductAndHidesUsedOneUntilRestored()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        AppState.Session = session;
        var repo = session.Repo!;
        repo.SaveProduct(new Product { Model = "UNUSED" });
        var used = repo.SaveProduct(new Product { Model = "USED" });
        // Putting USED on a voucher line is what keeps it from being deleted.
        repo.SaveVoucher(new VoucherInput { Type = "IN", Date = Clock.Now, Lines = [new LineInput(used, 1, 100_000)] });
        var window = Dialogs.Owner();
        var vm = new ProductsViewModel();
        vm.Reload();

        vm.Selected = vm.Rows.Single(r => r.P.Model == "UNUSED");
        var delete = vm.DeleteCommand.ExecuteAsync(null);
        // Confirming the delete removes the unused product outright.
        Dialogs.Answer(window, "Xoá");
        await delete;
        Assert.Null(repo.ProductByModel("UNUSED"));

        vm.Selected = vm.Rows.Single(r => r.P.Model == "USED");
        delete = vm.DeleteCommand.ExecuteAsync(null);
        // The used product shows two boxes in turn: the delete confirmation, then a notice that it
        // can only be hidden.
        Dialogs.Answer(window, "Xoá");
        Assert.Contains("đã có phiếu nên chỉ được ẩn", Dialogs.Answer(window, "OK"));
        await delete;
        vm.Reload();
        // The hidden product leaves the default list, and the list is empty because UNUSED is
        // already gone.
        Assert.Empty(vm.Rows);

        // The hidden-products filter brings the archived one back into view so that it can be
        // restored.
        vm.Filter = "Đã ẩn";
        vm.Selected = Assert.Single(vm.Rows);
        Assert.True(vm.SelectedArchived);
        await vm.RestoreCommand.ExecuteAsync(null);
        Assert.False(repo.ProductById(used)!.Archived);
        window.Close();
    }

    [AvaloniaFact]
    public async Task LabelPdfHasOnePagePerCopyAndPerSerialInStock()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        AppState.Session = session;
        var repo = session.Repo!;
        var id = repo.SaveProduct(new Product { Model = "FX3U-32MT", TrackSerial = true });
        repo.SaveVoucher(new VoucherInput { Type = "IN", Date = Clock.Now, Lines = [new LineInput(id, 2, 100_000, ["SN1", "SN2"])] });
        // Picks.Install is given this window before it is shown, and the path queued on Picks.Next
        // is where the print command writes the PDF, as the file read below shows.
        var window = new Window();
        Picks.Install(window);
        window.Show();
        Ui.Owner = window;

        // A width of 10 mm is below the allowed 20–200 mm, so the first print is refused.
        var vm = new LabelPrintViewModel(repo.ProductById(id)!) { Copies = "3", WithSerials = true, WidthMm = "10" };
        var print = vm.PrintCommand.ExecuteAsync(null);
        Assert.Contains("Khổ tem phải từ 20–200 mm", Dialogs.Answer(window, "OK"));
        await print;

        vm.WidthMm = "50";
        var pdf = Path.Combine(m.Root, "tem.pdf");
        Picks.Next.Enqueue(pdf);
        await vm.PrintCommand.ExecuteAsync(null);
        // Three copies plus the two serials in stock, SN1 and SN2, make 3 + 2 = 5 pages in the PDF
        // page tree.
        Assert.Contains("/Count 5", File.ReadAllText(pdf));
        window.Close();
    }
}
