/*
 * Builds the home dashboard for the current local month. Reload gathers the month's statistics,
 * product stock and partner balances into a list of Kpi rows. It also lists up to 12 low-stock
 * products and the first 12 recent vouchers. The two commands open the voucher editor, either for
 * a new voucher of a given type or for an existing voucher's Id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Dòng chỉ số đầu trang Tổng quan.</summary>
public sealed record Kpi(string Label, string Value, string Note);

/// <summary>Trang chủ — loạt chỉ số tháng này + phiếu gần đây + hàng sắp hết.</summary>
public sealed partial class HomeViewModel : PageViewModel
{
    public override string Title => "Tổng quan";

    [ObservableProperty] private IReadOnlyList<Kpi> _kpis = [];
    [ObservableProperty] private IReadOnlyList<ProductRow> _lowStock = [];
    [ObservableProperty] private IReadOnlyList<VoucherRow> _recent = [];
    [ObservableProperty] private string _monthLabel = "";

    public override void Reload()
    {
        var repo = AppState.Repo;
        // The month is read from local time, so the label and the stats range follow the user's
        // calendar month rather than Clock.Now as stored.
        var localNow = Clock.ToLocal(Clock.Now);
        MonthLabel = $"Tháng {localNow.Month}/{localNow.Year}";

        // The monthly summary filters the loaded StatsData by this range only.
        var range = DateRange.Month(localNow.Year, localNow.Month);
        var set = StatsData.Load(repo);
        var summary = Stats.Summarize(set, new StatsFilter(range));

        var products = repo.ProductRows();
        var partners = repo.PartnerRows();
        // Stock value and item count skip archived products. Receivables add up positive partner
        // balances. Payables add up negative ones and negate the total so it shows as positive.
        // For example, balances 300, −200 and −50 give 300 owed to us and 250 owed by us.
        Kpis =
        [
            new Kpi("Doanh thu", Fmt.Money(summary.Revenue), $"{summary.OutVouchers} phiếu bán"),
            new Kpi("Lãi gộp", Fmt.Money(summary.GrossProfit), $"Biên {summary.Margin:0.#}%"),
            new Kpi("Lãi ròng", Fmt.Money(summary.NetProfit), "Sau chi phí"),
            new Kpi("Tiền thu − chi", Fmt.Money(summary.CashFlow), "Thực thu trong tháng"),
            new Kpi("Giá trị tồn kho", Fmt.Money(products.Where(p => !p.P.Archived).Sum(p => p.StockValue)),
                $"{products.Count(p => !p.P.Archived)} mã hàng"),
            new Kpi("Khách nợ mình", Fmt.Money(partners.Where(p => p.Balance > 0).Sum(p => p.Balance)), "Phải thu"),
            new Kpi("Mình nợ NCC", Fmt.Money(-partners.Where(p => p.Balance < 0).Sum(p => p.Balance)), "Phải trả"),
        ];

        // Out-of-stock items are included only when MinStock is above zero. Items flagged IsLow
        // are included whenever they are not archived. The list is capped at the first 12 in
        // ProductRows order.
        LowStock = products
            .Where(p => !p.P.Archived && (p.IsLow || (p.IsOut && p.P.MinStock > 0)))
            .Take(12).ToList();
        Recent = repo.VoucherRows().Take(12).ToList();
    }

    [RelayCommand]
    private Task NewVoucher(string type) => VoucherEditorViewModel.OpenNew(type);

    /// <summary>
    /// A null row returns a completed task and opens nothing.
    /// </summary>
    [RelayCommand]
    private Task OpenVoucher(VoucherRow row) => row is null ? Task.CompletedTask : VoucherEditorViewModel.OpenExisting(row.V.Id);
}
