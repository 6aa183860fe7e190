/*
 * Holds the form state for adding or editing a project. InitAsync must run first: it loads the
 * partner list and, for an existing row, copies that row's values into the bound properties.
 * SaveAsync raises CloseRequested(true) only when Name has text, and the field dictionary is built
 * separately by ToPayload. Dates go out as yyyy-MM-dd text, and the contract box text goes out
 * either as a numeric id or as a raw key.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Core.Notifications;
using SoRieng.Core.Repositories;

namespace SoRieng.Desktop.ViewModels.OtherDesign;

/// <summary>
/// Dialog thêm/sửa Dự án + nhắc liên kết tới Hợp đồng (soft FK qua raw_id).
/// </summary>
public partial class ProjectEditorViewModel : ObservableObject
{
    private readonly Func<Post, CancellationToken, Task<bool>> _post;
    private readonly IPartnerRepository _partners;
    private readonly IContractRepository _contracts;

    /// <summary>Yêu cầu đóng dialog; true khi người dùng bấm Lưu.</summary>
    public event EventHandler<bool>? CloseRequested;

    [ObservableProperty] public partial string Name { get; set; } = "";
    [ObservableProperty] public partial NamedId? Partner { get; set; }
    [ObservableProperty] public partial string ContractText { get; set; } = "";
    [ObservableProperty] public partial string Status { get; set; } = "ACTIVE";
    [ObservableProperty] public partial DateTime? StartDate { get; set; }
    [ObservableProperty] public partial DateTime? EndDate { get; set; }
    [ObservableProperty] public partial string Note { get; set; } = "";

    /// <summary>
    /// Empty until InitAsync fills it; Partner is always set to one of its entries or to null.
    /// </summary>
    public IReadOnlyList<NamedId> Partners { get; private set; } = Array.Empty<NamedId>();
    public IReadOnlyList<string> StatusLabels { get; } = new[] { "Đang chạy", "Hoàn thành", "Tạm dừng" };

    public ProjectEditorViewModel(
        Func<Post, CancellationToken, Task<bool>> post,
        IPartnerRepository partners,
        IContractRepository contracts)
    {
        _post = post;
        _partners = partners;
        _contracts = contracts;
    }

    /// <summary>Tải Đối tác; chỉnh sửa nạp sẵn dòng <paramref name="row"/>.</summary>
    public async Task InitAsync(ProjectRow? row, CancellationToken ct = default)
    {
        Partners = await _partners.ListNamesAsync(ct);
        if (row is null) return;
        Name = row.Name;
        // Takes the matching entry from Partners rather than building a new one, so the selection
        // is an item of the bound list; an id with no match leaves Partner null.
        Partner = row.PartnerId is { } pid ? Partners.FirstOrDefault(p => p.Id == pid) : null;
        // Shows the contract's No for the stored id; no id, or an id the repository does not find,
        // leaves the box empty.
        ContractText = row.ContractId is { } cid
            ? ((await _contracts.GetAsync(cid, ct))?.No ?? "")
            : "";
        // Raw text that fails to parse under the current culture leaves the date unset instead of
        // throwing.
        StartDate = DateTime.TryParse(row.StartDateRaw, out var d1) ? d1 : null;
        EndDate = DateTime.TryParse(row.EndDateRaw, out var d2) ? d2 : null;
        // An empty stored status keeps the current value, which is "ACTIVE" by default.
        Status = string.IsNullOrEmpty(row.Status) ? Status : row.Status;
        Note = row.Note ?? "";
    }

    /// <summary>Payload lưu + gắn liên kết soft FK: ghi raw_id (không hàng số) cho khoá.</summary>
    public Dictionary<string, object?> ToPayload()
    {
        var p = new Dictionary<string, object?>
        {
            ["name"] = Name.Trim(),
            ["status"] = Status,
            ["note"] = Note,
        };
        // Optional keys are added only when set, so a cleared partner or date is absent from the
        // dictionary rather than present as null.
        if (Partner is not null) p["partnerRaw"] = Partner.Id;
        if (StartDate is { } sd) p["startRaw"] = sd.ToString("yyyy-MM-dd");
        if (EndDate is { } ed) p["endRaw"] = ed.ToString("yyyy-MM-dd");

        // When the trimmed text is not blank, contractKey always carries it. Digits-only text such
        // as "42" also goes out as contractId 42, while text such as "HD-01" goes out as
        // contractRaw. Blank text adds none of the three keys.
        var key = (ContractText ?? "").Trim();
        if (!string.IsNullOrEmpty(key))
        {
            p["contractKey"] = key;
            if (long.TryParse(key, out var rid)) p["contractId"] = rid;
            else p["contractRaw"] = key;
        }
        return p;
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    [RelayCommand]
    private Task SaveAsync(CancellationToken ct)
    {
        // Nút Lưu khóa khi thiếu Tên.
        if (string.IsNullOrWhiteSpace(Name)) return Task.CompletedTask;
        CloseRequested?.Invoke(this, true);
        return Task.CompletedTask;
    }
}
