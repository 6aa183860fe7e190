namespace SoRieng.Core.Data;

/// <summary>Lỗi nghiệp vụ: thông điệp hiện thẳng cho người dùng.</summary>
public sealed class AppException(string message) : Exception(message);

/// <summary>Giờ lưu trong DB là epoch-ms UTC; hiển thị và nhập theo giờ máy.</summary>
public static class Clock
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static DateTime ToLocal(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;

    public static long FromLocal(DateTime local) =>
        new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeMilliseconds();
}

/// <summary>Loại chứng từ: mã lưu trong voucher.type.</summary>
public static class VoucherType
{
    /// <summary>Các loại người dùng tự lập (ADJ do kiểm kê sinh ra).</summary>
    public static IReadOnlyList<string> Creatable { get; } = ["IN", "OUT", "QUOTE", "USE", "RET_IN", "RET_OUT"];

    /// <summary>Loại làm hàng vào kho: SN có lần cuối là một trong các loại này thì đang ở trong kho.</summary>
    public static IReadOnlyList<string> StockIn { get; } = ["IN", "RET_IN", "ADJ"];

    public static string Prefix(string type) => type switch
    {
        "IN" => "N", "OUT" => "X", "QUOTE" => "BG", "USE" => "XNB", "RET_IN" => "KT", "RET_OUT" => "TN", "ADJ" => "DC",
        _ => type,
    };

    public static string Label(string type) => type switch
    {
        "IN" => "Nhập kho", "OUT" => "Bán hàng", "QUOTE" => "Báo giá", "USE" => "Xuất nội bộ",
        "RET_IN" => "Khách trả hàng", "RET_OUT" => "Trả hàng cho NCC", "ADJ" => "Điều chỉnh kho",
        _ => type,
    };

    /// <summary>+1 làm tăng tồn, −1 làm giảm, 0 không đụng kho (báo giá).</summary>
    public static int StockSign(string type) => type switch
    {
        "IN" or "RET_IN" or "ADJ" => 1,
        "OUT" or "USE" or "RET_OUT" => -1,
        _ => 0,
    };

    /// <summary>+1 đối tác nợ mình thêm (bán, trả NCC), −1 mình nợ đối tác thêm (nhập, khách trả), 0 không công nợ.</summary>
    public static int DebtSign(string type) => type switch
    {
        "OUT" or "RET_OUT" => 1,
        "IN" or "RET_IN" => -1,
        _ => 0,
    };

    /// <summary>Loại có công nợ thì ghi được thanh toán.</summary>
    public static bool HasPayment(string type) => DebtSign(type) != 0;

    /// <summary>true: đối tác là NCC · false: là khách · null: phiếu không gắn vai trò.</summary>
    public static bool? PartnerIsSupplier(string type) => type switch
    {
        "IN" or "RET_OUT" => true,
        "OUT" or "QUOTE" or "RET_IN" => false,
        _ => null,
    };
}

public static class ProductKind
{
    public const string GOODS = "GOODS";
    public const string SERVICE = "SERVICE";
}

public static class ProjectStatus
{
    public static IReadOnlyList<string> All { get; } = ["ACTIVE", "DONE", "CANCELLED"];

    public static string Label(string status) => status switch
    {
        "ACTIVE" => "Đang làm", "DONE" => "Hoàn thành", "CANCELLED" => "Huỷ", _ => status,
    };
}

public static class RepairStatus
{
    public static IReadOnlyList<string> All { get; } = ["RECEIVED", "REPAIRING", "DONE", "RETURNED"];

    public static string Label(string status) => status switch
    {
        "RECEIVED" => "Đã nhận", "REPAIRING" => "Đang sửa", "DONE" => "Sửa xong", "RETURNED" => "Đã trả khách", _ => status,
    };

    /// <summary>Chưa trả máy cho khách thì còn đang xử lý.</summary>
    public static bool IsOpen(string status) => status != "RETURNED";
}

/// <summary>Nguồn SN khi chọn cho một dòng phiếu.</summary>
public enum SerialSource { None, Stock, Sold }

public static class Warranty
{
    /// <summary>Hạn bảo hành: từ lần bán gần nhất (moves mới trước) cộng số tháng; null khi chưa bán hoặc không bảo hành.</summary>
    public static long? End(IReadOnlyList<SerialMove> moves, int months)
    {
        var sold = moves.FirstOrDefault(m => m.Type == "OUT");
        if (sold == null || months <= 0) { return null; }
        return Clock.FromLocal(Clock.ToLocal(sold.Date).AddMonths(months));
    }
}
