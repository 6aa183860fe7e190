/*
 * View model for a voucher grid. A search text, a type chip and a period feed Load, which asks the
 * query service for one page of the open branch's vouchers and fills Rows and the footer. In this
 * code only a period or type change triggers a reload. Delete and Print act on Selected, and each
 * selection change rechecks whether Print can run.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using SoRieng.Core.Data;
using SoRieng.Core.Data.Entities;
using SoRieng.Core.Services;

namespace SoRieng.Desktop.ViewModels.OtherDesign;

/// <summary>Type-filter chip value.</summary>
public sealed record TypeFilter(string Label, string? Type);

public partial class VouchersViewModel(BranchContext ctx, VoucherQueryService query, IVoucherPrintService print)
    : ViewModelBase
{
    /// <summary>
    /// Each chip except "All" sends the voucher type's member name as the type string and shows its
    /// Vietnamese() label.
    /// </summary>
    public IReadOnlyList<TypeFilter> TypeFilters { get; } =
    [
        new("All", VoucherQueryService.FindManyId),
        new(VoucherType.Phiếu_Bán.Vietnamese(), nameof(VoucherType.Phiếu_Bán)),
        new(VoucherType.Phiếu_Nhập.Vietnamese(), nameof(VoucherType.Phiếu_Nhập)),
        new(VoucherType.Phiếu_Trả_về_từ_nganh_hàng.Vietnamese(), nameof(VoucherType.Phiếu_Trả_về_từ_nganh_hàng)),
        new(VoucherType.Phiếu_Xuất_cho_ngành_hàng.Vietnamese(), nameof(VoucherType.Phiếu_Xuất_cho_ngành_hàng)),
    ];

    /// <summary>
    /// PeriodRange reads the year entries as calendar years.
    /// </summary>
    public IReadOnlyList<string> Periods { get; } = ["This month", "Last month", "2026", "2025", "2024"];

    [ObservableProperty]
    private string _query = "";

    /// <summary>
    /// Starts null until a chip is chosen, and Load then passes a null type.
    /// </summary>
    [ObservableProperty]
    private TypeFilter _typeFilter;

    [ObservableProperty]
    private string _period = "This month";

    [ObservableProperty]
    private string _footer = "";

    /// <summary>
    /// The reload task is discarded, so setting Period does not wait for the grid to refresh.
    /// </summary>
    partial void OnPeriodChanged(string value) => _ = Load();

    [ObservableProperty]
    private IReadOnlyList<VoucherRow> _rows = [];

    [ObservableProperty]
    private VoucherRow? _selected;

    partial void OnTypeFilterChanged(TypeFilter value) => _ = Load();

    /// <summary>Loads the grid for the current filters.</summary>
    public async Task Load()
    {
        // Without an open branch, Rows and Footer keep their previous values.
        if (ctx.OpenBranch is null) return;

        var (from, to) = PeriodRange();
        var (page, total) = await query.FindAsync(ctx.OpenBranch, TypeFilter?.Type, from, to, Query);
        Rows = page;
        // For example, a page of 50 rows out of 230 matches shows "50 of 230 vouchers".
        Footer = $"{page.Count} of {total} vouchers";
    }

    /// <summary>Inclusive [from, to] window for the selected period; null bounds mean all time.</summary>
    private (DateOnly? from, DateOnly? to) PeriodRange()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // If today is 2026-03-15, "This month" gives 2026-03-01 to 2026-03-15 and "Last month"
        // gives 2026-02-01 to 2026-02-28.
        return Period switch
        {
            "This month" => (new DateOnly(today.Year, today.Month, 1), today),
            "Last month" => (new DateOnly(today.Year, today.Month, 1).AddMonths(-1),
                new DateOnly(today.Year, today.Month, 1).AddDays(-1)),
            _ when int.TryParse(Period, out var year) => (new DateOnly(year, 1, 1), new DateOnly(year, 12, 31)),
            _ => (null, null),
        };
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Selected is null || ctx.OpenBranch is null) return;

        await query.DeleteAsync(ctx.OpenBranch, Selected.Id);
        // The reload removes the deleted row and refreshes the count.
        await Load();
    }

    /// <summary>Prints <see cref="Selected"/> with the branch profile.</summary>
    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task Print()
    {
        if (ctx.OpenBranch is null || Selected is null) return;

        var db = await ctx.OpenBranchDb(ctx.OpenBranch);
        // Every profile row is loaded and the first is used. If there are none, the method throws
        // instead of printing.
        var profile = (await db.BranchProfiles.ToListAsync()).FirstOrDefault()
            ?? throw new InvalidOperationException("Branch profile missing.");
        print.Print(Selected.Id, profile);
    }

    private bool CanPrint() => Selected is not null;

    /// <summary>
    /// This keeps the Print command's enabled state in step with CanPrint.
    /// </summary>
    partial void OnSelectedChanged(VoucherRow? value) => PrintCommand.NotifyCanExecuteChanged();
}
