/*
 * Drives the expense editor, expense list and expense category dialog view models on the headless
 * UI, with AppState.Session set to a test session. Commands that show a message are started
 * without awaiting, the message is read or answered through Dialogs on an owner window, and only
 * then is the command awaited.
 */
using Avalonia.Headless.XUnit;
using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using Xunit;

namespace SoRieng.Tests;

/// <summary>
/// Both tests set the static AppState.Session, so they share the AppState collection, and xUnit
/// runs the tests of one collection one at a time.
/// </summary>
[Collection("AppState")]
public class ExpensesTests
{
    [AvaloniaFact]
    public async Task EditorRefusesNoAmountThenSavesIntoThisMonth()
    {
        using var m = new TestPlatform();
        using var s = AppState.Session = m.OpenSession();
        var r = s.Repo!;
        r.SavePartner(new Partner { Name = "Điện lực" });
        r.SaveProject(new Project { Name = "Xưởng gỗ A Nam" });
        var owner = Dialogs.Owner();

        var ed = new ExpenseEditorViewModel(new Expense { Date = Clock.Now });
        ed.Category = ed.Categories.Single(c => c.Name == "Khác");
        // Index 1 is the partner saved above, and likewise for the project, as the saved row
        // shows.
        ed.Partner = ed.Partners[1];
        ed.Project = ed.Projects[1];
        // The save is started, its refusal message read, and only then awaited.
        var saving = ed.SaveCommand.ExecuteAsync(null);
        Assert.Equal("Số tiền phải > 0", Dialogs.Read(owner));
        await saving;
        // With the dot as thousands separator this is 450.000 ₫, stored as 450_000.
        ed.AmountText = "450.000";
        await ed.SaveCommand.ExecuteAsync(null);

        var vm = new ExpensesViewModel();
        vm.Reload();
        var row = Assert.Single(vm.Rows);
        Assert.Equal(("Khác", "Điện lực", "Xưởng gỗ A Nam", 450_000L), (row.CategoryName, row.PartnerName, row.ProjectName, row.E.Amount));
        Assert.Equal("1 khoản · tổng 450.000 ₫", vm.Footer);
        // Choosing another category filters the single row out.
        vm.Category = vm.Categories.Single(c => c.Name == "Hàng mẫu, test");
        Assert.Empty(vm.Rows);
        owner.Close();
    }

    [AvaloniaFact]
    public async Task CategoryDialogRefusesDuplicatesSystemAndUsedCategories()
    {
        using var m = new TestPlatform();
        using var s = AppState.Session = m.OpenSession();
        var r = s.Repo!;
        r.SaveExpense(new Expense { Date = Clock.Now, Amount = 1_000, CategoryId = r.ExpenseCategoryId("Khác") });
        var owner = Dialogs.Owner();
        var vm = new ExpenseCategoriesViewModel();

        // Starts the command, clicks Xoá on the confirmation first when asked, reads the refusal
        // that follows and then awaits the command.
        async Task<string> Refused(Func<Task> act, bool confirm = false)
        {
            var t = act();
            if (confirm) Dialogs.Click(owner, "Xoá");
            var text = Dialogs.Read(owner);
            await t;
            return text;
        }

        vm.Name = "Điện nước";
        await vm.AddCommand.ExecuteAsync(null);
        vm.Name = "Điện nước";
        Assert.Equal("Đã có loại \"Điện nước\"", await Refused(() => vm.AddCommand.ExecuteAsync(null)));

        // Hao hụt kiểm kê is a system category, which can be neither renamed nor deleted.
        vm.Selected = vm.Items.Single(c => c.Name == "Hao hụt kiểm kê");
        vm.Name = "Hao hụt";
        Assert.Equal("Loại hệ thống không đổi tên được", await Refused(() => vm.RenameCommand.ExecuteAsync(null)));
        Assert.Equal("Loại hệ thống không xoá được", await Refused(() => vm.DeleteCommand.ExecuteAsync(null), confirm: true));
        vm.Selected = vm.Items.Single(c => c.Name == "Khác");
        Assert.Equal("Loại \"Khác\" đang được dùng, không xoá được", await Refused(() => vm.DeleteCommand.ExecuteAsync(null), confirm: true));

        vm.Selected = vm.Items.Single(c => c.Name == "Điện nước");
        vm.Name = "Điện, nước";
        await vm.RenameCommand.ExecuteAsync(null);
        vm.Selected = vm.Items.Single(c => c.Name == "Điện, nước");
        var deleting = vm.DeleteCommand.ExecuteAsync(null);
        Dialogs.Click(owner, "Xoá");
        await deleting;
        Assert.DoesNotContain(r.ExpenseCategories(), c => c.Name.StartsWith("Điện"));
        owner.Close();
    }
}
