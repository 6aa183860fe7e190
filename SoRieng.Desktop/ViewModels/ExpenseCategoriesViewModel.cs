/*
 * Edits the expense categories in a dialog. The list comes from AppState.Repo, and selecting a row
 * copies its name into the editable Name field. Add, Rename and Delete each run their repository
 * call through Ui.Run and reload the whole list only when it reports success.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Danh sách loại chi phí — CRUD.</summary>
public sealed partial class ExpenseCategoriesViewModel : DialogViewModel
{
    public override string Title => "Loại chi phí";
    public override double Width => 440;

    public ObservableCollection<ExpenseCategory> Items { get; } = [];

    [ObservableProperty] private ExpenseCategory? _selected;
    [ObservableProperty] private string _name = "";

    public ExpenseCategoriesViewModel() => Load();

    private void Load()
    {
        Items.Clear();
        foreach (var c in AppState.Repo.ExpenseCategories()) Items.Add(c);
    }

    /// <summary>
    /// A null selection empties the Name field.
    /// </summary>
    partial void OnSelectedChanged(ExpenseCategory? value) => Name = value?.Name ?? "";

    [RelayCommand]
    private async Task Add()
    {
        var ok = await Ui.Run(() => AppState.Repo.SaveExpenseCategory(new ExpenseCategory { Name = Name }));
        if (!ok) return;
        Load();
        Name = ""; // đặt sau Load
    }

    [RelayCommand]
    private async Task Rename()
    {
        if (Selected is not { } c) return;
        // The new name goes on c.Copy(), not on the selected item itself, and the list reloads
        // only if the save succeeds.
        var x = c.Copy();
        x.Name = Name;
        if (await Ui.Run(() => AppState.Repo.SaveExpenseCategory(x))) Load();
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Selected is not { } c) return;
        // The user must confirm first; declining returns without touching the repository.
        if (!await Ui.Confirm($"Xoá loại \"{c.Name}\"?", "Xoá")) return;
        if (await Ui.Run(() => AppState.Repo.DeleteExpenseCategory(c))) Load();
    }

    [RelayCommand]
    private void Done() => Close();
}
