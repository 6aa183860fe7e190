/*
 * Loads one product's row, its history and its serial statuses from AppState.Repo, all in the
 * constructor, for a read-only dialog. The lists are not reloaded afterwards.
 */
using System.Collections.Generic;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Dialog Lịch sử hàng.</summary>
public sealed class ProductDetailViewModel : DialogViewModel
{
    public ProductRow Row { get; }
    public IReadOnlyList<ProductHistoryRow> History { get; }
    public IReadOnlyList<SerialStatus> Serials { get; }
    /// <summary>
    /// Lets the view show the serial section only when at least one serial exists.
    /// </summary>
    public bool HasSerials => Serials.Count > 0;

    public override string Title => "Lịch sử " + Row.P.Model;
    public override double Width => 820;

    public ProductDetailViewModel(long id)
    {
        var repo = AppState.Repo;
        Row = repo.ProductRow(id);
        History = repo.ProductHistory(id);
        Serials = repo.SerialsOfProduct(id);
    }
}
