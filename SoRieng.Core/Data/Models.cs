namespace SoRieng.Core.Data;

/// <summary>
/// Record equality compares Serials by list reference, not by content, so two lines with equal
/// serials in separate lists are not equal.
/// </summary>
public sealed record LineInput(long ProductId, int Qty, long UnitPrice,
    IReadOnlyList<string>? Serials = null, string Note = "")
{
    /// <summary>
    /// Never null: an omitted Serials list reads as an empty array, so callers can enumerate
    /// without a null check.
    /// </summary>
    public IReadOnlyList<string> SerialList => Serials ?? Array.Empty<string>();
}

/// <summary>Yêu cầu tạo chứng từ.</summary>
public sealed record VoucherInput
{
    /// <summary>Id = 0 ⇒ PHIẾU MỚI. Id &gt; 0 ⇒ SỬA phiếu nháp.</summary>
    public long Id { get; init; }
    /// <summary>Số hiển thị. Rỗng ⇒ tự sinh theo tiền tố.</summary>
    public string Code { get; init; } = "";
    /// <summary>Loại chứng từ.</summary>
    public required string Type { get; init; }
    public long Date { get; init; }
    public string PartnerName { get; init; } = "";
    /// <summary>Không bắt buộc: nhiều nơi (bán lẻ) không hỏi số.</summary>
    public string PartnerPhone { get; init; } = "";
    /// <summary>Phí ship / vận chuyển.</summary>
    public long ShippingFee { get; init; }
    public long OtherFee { get; init; }
    public string Note { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list, so a voucher created without lines enumerates as zero lines
    /// instead of throwing.
    /// </summary>
    public IReadOnlyList<LineInput> Lines { get; init; } = Array.Empty<LineInput>();
    /// <summary>Không bắt buộc: gắn phiếu vào một công trình.</summary>
    public long? ProjectId { get; init; }
    public long Discount { get; init; }
    public string Status { get; init; } = "";
    /// <summary>Liên kết về phiếu gốc.</summary>
    public long? RefVoucherId { get; init; }
    /// <summary>Lý do trong bảng mã lý do.</summary>
    public long? ReasonId { get; init; }
    public long? PaidNow { get; init; }
    /// <summary>Mã phương thức thanh toán. Mặc định CASH.</summary>
    public string PayMethod { get; init; } = "CASH";
}

/// <summary>Thông tin cửa hàng in ra phiếu.</summary>
public sealed record ShopInfo
{
    public string Name { get; init; } = "Cửa hàng của tôi";
    public string Phone { get; init; } = "";
    public string Address { get; init; } = "";
    /// <summary>Không bắt buộc: có mới hiện QR chuyển khoản trên phiếu in.</summary>
    public string BankBin { get; init; } = "970436";
    public string BankAccount { get; init; } = "";
    public string BankHolder { get; init; } = "";
    /// <summary>Ghi chú cuối phiếu: "Cảm ơn quý khách".</summary>
    public string InvoiceNote { get; init; } = "Cảm ơn quý khách!";
    /// <summary>Logo in trên phiếu. Đường dẫn tệp, rỗng = không in.</summary>
    public string Logo { get; init; } = "";

    /// <summary>Số TK + ngân hàng mới được in QR. Không điền thì phiếu in không có chuyển khoản.</summary>
    public bool HasBank =>
        !string.IsNullOrWhiteSpace(BankBin) && !string.IsNullOrWhiteSpace(BankAccount);
}
