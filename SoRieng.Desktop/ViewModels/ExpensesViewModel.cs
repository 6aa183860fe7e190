/*
 * Backs the expense list page and its add/edit dialog. The list view model loads all expense rows
 * from AppState.Repo on each Reload. Apply then filters that cached list in memory by period,
 * category and search text whenever one of those properties changes, and recomputes the footer.
 * Add, Edit and Delete hand work to Ui dialogs and Ui.Run. The editor fills its fields from an
 * Expense, and Save writes a copy back through the repository and closes with the saved id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Danh sách chi phí, lọc theo kỳ, loại và từ khoá.</summary>
public sealed partial class ExpensesViewModel : PageViewModel
{
    private List<ExpenseRow> _all = [];

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _period = "Tháng này";
    [ObservableProperty] private NamedId? _category;
    [ObservableProperty] private IReadOnlyList<NamedId> _categories = [];
    [ObservableProperty] private IReadOnlyList<ExpenseRow> _rows = [];
    [ObservableProperty] private ExpenseRow? _selected;
    [ObservableProperty] private string _footer = "";

    public override string Title => "Chi phí";
    public IReadOnlyList<string> Periods { get; } = Services.Periods.All;

    public override void Reload()
    {
        // Selection and category are captured as ids before the lists are rebuilt, then rematched
        // by Id against the new objects.
        var keep = Selected?.E.Id;
        var cat = Category?.Id;
        // This first entry has a null Id and stands for every category; Apply treats it as no
        // category filter.
        var cats = new List<NamedId> { new(null, "Mọi loại") };
        cats.AddRange(AppState.Repo.ExpenseCategories().Select(c => new NamedId(c.Id, c.Name)));
        Categories = cats;
        _all = AppState.Repo.ExpenseRows();
        // Falls back to the every-category entry when the previous category no longer exists.
        Category = Categories.FirstOrDefault(c => c.Id == cat) ?? Categories[0];
        // Apply runs explicitly because assigning Category triggers it only when the value
        // changes. Selected becomes null if the kept row is gone or filtered out.
        Apply();
        Selected = Rows.FirstOrDefault(r => r.E.Id == keep);
    }

    private void Apply()
    {
        // A null range means the period puts no limit on dates.
        var range = Services.Periods.Range(Period);
        Rows = _all.Where(r =>
            (range is not { } g || g.Contains(r.E.Date)) &&
            (Category is not { Id: not null } || r.E.CategoryId == Category.Id) &&
            Text.Matches(Query, r.E.Note, r.CategoryName, r.PartnerName, r.ProjectName)).ToList();
        // Rows of 100, 200 and 300 give a count of 3 and a total formatted from 600.
        Footer = $"{Rows.Count} khoản · tổng {Fmt.Money(Rows.Sum(r => r.E.Amount))}";
    }

    partial void OnQueryChanged(string value) => Apply();
    partial void OnPeriodChanged(string value) => Apply();
    partial void OnCategoryChanged(NamedId? value) => Apply();

    [RelayCommand]
    private Task Add() => Ui.ShowDialog(new ExpenseEditorViewModel(new Expense { Date = Clock.Now }));

    [RelayCommand]
    private async Task Edit()
    {
        if (Selected is not null) await Ui.ShowDialog(new ExpenseEditorViewModel(Selected.E));
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Selected is not { } s) return;
        // Nothing is deleted unless the user confirms.
        if (!await Ui.Confirm($"Xoá khoản chi {Fmt.Money(s.E.Amount)} ngày {Fmt.Date(s.E.Date)}?", "Xoá", danger: true))
            return;
        await Ui.Run(() => AppState.Repo.DeleteExpense(s.E.Id));
    }

    [RelayCommand]
    private async Task ManageCategories()
    {
        await Ui.ShowDialog(new ExpenseCategoriesViewModel());
        // Reloads so the category filter reflects categories changed in the dialog.
        Reload();
    }
}

/// <summary>Hộp thoại thêm hoặc sửa một khoản chi.</summary>
public sealed partial class ExpenseEditorViewModel : DialogViewModel
{
    private readonly Expense _e;

    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private NamedId? _category;
    [ObservableProperty] private string _amountText;
    [ObservableProperty] private NamedId? _partner;
    [ObservableProperty] private NamedId? _project;
    [ObservableProperty] private string _note;

    public override string Title => _e.Id == 0 ? "Thêm chi phí" : "Sửa chi phí";
    public override double Width => 480;

    public IReadOnlyList<NamedId> Categories { get; }
    public IReadOnlyList<NamedId> Partners { get; }
    public IReadOnlyList<NamedId> Projects { get; }

    public ExpenseEditorViewModel(Expense e)
    {
        _e = e;
        var repo = AppState.Repo;
        Categories = repo.ExpenseCategories().Select(c => new NamedId(c.Id, c.Name)).ToList();
        // Partners and Projects start with a null-Id "(không)" entry, so index 0 is the fallback
        // for an expense without one. Categories has no such entry and yields null when none
        // exist.
        Partners = repo.Partners().Select(p => new NamedId(p.Id, p.Name)).Prepend(new(null, "(không)")).ToList();
        Projects = repo.Projects().Select(p => new NamedId(p.Id, p.Name)).Prepend(new(null, "(không)")).ToList();
        // A Date of 0 opens the editor on the current time.
        _date = Clock.ToLocal(e.Date == 0 ? Clock.Now : e.Date);
        _category = Categories.FirstOrDefault(c => c.Id == e.CategoryId) ?? Categories.FirstOrDefault();
        // An amount of zero or less shows an empty box.
        _amountText = e.Amount > 0 ? Fmt.Num(e.Amount) : "";
        _partner = Partners.FirstOrDefault(p => p.Id == e.PartnerId) ?? Partners[0];
        _project = Projects.FirstOrDefault(p => p.Id == e.ProjectId) ?? Projects[0];
        _note = e.Note;
    }

    [RelayCommand]
    private async Task Save()
    {
        // Edits go to a copy, so the Expense passed in, possibly the list row's own object, stays
        // unchanged if saving fails.
        var x = _e.Copy();
        x.Date = Services.Periods.ToMillis(Date, _e.Date);
        x.CategoryId = Category?.Id;
        // Amount text that fails to parse is saved as 0.
        x.Amount = Csv.ParseLong(AmountText) ?? 0;
        x.PartnerId = Partner?.Id;
        x.ProjectId = Project?.Id;
        x.Note = Note.Trim();
        long id = 0;
        // The dialog closes with the saved id only when Ui.Run reports success.
        if (await Ui.Run(() => id = AppState.Repo.SaveExpense(x))) Close(id);
    }

    [RelayCommand]
    private void Cancel() => Close();
}
