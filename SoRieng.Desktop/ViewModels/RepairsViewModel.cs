/*
 * Lists repair tickets on one page. Reload fetches every row into _all, and Apply narrows that
 * list into Rows by status filter, period and search text, then rebuilds the footer totals. Any
 * change to Query, Filter or Period reruns Apply through the generated change hooks. Add and Edit
 * open the editor dialog, and Delete asks for confirmation before removing the selected ticket.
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

// Bảo hành & sửa chữa — phiếu bảo hành trên một màn. Lọc mặc định "Đang xử lý" vì việc cần
// làm hàng ngày là đống chưa xong.
public sealed partial class RepairsViewModel : PageViewModel
{
    private List<RepairRow> _all = new();

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _filter = "Đang xử lý";
    [ObservableProperty] private string _period = "Tất cả thời gian";
    [ObservableProperty] private IReadOnlyList<RepairRow> _rows = System.Array.Empty<RepairRow>();
    [ObservableProperty] private RepairRow? _selected;
    [ObservableProperty] private string _footer = "";

    public override string Title => "Bảo hành & sửa chữa";

    public IReadOnlyList<string> Filters { get; }
    public IReadOnlyList<string> Periods { get; }

    public RepairsViewModel()
    {
        // The two fixed filters come first, followed by one entry per repair status label, which
        // Apply matches against the ticket's label text.
        var fs = new List<string> { "Đang xử lý", "Tất cả" };
        fs.AddRange(RepairStatus.All.Select(RepairStatus.Label));
        Filters = fs;
        Periods = Services.Periods.All;
    }

    public override void Reload()
    {
        // The selected ticket's id is kept so the selection survives a reload, and Selected
        // becomes null if that ticket is no longer in the filtered rows.
        var keep = Selected?.R.Id;
        _all = AppState.Repo.RepairRows();
        Apply();
        Selected = Rows.FirstOrDefault(r => r.R.Id == keep);
    }

    partial void OnQueryChanged(string value) => Apply();
    partial void OnFilterChanged(string value) => Apply();
    partial void OnPeriodChanged(string value) => Apply();

    private void Apply()
    {
        var range = Services.Periods.Range(Period);
        Rows = _all.Where(r =>
        {
            // "Đang xử lý" keeps any open status and "Tất cả" keeps everything. Any other value
            // must equal the ticket's status label.
            var ok = Filter switch
            {
                "Đang xử lý" => RepairStatus.IsOpen(r.R.Status),
                "Tất cả" => true,
                _ => RepairStatus.Label(r.R.Status) == Filter,
            };
            if (!ok) return false;
            // When Range gives no range, dates are not checked. Otherwise the received date must
            // fall inside it.
            if (range is { } rg && !rg.Contains(r.R.ReceivedDate)) return false;
            return Text.Matches(Query, r.R.Code, r.R.Serial, r.Title, r.PartnerName, r.PartnerPhone, r.R.Issue, r.R.Note);
        }).ToList();

        // Totals cover only the filtered rows. For example, two rows costing 100 and 50 show a
        // combined cost of 150.
        Footer = $"{Rows.Count} phiếu · chi phí {Fmt.Money(Rows.Sum(r => r.R.Cost))} · thu khách {Fmt.Money(Rows.Sum(r => r.R.Charge))}";
    }

    /// <summary>
    /// A new ticket starts with today's received date, and the null argument means there is no
    /// existing row.
    /// </summary>
    [RelayCommand] private Task Add() => Ui.ShowDialog(new RepairEditorViewModel(new Repair { ReceivedDate = Clock.Now }, null));

    [RelayCommand]
    private async Task Edit()
    {
        if (Selected is { } r) await Ui.ShowDialog(new RepairEditorViewModel(r.R, r));
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Selected is not { } r) return;
        // Nothing is deleted unless the user confirms.
        if (!await Ui.Confirm($"Xoá phiếu {r.R.Code} ({r.Title})?", "Xoá", true, "Xác nhận")) return;
        await Ui.Run(() => AppState.Repo.DeleteRepair(r.R.Id));
    }
}
