/*
 * Lists projects that match the filter label and the search text, and shows detail panels for the
 * selected row. Changing Selected starts a detail load, and RefreshAsync reloads the list and then
 * restores the selection by Id. Add and Edit build a ProjectEditorViewModel, show it through the
 * ShowEditor delegate the view supplies, save its payload through the project repository, and
 * refresh. The out and expense dialogs are also delegates, and after either one saves, only the
 * detail panels reload. A delegate left null makes its command do nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Core.Messages;
using SoRieng.Core.Notifications;
using SoRieng.Core.Repositories;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels.OtherDesign;

/// <summary>Dự án + chi tiết theo dự án.</summary>
public partial class ProjectsViewModel : ObservableObject
{
    /// <summary>
    /// The first label means no status filter; whichever label is selected is passed unchanged to
    /// the repository as the filter.
    /// </summary>
    private static readonly string[] FilterLabels = { "Tất cả", "Đang chạy", "Hoàn thành", "Tạm dừng" };

    private readonly IProjectRepository _repo;
    private readonly IProjectDetailRepository _details;
    private readonly IPartnerRepository _partners;
    private readonly IContractRepository _contracts;
    private readonly IOutProjectRepository _outs;
    private readonly INavigationService? _nav;
    /// <summary>
    /// Without a proxy, the editor's post callback returns false and writes nothing.
    /// </summary>
    private readonly Proxy? _proxy;
    private readonly Func<string, Task<Post?>>? _fetchGet;

    [ObservableProperty] public partial string Query { get; set; } = "";
    public IReadOnlyList<string> Filters => FilterLabels;
    [ObservableProperty] public partial string Filter { get; set; } = "Tất cả";
    [ObservableProperty] public partial string Footer { get; set; } = "";
    [ObservableProperty] public partial IReadOnlyList<ProjectItem> Rows { get; set; } = Array.Empty<ProjectItem>();
    [ObservableProperty] public partial ProjectItem? Selected { get; set; }
    [ObservableProperty] public partial string DetailTitle { get; private set; } = "Chọn dự án để xem chi tiết";
    [ObservableProperty] public partial IReadOnlyList<Kpi> Kpis { get; set; } = Array.Empty<Kpi>();
    [ObservableProperty] public partial IReadOnlyList<RepairRow> Repairs { get; set; } = Array.Empty<RepairRow>();
    [ObservableProperty] public partial IReadOnlyList<OutRow> Outs { get; set; } = Array.Empty<OutRow>();
    [ObservableProperty] public partial IReadOnlyList<VoucherRow> Vouchers { get; set; } = Array.Empty<VoucherRow>();
    [ObservableProperty] public partial IReadOnlyList<ExpenseRow> Expenses { get; set; } = Array.Empty<ExpenseRow>();
    [ObservableProperty] public partial IReadOnlyList<StockRow> Stocks { get; set; } = Array.Empty<StockRow>();

    /// <summary>Hiển thị dialog Dự án; trả về true khi đã bấm Lưu.</summary>
    public Func<ProjectEditorViewModel, Task<bool>>? ShowEditor { get; set; }
    /// <summary>Hiển thị dialog xuất kho cho dự án; trả về true khi đã lưu.</summary>
    public Func<ProjectItem, Task<bool>>? ShowOut { get; set; }
    /// <summary>Hiển thị dialog chi phí cho dự án; trả về true khi đã lưu.</summary>
    public Func<ProjectItem, Task<bool>>? ShowExpense { get; set; }

    public ProjectsViewModel(
        IProjectRepository repo,
        IProjectDetailRepository details,
        IPartnerRepository partners,
        IContractRepository contracts,
        IOutProjectRepository outs,
        INavigationService? nav = null,
        Proxy? proxy = null,
        Func<string, Task<Post?>>? fetchGet = null)
    {
        _repo = repo; _details = details; _partners = partners; _contracts = contracts; _outs = outs;
        _nav = nav; _proxy = proxy; _fetchGet = fetchGet;
    }

    /// <summary>
    /// The toolkit calls this only when Selected takes a different value, including the change to
    /// null.
    /// </summary>
    partial void OnSelectedChanged(ProjectItem? value)
    {
        // The load task is discarded. Quick selection changes can start overlapping loads; only
        // the one for the row still selected fills the detail lists.
        _ = LoadDetailAsync(value);
    }

    /// <summary>Tải chi tiết cho dự án đang chọn (sửa/hoàn/xoá).</summary>
    public Task ReloadDetailAsync(CancellationToken ct = default) => LoadDetailAsync(Selected, ct);

    [RelayCommand]
    private async Task RefreshAsync(CancellationToken ct = default)
    {
        var summaries = await _repo.ListAsync(Filter, Query, ct);
        var rows = summaries
            .Select(s => new ProjectItem(s.Project, s.Row, s.Summary))
            .ToArray();

        Rows = rows;
        Footer = $"{rows.Length} dự án";

        // Giữ chọn khi còn tồn tại (theo Id), nếu không thì chọn dòng đầu.
        var keep = Selected is null ? null : rows.FirstOrDefault(r => r.P.Id == Selected.P.Id);
        Selected = keep ?? rows.FirstOrDefault();

        // A change from null to null does not fire OnSelectedChanged, so the detail panels are
        // cleared here explicitly.
        if (Selected is null)
            await LoadDetailAsync(null, ct);
    }

    private async Task LoadDetailAsync(ProjectItem? item, CancellationToken ct = default)
    {
        // A null item sends a null id, and the returned context still replaces every panel.
        var ctx = await _details.LoadAsync(item?.P.Id, ct);
        if (item != Selected) return;

        DetailTitle = ctx.DetailTitle;
        Kpis = ctx.Kpis;
        Repairs = ctx.Repairs;
        Outs = ctx.Outs;
        Vouchers = ctx.Vouchers;
        Expenses = ctx.Expenses;
        Stocks = ctx.Stocks;
    }

    [RelayCommand]
    private Task AddAsync(CancellationToken ct) => OpenEditorAsync(null, ct);

    [RelayCommand]
    private Task EditAsync(CancellationToken ct)
        => Selected is null ? Task.CompletedTask : OpenEditorAsync(Selected, ct);

    [RelayCommand]
    private async Task DeleteAsync(CancellationToken ct)
    {
        if (Selected is null) return;
        // The refresh that follows no longer finds the deleted Id, so the selection moves to the
        // first remaining row.
        await _repo.DeleteAsync(Selected.P.Id, ct);
        await RefreshAsync(ct);
    }

    /// <summary>
    /// A null item opens the editor for a new project, and the null id later passed to SaveAsync
    /// marks an insert. Nothing is saved when the dialog returns false.
    /// </summary>
    private async Task OpenEditorAsync(ProjectItem? item, CancellationToken ct)
    {
        if (ShowEditor is null) return;
        var editor = new ProjectEditorViewModel(PostAsync, _partners, _contracts);
        // Initialising before the dialog opens puts the partner list and the existing values in
        // place before the user sees the form.
        await editor.InitAsync(item?.Row, ct);
        if (!await ShowEditor(editor)) return;
        await _repo.SaveAsync(item?.P.Id, editor.ToPayload(), ct);
        await RefreshAsync(ct);
    }

    /// <summary>
    /// Returns true once WriteRow has finished. Its result is not inspected, and any exception it
    /// throws propagates to the caller.
    /// </summary>
    private async Task<bool> PostAsync(Post op, CancellationToken ct)
    {
        if (_proxy is null) return false;
        await ApiRowsHelper.WriteRow(_proxy, op);
        return true;
    }

    [RelayCommand]
    private async Task NewOutAsync(CancellationToken ct)
    {
        if (Selected is null || ShowOut is null) return;
        // The selected project is handed to the dialog; after a save, only its detail panels
        // reload and the project list is left as it is.
        if (await ShowOut(Selected))
            await LoadDetailAsync(Selected, ct);
    }

    [RelayCommand]
    private async Task AddExpenseAsync(CancellationToken ct)
    {
        if (Selected is null || ShowExpense is null) return;
        if (await ShowExpense(Selected))
            await LoadDetailAsync(Selected, ct);
    }
}
