/*
 * Runs the stocktake page. It lists sessions from AppState.Repo and tracks one selected Session
 * with its counted Lines, and its commands create, count, set, remove, finish and delete. Setting
 * Session triggers LoadLines through OnSessionChanged, and LoadLines keeps the selected line by
 * product id. Counting, setting, removing and finishing go ahead only while the session is Open.
 * Each repository change runs through Ui.Run, and follow-up steps happen only when it returns
 * true.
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

/// <summary>Kiểm kê kho: mở phiên, quét mã/SN đếm số thực tế, chốt → phiếu điều chỉnh tồn.
/// Tổng = thừa / thiếu.</summary>
public sealed partial class StocktakeViewModel : PageViewModel
{
    public override string Title => "Kiểm kê kho";

    [ObservableProperty] private IReadOnlyList<Stocktake> _sessions = System.Array.Empty<Stocktake>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOpen), nameof(DetailTitle))]
    private Stocktake? _session;

    [ObservableProperty]
    private IReadOnlyList<StocktakeLineRow> _lines = System.Array.Empty<StocktakeLineRow>();

    [ObservableProperty] private StocktakeLineRow? _line;
    [ObservableProperty] private string _scan = "";
    [ObservableProperty] private string _qtyText = "1";
    [ObservableProperty] private string _countText = "";
    [ObservableProperty] private string _footer = "";

    public bool IsOpen => Session?.Status == StocktakeStatus.Open;
    public string DetailTitle => Session is null ? "Tạo hoặc chọn 1 phiên kiểm kê"
        : $"{Session.Code} · {Fmt.Date(Session.Date)} · {(IsOpen ? "đang đếm" : "đã chốt")}";

    /// <summary>
    /// Fires only when the session actually changes, which is why Reload also calls LoadLines
    /// itself.
    /// </summary>
    partial void OnSessionChanged(Stocktake? value) => LoadLines();
    /// <summary>
    /// Copies the selected row's counted quantity into the edit box, or clears the box when nothing
    /// is selected.
    /// </summary>
    partial void OnLineChanged(StocktakeLineRow? value) => CountText = value?.L.CountedQty.ToString() ?? "";

    public override void Reload()
    {
        var keep = Session?.Id;
        Sessions = AppState.Repo.Stocktakes();
        // Keeps the previous session by id; if it is gone, falls back to the first Open session,
        // else null.
        Session = Sessions.FirstOrDefault(s => s.Id == keep) ?? Sessions.FirstOrDefault(s => s.Status == StocktakeStatus.Open);
        LoadLines();
    }

    private void LoadLines()
    {
        var keep = Line?.L.ProductId;
        Lines = Session is null ? new List<StocktakeLineRow>() : AppState.Repo.StocktakeLines(Session.Id);
        Line = Lines.FirstOrDefault(x => x.L.ProductId == keep);
        // Surplus sums the positive diffs and shortage negates the sum of the negative ones, e.g.
        // diffs +2, -3, +1 give surplus 3 and shortage 3.
        Footer = Session is null ? ""
            : $"{Lines.Count} mã đã đếm · thừa {Lines.Where(l => l.Diff > 0).Sum(l => l.Diff)} · thiếu {-Lines.Where(l => l.Diff < 0).Sum(l => l.Diff)}";
    }

    [RelayCommand]
    private async Task NewSession()
    {
        if (Sessions.Any(s => s.Status == StocktakeStatus.Open)
            && !await Ui.Confirm("Đang có phiên kiểm kê chưa chốt. Vẫn tạo phiên mới?", "Đồng ý"))
            return;
        long id = 0;
        // id is filled inside the lambda, and the new session is selected by looking it up in
        // Sessions, becoming null if absent.
        if (await Ui.Run(() => id = AppState.Repo.CreateStocktake("")))
            Session = Sessions.FirstOrDefault(s => s.Id == id);
    }

    [RelayCommand]
    private async Task Count()
    {
        var s = Session;
        if (s is null || !IsOpen) return;
        var p = AppState.Repo.FindByScan(Scan);
        if (p is null) { await Ui.Info($"Không tìm thấy mã hàng / SN \"{Scan.Trim()}\".", "Sổ Riêng"); return; }
        if (p.IsService) { await Ui.Info($"{p.Model} là dịch vụ, không kiểm kê.", "Sổ Riêng"); return; }
        // Unparsable text falls back to 1; any parsable value, including zero or negative, is
        // passed on as the increment.
        if (!int.TryParse(QtyText.Trim(), out var add)) add = 1;
        // Passes null as the last argument, whereas SetCount passes 1 with the entered total.
        if (await Ui.Run(() => AppState.Repo.CountStock(s.Id, p.Id, add, null)))
        {
            // Inputs reset only after a successful call, so a failed count keeps what was typed.
            Scan = "";
            QtyText = "1";
            Line = Lines.FirstOrDefault(x => x.L.ProductId == p.Id);
        }
    }

    [RelayCommand]
    private async Task SetCount()
    {
        if (Session is not { } s || !IsOpen || Line is not { } l) return;
        // For example, "0" is accepted, while "-1" or "abc" shows a message and stops.
        if (!int.TryParse(CountText.Trim(), out var cnt) || cnt < 0)
        {
            await Ui.Info("Số đếm phải là số nguyên ≥ 0.", "Sổ Riêng");
            return;
        }
        await Ui.Run(() => AppState.Repo.CountStock(s.Id, l.L.ProductId, 1, cnt));
    }

    [RelayCommand]
    private async Task RemoveLine()
    {
        if (!IsOpen || Line is not { } l) return;
        if (!await Ui.Confirm($"Bỏ {l.Model} khỏi phiên kiểm kê?", "Bỏ", true)) return;
        await Ui.Run(() => AppState.Repo.DeleteStocktakeLine(l.L.Id));
    }

    [RelayCommand]
    private async Task Finish()
    {
        if (Session is not { } s || !IsOpen) return;
        // Used only to choose the confirmation text.
        var diffs = Lines.Count(l => l.Diff != 0);
        if (!await Ui.Confirm(diffs == 0
            ? "Không có chênh lệch. Chốt phiên kiểm kê?"
            : $"Có {diffs} mã chênh lệch. Chốt phiên sẽ tạo phiếu điều chỉnh tồn kho theo số đã đếm (tính theo tồn hiện tại lúc chốt).\nMã nào không có trong phiên thì giữ nguyên.", "Chốt kiểm kê"))
            return;
        long? adj = null;
        if (await Ui.Run(() => adj = AppState.Repo.FinishStocktake(s.Id)))
            await Ui.Info(adj is null ? "Đã chốt, không có chênh lệch." : "Đã chốt và tạo phiếu điều chỉnh tồn kho.", "Sổ Riêng");
    }

    [RelayCommand]
    private async Task DeleteSession()
    {
        if (Session is not { } s) return;
        // Adds a note when the session already has an adjustment voucher.
        var more = s.AdjVoucherId is not null ? "\nPhiếu điều chỉnh đã tạo vẫn giữ (xoá riêng ở mục Phiếu nếu cần)." : "";
        if (!await Ui.Confirm($"Xoá phiên kiểm kê {s.Code}?{more}", "Xoá", true)) return;
        // On success, clearing Session empties Lines and Footer via OnSessionChanged.
        if (await Ui.Run(() => AppState.Repo.DeleteStocktake(s.Id)))
            Session = null;
    }

    /// <summary>
    /// Opens the session's adjustment voucher when one exists; otherwise does nothing.
    /// </summary>
    [RelayCommand]
    private Task OpenAdj()
        => Session?.AdjVoucherId is { } v ? VoucherEditorViewModel.OpenExisting(v) : Task.CompletedTask;
}
