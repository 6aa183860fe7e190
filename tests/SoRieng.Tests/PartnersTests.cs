/*
 * Exercises the partner editor, partner deletion and the partner list's balances through view
 * models on the headless Avalonia platform. Each test builds a throwaway TestPlatform, opens a
 * session on it and puts that session in AppState.Session, where the view models get their
 * repository. It also shows an owner window so that message boxes and dialogs open over it. A
 * command that shows a dialog is started without being awaited. The dialog is then read or clicked
 * through the Dialogs helpers, and only after that is the task awaited, because awaiting first
 * would block on a box nobody closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using SoRieng.Desktop.Views;
using Xunit;

namespace SoRieng.Tests;

[Collection("AppState")]
public class PartnersTests
{
    [AvaloniaFact]
    public async Task EditorRefusesAnEmptyNameThenSavesAndEdits()
    {
        using var m = new TestPlatform();
        // The assignment both publishes the session and disposes it at the end; being declared
        // after m, it is disposed before the test folder is deleted.
        using var s = AppState.Session = m.OpenSession();
        var owner = Dialogs.Owner();

        var add = new PartnerEditorViewModel(new Partner { IsCustomer = true });
        // Not awaited yet: the save stops on its error box, and Dialogs.Read closes that box so
        // the task can finish.
        var saving = add.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Tên đối tác không được trống", Dialogs.Read(owner));
        await saving;
        // The refused save must leave the repository without any partner.
        Assert.Empty(s.Repo!.Partners());

        object? closed = null;
        add.Name = "Anh Nam";
        // The editor reports the saved partner's id through CloseRequested, which is what the
        // assertion below compares.
        add.CloseRequested = r => closed = r;
        await add.SaveCommand.ExecuteAsync(null);
        var p = Assert.Single(s.Repo.Partners());
        Assert.Equal(p.Id, closed);

        // The initializer runs after the constructor has loaded p, so these values replace the
        // stored ones.
        var edit = new PartnerEditorViewModel(p) { Phone = "0901 234 567", IsCustomer = false, IsSupplier = true };
        await edit.SaveCommand.ExecuteAsync(null);
        // Re-read from the repository so the check sees what was written, not the edited object.
        p = s.Repo.PartnerById(p.Id)!;
        Assert.Equal(("0901 234 567", false, true), (p.Phone, p.IsCustomer, p.IsSupplier));
        owner.Close();
    }

    [AvaloniaFact]
    public async Task DeleteRefusesAPartnerWithVouchers()
    {
        using var m = new TestPlatform();
        using var s = AppState.Session = m.OpenSession();
        var r = s.Repo!;
        var pid = r.SaveProduct(new Product { Model = "PLC" });
        // Saving a voucher with PartnerName gives a partner row named "Cty ABC", which the list
        // finds below; that partner now has a voucher.
        r.SaveVoucher(new VoucherInput { Type = "IN", Date = Clock.Now, PartnerName = "Cty ABC", Lines = [new LineInput(pid, 1, 100_000)] });
        r.SavePartner(new Partner { Name = "Chị Lan" });
        var owner = Dialogs.Owner();
        var vm = new PartnersViewModel();
        vm.Reload();

        vm.Selected = vm.Rows.Single(x => x.Partner.Name == "Cty ABC");
        var deleting = vm.DeleteCommand.ExecuteAsync(null);
        // Click needs exactly one dialog open, here the delete confirmation; the refusal box it
        // leads to is then read and closed.
        Dialogs.Click(owner, "Xoá");
        Assert.Equal("Đối tác đã có phiếu/thanh toán, không xoá được", Dialogs.Read(owner));
        await deleting;

        vm.Selected = vm.Rows.Single(x => x.Partner.Name == "Chị Lan");
        deleting = vm.DeleteCommand.ExecuteAsync(null);
        Dialogs.Click(owner, "Xoá");
        await deleting;
        // Only the partner without vouchers was removed.
        Assert.Equal(["Cty ABC"], r.Partners().Select(x => x.Name));
        owner.Close();
    }

    [AvaloniaFact]
    public async Task BalancesFilterAndAPaymentClearsOne()
    {
        using var m = new TestPlatform();
        using var s = AppState.Session = m.OpenSession();
        var r = s.Repo!;
        var pid = r.SaveProduct(new Product { Model = "PLC" });
        // Buying 2 × 100,000 with nothing paid means 200,000 is owed to Cty ABC.
        r.SaveVoucher(new VoucherInput { Type = "IN", Date = Clock.Now, PartnerName = "Cty ABC", Lines = [new LineInput(pid, 2, 100_000)] });
        // Selling 1 × 300,000 with 100,000 paid leaves Anh Nam owing 200,000, so each side of the
        // footer shows 200,000.
        r.SaveVoucher(new VoucherInput { Type = "OUT", Date = Clock.Now, PartnerName = "Anh Nam", Lines = [new LineInput(pid, 1, 300_000)], PaidNow = 100_000 });
        var owner = Dialogs.Owner();
        var vm = new PartnersViewModel();
        vm.Reload();
        // The view is attached so that its bindings draw the rows, vouchers and payments before
        // the pay dialog is opened.
        owner.Content = new PartnersView { DataContext = vm };
        Assert.Equal("2 đối tác · phải thu 200.000 ₫ · phải trả 200.000 ₫", vm.Footer);
        // The "we owe the supplier" filter keeps only Cty ABC; the next filter keeps only the
        // customer who owes us.
        vm.Filter = "Mình nợ NCC";
        Assert.Equal(["Cty ABC"], vm.Rows.Select(x => x.Partner.Name));
        vm.Filter = "Khách nợ mình";
        vm.Selected = Assert.Single(vm.Rows);
        // Anh Nam has one sale worth 300,000.
        Assert.Equal((1, 300_000L), (vm.Selected.VoucherCount, vm.Selected.SellAmount));
        Assert.Single(vm.Vouchers);
        Assert.Single(vm.Payments);
        // The page has drawn the row, its vouchers and payments; the dialog gets the balance.
        Dispatcher.UIThread.RunJobs();
        // Started but not awaited: the payment dialog stays open over the owner until it is saved.
        var paying = vm.PayCommand.ExecuteAsync(null);
        var pay = Assert.IsType<PaymentViewModel>(Assert.Single(owner.OwnedWindows).Content);
        Assert.Equal("200.000", pay.AmountText);
        Assert.Contains("Đang nợ mình 200.000 ₫", Dialogs.Text(owner));

        // The error box for a zero amount opens on top of the payment dialog, so Read, which takes
        // the newest window, closes it while the payment dialog stays open.
        pay.AmountText = "0";
        var saving = pay.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Số tiền phải > 0", Dialogs.Read(owner));
        await saving;
        pay.AmountText = "200.000";
        // The "Chuyển khoản" method label is stored as "BANK", as checked below.
        pay.Method = "Chuyển khoản";
        await pay.SaveCommand.ExecuteAsync(null);
        await paying;

        // Back to the unfiltered list and reloaded, so the rows reflect the saved payment.
        vm.Filter = "Tất cả";
        vm.Reload();
        var nam = vm.Rows.Single(x => x.Partner.Name == "Anh Nam");
        Assert.Equal(0, nam.Balance);
        var paid = r.PaymentsOfPartner(nam.Partner.Id)[0];
        Assert.Equal(("RECEIVE", 200_000L, "BANK"), (paid.Type, paid.Amount, paid.Method));
        // The receivable falls from 200,000 to 0; the 200,000 owed to Cty ABC is unchanged.
        Assert.Equal("2 đối tác · phải thu 0 ₫ · phải trả 200.000 ₫", vm.Footer);
        owner.Close();
    }
}
