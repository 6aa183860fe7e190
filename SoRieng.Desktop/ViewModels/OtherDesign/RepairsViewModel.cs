/*
 * Shows the repair list and an optional editor for adding a repair. LoadAsync fetches rows through
 * the proxy's "read-rows" call and stores them newest-last-returned first. Add opens an editor
 * whose close event either saves through DoSaveAsync or discards it. DoSaveAsync checks the dates
 * and numeric fields, then sends the editor's payload as a one-item "changes" array to
 * "write-rows", clears the editor and reloads. With no proxy, loading and saving return without
 * doing anything.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Core.Messages;
using SoRieng.Core.Notifications;
using SoRieng.Core.Repositories;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels.OtherDesign;

/// <summary>Màn Sửa chữa & bảo hành (raw <c>sc</c>). REST: <c>read-rows/write-rows</c>.</summary>
public partial class RepairsViewModel : ObservableObject
{
    /// <summary>
    /// May be null; LoadAsync, DoSaveAsync and Post each test it before any call, so a view model
    /// built without a proxy stays inert.
    /// </summary>
    private readonly Proxy? _proxy;

    [ObservableProperty] private IReadOnlyList<RepairEntity> rows = Array.Empty<RepairEntity>();
    [ObservableProperty] private RepairEntity? selected;
    [ObservableProperty] private RepairEditorViewModel? editor;

    public RepairsViewModel(Proxy? proxy) => _proxy = proxy;

    [RelayCommand]
    private async Task LoadAsync(CancellationToken ct)
    {
        if (_proxy is null) return;
        // The call yields a three-part tuple; only the middle element, the repair rows, is kept.
        var (_, scRows, _) = await _proxy.InvokeAsync<(string[], RepairEntity[], JsonElement)>("read-rows", new JsonObject());
        // A null array is treated as empty; the order is reversed, so rows returned as A, B, C are
        // shown as C, B, A.
        Rows = (scRows ?? Array.Empty<RepairEntity>()).Reverse().ToArray();
    }

    [RelayCommand]
    private void Add()
    {
        // The editor gets Post as its write callback, separate from the save path below.
        var created = new RepairEditorViewModel(Post);
        created.CloseRequested += async (_, saved) =>
        {
            // Save goes through DoSaveAsync, which repeats the date and number checks. If one
            // fails, the editor stays open.
            if (saved) await DoSaveAsync(CancellationToken.None);
            else Editor = null;
        };
        Editor = created;
    }

    [RelayCommand] private void Cancel() => Editor = null;
    [RelayCommand]
    private async Task DoSaveAsync(CancellationToken ct)
    {
        if (Editor is null || _proxy is null) return;
        // A return date before the received date blocks the save; if either date is unset, the
        // check is skipped.
        if (Editor.ReceivedDate.HasValue && Editor.ReturnedDate.HasValue && Editor.ReturnedDate.Value < Editor.ReceivedDate.Value)
            return;
        // Both cost and charge text must parse as whole long values, so "1.5" or empty text blocks
        // the save.
        if (!long.TryParse(Editor.CostText, out _) || !long.TryParse(Editor.ChargeText, out _))
            return;
        var payload = Editor.ToPayload();
        await _proxy.InvokeAsync<JsonElement>("write-rows", new JsonObject { ["changes"] = new JsonArray { payload } });
        // The editor is cleared before the reload, so the list refreshes with the form already
        // closed.
        Editor = null;
        await LoadAsync(ct);
    }

    /// <summary>
    /// Reports false only when there is no proxy; otherwise returns true once WriteRow has
    /// finished.
    /// </summary>
    private async Task<bool> Post(Post op, CancellationToken ct)
    {
        if (_proxy is null) return false;
        await ApiRowsHelper.WriteRow(_proxy, op);
        return true;
    }
}
