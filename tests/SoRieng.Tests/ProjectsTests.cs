using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using Xunit;

namespace SoRieng.Tests;

public class ProjectsTests
{
    [AvaloniaFact]
    public async Task EditorSavesAndRefusesEmptyOrUsedName()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        AppState.Session = session;
        var nam = session.Repo!.SavePartner(new Partner { Name = "Anh Nam" });
        var window = new Window();
        window.Show();
        Ui.Owner = window;

        var ed = new ProjectEditorViewModel(new Project());
        var save = ed.SaveCommand.ExecuteAsync(null);
        Assert.Contains("Tên công trình không được trống", Dialogs.Text(window));
        Dialogs.Click(window, "OK");
        await save;

        ed.Name = "Xưởng gỗ A Nam";
        ed.Partner = ed.Partners.Single(p => p.Id == nam);
        ed.ContractText = "100.000.000";
        ed.Status = "Hoàn thành";
        await ed.SaveCommand.ExecuteAsync(null);
        var row = Assert.Single(session.Repo.ProjectRows());
        Assert.Equal(("Xưởng gỗ A Nam", "Anh Nam", 100_000_000L, "DONE"), (row.P.Name, row.PartnerName, row.P.ContractValue, row.P.Status));

        var again = new ProjectEditorViewModel(new Project()) { Name = "xưởng gỗ a nam" };
        save = again.SaveCommand.ExecuteAsync(null);
        Assert.Contains("Đã có công trình \"xưởng gỗ a nam\"", Dialogs.Text(window));
        Dialogs.Click(window, "OK");
        await save;
    }

    [Fact]
    public void ProjectShowsItsSaleAndExpense()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        AppState.Session = session;
        var repo = session.Repo!;
        var pid = repo.SaveProduct(new Product { Model = "TU-01" });
        var now = Clock.Now;
        repo.SaveVoucher(new VoucherInput { Type = "IN", Date = now, Lines = [new LineInput(pid, 3, 100_000)] });
        var prj = repo.SaveProject(new Project { Name = "Xưởng gỗ A Nam", ContractValue = 1_000_000 });
        repo.SaveVoucher(new VoucherInput { Type = "OUT", Date = now, ProjectId = prj, Lines = [new LineInput(pid, 2, 150_000)] });
        repo.SaveVoucher(new VoucherInput { Type = "OUT", Date = now, Lines = [new LineInput(pid, 1, 150_000)] });
        repo.SaveExpense(new Expense { Date = now, Amount = 20_000, ProjectId = prj });

        var vm = new ProjectsViewModel();
        vm.Reload();
        vm.Selected = Assert.Single(vm.Rows);
        // Contract, revenue, cost of goods, costs, net profit: only the project's sale and expense count.
        Assert.Equal(["1.000.000 ₫", "300.000 ₫", "200.000 ₫", "20.000 ₫", "80.000 ₫"], vm.Kpis.Select(k => k.Value));
        Assert.Equal(300_000, Assert.Single(vm.Vouchers).Net);
        Assert.Equal(20_000, Assert.Single(vm.Expenses).E.Amount);
        Assert.Equal("1 công trình · doanh thu 300.000 ₫ · lãi ròng 80.000 ₫", vm.Footer);
    }
}
