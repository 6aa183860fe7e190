namespace SoRieng.Core.Data;

// Dòng hiển thị: thực thể (cột trước "1 AS rowMark") + các cột tính thêm (sau rowMark).

public sealed class PartnerRow
{
    public Partner Partner { get; set; } = new();
    public long BuyAmount { get; set; }
    public long SellAmount { get; set; }
    public int VoucherCount { get; set; }
    /// <summary>Dương: đối tác nợ mình · âm: mình nợ đối tác.</summary>
    public long Balance { get; set; }
}

public sealed class ProductRow
{
    public Product P { get; set; } = new();
    public string? CategoryName { get; set; }
    public int Stock { get; set; }
    public int InQty { get; set; }
    public long InValue { get; set; }
    public int OutQty { get; set; }

    /// <summary>Giá vốn bình quân nhập (như <see cref="Repo.AvgCost"/>).</summary>
    public long AvgCost => InQty > 0 ? InValue / InQty : 0;
    public long StockValue => P.IsService ? 0 : Stock * AvgCost;
    /// <summary>Còn hàng nhưng chạm mức cảnh báo.</summary>
    public bool IsLow => !P.IsService && Stock > 0 && Stock <= P.MinStock;
    public bool IsOut => !P.IsService && Stock <= 0;
}

public sealed class ProductHistoryRow
{
    public long VoucherId { get; set; }
    public string Code { get; set; } = "";
    public string Type { get; set; } = "";
    public long Date { get; set; }
    public string? PartnerName { get; set; }
    public int Qty { get; set; }
    public long UnitPrice { get; set; }
}

public sealed class VoucherRow
{
    public Voucher V { get; set; } = new();
    public string? PartnerName { get; set; }
    public string? PartnerPhone { get; set; }
    public string? ProjectName { get; set; }
    /// <summary>Σ số lượng × đơn giá.</summary>
    public long Amount { get; set; }
    /// <summary>Σ số lượng × giá vốn.</summary>
    public long Cost { get; set; }
    public int TotalQty { get; set; }
    public long Paid { get; set; }
    public string? Models { get; set; }
    public string? Serials { get; set; }

    /// <summary>Phải thanh toán: tiền hàng trừ giảm giá (phí ship/khác không cộng vào).</summary>
    public long Net => Amount - V.Discount;
    /// <summary>Còn nợ; loại phiếu không có công nợ thì 0.</summary>
    public long Remaining => VoucherType.HasPayment(V.Type) ? Net - Paid : 0;
    /// <summary>Lãi gộp của phiếu.</summary>
    public long Profit => Net - Cost;
}

public sealed class LineDetail
{
    public long LineId { get; set; }
    public long VoucherId { get; set; }
    public long ProductId { get; set; }
    public string Sku { get; set; } = "";
    public string Model { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public bool TrackSerial { get; set; }
    public string ImagePath { get; set; } = "";
    public int WarrantyMonths { get; set; }
    public string Kind { get; set; } = "";
    public int Qty { get; set; }
    public long UnitPrice { get; set; }
    public long CostPrice { get; set; }
    public string Note { get; set; } = "";

    public long Total => Qty * UnitPrice;
}

/// <summary>Một dòng phiếu kèm loại/ngày/đối tác/công trình/loại hàng — nguồn cho thống kê.</summary>
public sealed class LineFact
{
    public long LineId { get; set; }
    public long VoucherId { get; set; }
    public string Type { get; set; } = "";
    public long Date { get; set; }
    public long? PartnerId { get; set; }
    public long? ProjectId { get; set; }
    public long ProductId { get; set; }
    public long? CategoryId { get; set; }
    public string Model { get; set; } = "";
    public string Name { get; set; } = "";
    public int Qty { get; set; }
    public long UnitPrice { get; set; }
    public long CostPrice { get; set; }
}

public sealed class SerialStatus
{
    public long Id { get; set; }
    public string Serial { get; set; } = "";
    public long ProductId { get; set; }
    public string Model { get; set; } = "";
    public string Name { get; set; } = "";
    public int WarrantyMonths { get; set; }
    public string? LastType { get; set; }
    public long? LastDate { get; set; }
    public string? LastPartner { get; set; }

    public bool InStock => LastType != null && VoucherType.StockIn.Contains(LastType);
    public bool Sold => LastType == "OUT";
}

public sealed class SerialMove
{
    public long VoucherId { get; set; }
    public string Code { get; set; } = "";
    public string Type { get; set; } = "";
    public long Date { get; set; }
    public string? PartnerName { get; set; }
    public string? PartnerPhone { get; set; }
    public long UnitPrice { get; set; }
}

public sealed class ExpenseRow
{
    public Expense E { get; set; } = new();
    public string? CategoryName { get; set; }
    public string? PartnerName { get; set; }
    public string? ProjectName { get; set; }
}

public sealed class ProjectRow
{
    public Project P { get; set; } = new();
    public string? PartnerName { get; set; }
}

public sealed class RepairRow
{
    public Repair R { get; set; } = new();
    public string? ProductModel { get; set; }
    public string? PartnerName { get; set; }
    public string? PartnerPhone { get; set; }

    /// <summary>Tên máy: model của mã hàng, không có thì tên thiết bị ghi tay.</summary>
    public string Title => ProductModel ?? R.DeviceName;
}

public sealed class StocktakeLineRow
{
    public StocktakeLine L { get; set; } = new();
    public string Model { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public string ImagePath { get; set; } = "";

    /// <summary>Lệch = đếm − tồn hệ thống lúc quét đầu.</summary>
    public int Diff => L.CountedQty - L.SystemQty;
}
