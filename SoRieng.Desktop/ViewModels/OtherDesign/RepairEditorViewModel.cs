/*
 * Holds the form for one repair ticket: code, serial check, device and customer text, status,
 * dates, warranty flag, and cost and charge kept as text. CheckSerial asks the host-supplied
 * SerialLookup for device information and shows the answer in SerialInfo. SaveAsync only validates
 * the dates and amounts before raising CloseRequested(true). ToPayload builds the JSON object
 * separately: dates become yyyy-MM-dd or null, the product id becomes a string, and amounts become
 * whole numbers.
 */
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core;
using SoRieng.Core.Notifications;

namespace SoRieng.Desktop.ViewModels.OtherDesign;

/// <summary>Editor "Phiếu sửa chữa" — Mã, Serial (CheckSerial), Chi phí/Thu.</summary>
public partial class RepairEditorViewModel : ObservableObject
{
    private readonly Func<Post, CancellationToken, Task<bool>> _post;

    /// <summary>Yêu cầu đóng editor; true khi người dùng bấm Lưu.</summary>
    public event EventHandler<bool>? CloseRequested;

    [ObservableProperty] public partial string Code { get; set; } = "";
    [ObservableProperty] public partial DateTime? ReceivedDate { get; set; }
    [ObservableProperty] public partial string Serial { get; set; } = "";
    [ObservableProperty] public partial string SerialInfo { get; set; } = "";
    [ObservableProperty] public partial NamedId? Product { get; set; }
    [ObservableProperty] public partial string DeviceName { get; set; } = "";
    [ObservableProperty] public partial string PartnerName { get; set; } = "";
    [ObservableProperty] public partial string PartnerPhone { get; set; } = "";
    [ObservableProperty] public partial string Issue { get; set; } = "";
    [ObservableProperty] public partial string Diagnosis { get; set; } = "";
    [ObservableProperty] public partial string Status { get; set; } = "Tiếp nhận";
    [ObservableProperty] public partial DateTime? ReturnedDate { get; set; }
    [ObservableProperty] public partial bool InWarranty { get; set; }
    /// <summary>
    /// Amounts stay as text so the box can hold any input; SaveAsync and ToPayload both parse them
    /// with long.TryParse, and ToPayload falls back to 0.
    /// </summary>
    [ObservableProperty] public partial string CostText { get; set; } = "0";
    [ObservableProperty] public partial string ChargeText { get; set; } = "0";
    [ObservableProperty] public partial string Note { get; set; } = "";

    /// <summary>Dropdown Sản phẩm — tải sẵn theo ID+tên.</summary>
    public IReadOnlyList<NamedId> Products { get; }
    public IReadOnlyList<string> Statuses { get; } = new[] { "Tiếp nhận", "Đang sửa", "Hoàn thành", "Không sửa được", "Hoàn trả" };

    /// <summary>Tra cứu thông tin thiết bị theo serial.</summary>
    public Func<string, string?>? SerialLookup { get; set; }

    public RepairEditorViewModel(
        Func<Post, CancellationToken, Task<bool>> post,
        IReadOnlyList<NamedId>? products = null)
    {
        _post = post;
        // A null list becomes an empty one, so the dropdown binding always has a list.
        Products = products ?? Array.Empty<NamedId>();
    }

    /// <summary>Dòng ghi cho phiếu sửa chữa.</summary>
    public JsonObject ToPayload() => new()
    {
        ["code"] = Code.Trim(),
        ["receivedDate"] = ReceivedDate?.ToString("yyyy-MM-dd"),
        ["serial"] = Serial.Trim(),
        ["productId"] = Product is null ? null : $"{Product.Id}",
        ["deviceName"] = DeviceName,
        ["partnerName"] = PartnerName,
        ["partnerPhone"] = PartnerPhone,
        ["issue"] = Issue,
        ["diagnosis"] = Diagnosis,
        ["status"] = Status,
        ["returnedDate"] = ReturnedDate?.ToString("yyyy-MM-dd"),
        ["inWarranty"] = InWarranty,
        ["cost"] = long.TryParse(CostText, out var cost) ? cost : 0,
        ["charge"] = long.TryParse(ChargeText, out var charge) ? charge : 0,
        ["note"] = Note,
    };

    [RelayCommand]
    private void CheckSerial()
    {
        // Trimming means a serial made only of spaces counts as empty and clears the info line.
        var serial = (Serial ?? "").Trim();
        if (serial.Length == 0)
        {
            SerialInfo = "";
            return;
        }
        // The not-found message appears both when no lookup is set and when the lookup returns
        // null.
        SerialInfo = SerialLookup?.Invoke(serial) ?? "Không tìm thấy thiết bị theo serial";
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    [RelayCommand]
    private Task SaveAsync(CancellationToken ct)
    {
        // A return earlier than the receipt keeps the editor open. Equal values pass. The
        // comparison includes any time part. A cost or charge that is not a whole number keeps it
        // open too, rather than saving 0.
        if (ReceivedDate.HasValue && ReturnedDate.HasValue && ReturnedDate.Value < ReceivedDate.Value)
            return Task.CompletedTask;
        // Both texts must parse as whole numbers: "250000" passes, while empty text or "1.5" keeps
        // the editor open.
        if (!long.TryParse(CostText, out _) || !long.TryParse(ChargeText, out _))
            return Task.CompletedTask;
        CloseRequested?.Invoke(this, true);
        return Task.CompletedTask;
    }
}
