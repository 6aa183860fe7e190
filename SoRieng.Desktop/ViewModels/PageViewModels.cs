/*
 * Shows the product list by keeping every row loaded from the repository and deriving the visible
 * rows from the chosen filter and then the text query. Changing either one re-runs that step,
 * which also rebuilds the footer totals. Commands act on the selected row through dialogs or
 * repository calls. A record pairs a project row with its summary to give what remains of the
 * contract value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

// ── Sản phẩm ──
public sealed partial class ProductsViewModel : PageViewModel
{
    /// <summary>
    /// Apply matches these labels by exact text, so renaming one changes its behaviour; the first
    /// label has no case of its own and takes the default branch, which hides archived rows.
    /// </summary>
    static public readonly string[] Filters =
        ["Đang kinh doanh", "Sắp hết / hết hàng", "Còn hàng", "Dịch vụ", "Đã ẩn", "Tất cả"];
    public string[] FilterOptions => Filters;

    List<ProductRow> _all = [];
    [ObservableProperty] string _query = "";
    [ObservableProperty] string _filter = Filters[0];
    [ObservableProperty] IReadOnlyList<ProductRow> _rows = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SelectedArchived))] ProductRow? _selected;
    [ObservableProperty] string _footer = "";

    public override string Title => "Kho hàng";
    public bool SelectedArchived => Selected?.P.Archived ?? false;

    public override void Reload()
    {
        // Keeps the selected id so the selection survives a reload; it becomes null if that
        // product is gone or filtered out.
        long? keep = Selected?.P.Id;
        _all = AppState.Repo.ProductRows();
        Apply();
        Selected = Rows.FirstOrDefault(r => r.P.Id == keep);
    }

    partial void OnQueryChanged(string value) => Apply();
    partial void OnFilterChanged(string value) => Apply();

    void Apply()
    {
        IEnumerable<ProductRow> list = Filter switch
        {
            "Sắp hết / hết hàng" => _all.Where(r => !r.P.Archived && !r.P.IsService && (r.IsLow || r.IsOut)),
            "Còn hàng" => _all.Where(r => !r.P.Archived && r.Stock > 0),
            "Dịch vụ" => _all.Where(r => !r.P.Archived && r.P.IsService),
            "Đã ẩn" => _all.Where(r => r.P.Archived),
            "Tất cả" => _all,
            _ => _all.Where(r => !r.P.Archived)
        };
        // The query runs after the filter and is tested against SKU, model, name, spec, category
        // and note.
        Rows = list.Where(r => Text.Matches(Query, r.P.Sku, r.P.Model, r.P.Name, r.P.Spec, r.CategoryName, r.P.Note)).ToList();
        // The stock count leaves out services, but the stock value sums every visible row.
        Footer = $"{Rows.Count} mã · tồn {Fmt.Num(Rows.Where(r => !r.P.IsService).Sum(r => r.Stock))}" +
                 $" · giá trị tồn {Fmt.Money(Rows.Sum(r => r.StockValue))}";
    }

    [RelayCommand] async Task Add() => await Ui.ShowDialog(new ProductEditorViewModel(null, ""));
    [RelayCommand] async Task Edit() { if (Selected is not null) await Ui.ShowDialog(new ProductEditorViewModel(Selected.P.Id, "")); }
    [RelayCommand] async Task Labels() { if (Selected is not null) await Ui.ShowDialog(new LabelPrintViewModel(Selected.P)); }
    [RelayCommand] async Task Detail() { if (Selected is not null) await Ui.ShowDialog(new ProductDetailViewModel(Selected.P.Id)); }

    [RelayCommand]
    async Task Delete()
    {
        ProductRow? p = Selected;
        if (p is null) return;
        if (!await Ui.Confirm($"Xoá / ẩn sản phẩm {p.P.Model}?\nSản phẩm đã có phiếu sẽ chỉ bị ẩn (giữ lịch sử).", "Xoá")) return;
        await Ui.Run(() =>
        {
            // A false result is reported to the user as the product having only been hidden.
            if (!AppState.Repo.DeleteProduct(p.P.Id))
                Ui.Info($"{p.P.Model} đã có phiếu nên chỉ được ẩn. Xem lại ở bộ lọc \"Đã ẩn\".", "Sổ Riêng");
        });
    }

    [RelayCommand]
    async Task Restore()
    {
        if (Selected?.P is not { Archived: true } p) return;
        Product u = p.Copy();
        u.Archived = false;
        await Ui.Run(() => AppState.Repo.SaveProduct(u));
    }
}

// ── Dự án / công trình ──
public sealed record ProjectItem(ProjectRow Row, Summary S)
{
    public Project P => Row.P;
    /// <summary>
    /// A contract value of zero or less gives 0; otherwise, for example, 100 minus 30 revenue gives
    /// 70, and it goes below zero if revenue is larger.
    /// </summary>
    public long Remaining => P.ContractValue <= 0 ? 0 : P.ContractValue - S.Revenue;
}
