namespace SoRieng.Core.Data;

// Bảng trong DB ↔ lớp: tên cột là tên thuộc tính viết thường chữ đầu (Dapper ánh xạ không phân biệt hoa thường).

public sealed class Category
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class Partner
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Note { get; set; } = "";
    public bool IsSupplier { get; set; }
    public bool IsCustomer { get; set; }
    /// <summary>
    /// Set when the object is built. Rows read by Dapper overwrite it with the stored value.
    /// </summary>
    public long CreatedAt { get; set; } = Clock.Now;

    /// <summary>
    /// A shallow copy is a full copy here, because every member is a value type or an immutable
    /// string.
    /// </summary>
    public Partner Copy() => (Partner)MemberwiseClone();
}

public sealed class Product
{
    public long Id { get; set; }
    public string Sku { get; set; } = "";
    public string Model { get; set; } = "";
    public string Name { get; set; } = "";
    public string Spec { get; set; } = "";
    /// <summary>
    /// Deleting the category sets this to null (ON DELETE SET NULL).
    /// </summary>
    public long? CategoryId { get; set; }
    /// <summary>
    /// New objects start with "cái", although the column default is empty. Rows inserted without a
    /// unit column get ''.
    /// </summary>
    public string Unit { get; set; } = "cái";
    public string ImagePath { get; set; } = "";
    public bool TrackSerial { get; set; }
    public int WarrantyMonths { get; set; }
    public int MinStock { get; set; }
    /// <summary>
    /// Money is a whole number (long ↔ INTEGER) with no fractional part.
    /// </summary>
    public long SalePrice { get; set; }
    public string Note { get; set; } = "";
    public bool Archived { get; set; }
    public long CreatedAt { get; set; } = Clock.Now;
    public long UpdatedAt { get; set; } = Clock.Now;
    /// <summary><see cref="ProductKind"/>: hàng hoá hay dịch vụ.</summary>
    public string Kind { get; set; } = ProductKind.GOODS;

    /// <summary>
    /// Only the exact SERVICE value counts; any other Kind string is treated as goods.
    /// </summary>
    public bool IsService => Kind == ProductKind.SERVICE;

    public Product Copy() => (Product)MemberwiseClone();
}

public sealed class Voucher
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Type { get; set; } = "";
    public long Date { get; set; }
    public long? PartnerId { get; set; }
    public long ShippingFee { get; set; }
    public long OtherFee { get; set; }
    public string Note { get; set; } = "";
    public long CreatedAt { get; set; } = Clock.Now;
    public long UpdatedAt { get; set; } = Clock.Now;
    public long? ProjectId { get; set; }
    public long Discount { get; set; }
    /// <summary>Báo giá: DRAFT / WON…; loại khác để trống.</summary>
    public string Status { get; set; } = "";
    /// <summary>
    /// The column has no foreign key, so deleting the referenced voucher leaves this id in place.
    /// </summary>
    public long? RefVoucherId { get; set; }
    public long? ReasonId { get; set; }
}

public sealed class VoucherLine
{
    public long Id { get; set; }
    public long VoucherId { get; set; }
    public long ProductId { get; set; }
    public int Qty { get; set; }
    public long UnitPrice { get; set; }
    public long CostPrice { get; set; }
    public string Note { get; set; } = "";
}

public sealed class SerialNo
{
    public long Id { get; set; }
    public string Serial { get; set; } = "";
    public long ProductId { get; set; }
    public string Note { get; set; } = "";
}

public sealed class Payment
{
    public long Id { get; set; }
    public long Date { get; set; }
    /// <summary>RECEIVE: mình thu · PAY: mình trả.</summary>
    public string Type { get; set; } = "RECEIVE";
    public long Amount { get; set; }
    public long? PartnerId { get; set; }
    /// <summary>
    /// Deleting the voucher deletes its payments (ON DELETE CASCADE).
    /// </summary>
    public long? VoucherId { get; set; }
    public string Method { get; set; } = "CASH";
    public string Note { get; set; } = "";
    public long CreatedAt { get; set; } = Clock.Now;
}

public sealed class Expense
{
    public long Id { get; set; }
    public long Date { get; set; }
    /// <summary>
    /// There is no ON DELETE rule, so with foreign keys on, deleting a category that expenses still
    /// use fails.
    /// </summary>
    public long? CategoryId { get; set; }
    public long Amount { get; set; }
    public long? PartnerId { get; set; }
    public long? ProjectId { get; set; }
    public string Note { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public long CreatedAt { get; set; } = Clock.Now;

    public Expense Copy() => (Expense)MemberwiseClone();
}

public sealed class ExpenseCategory
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    /// <summary>Loại hệ thống (vd. "Hao hụt kiểm kê"): không đổi tên, không xoá.</summary>
    public bool System { get; set; }

    public ExpenseCategory Copy() => (ExpenseCategory)MemberwiseClone();
}

public sealed class Project
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public long? PartnerId { get; set; }
    public long ContractValue { get; set; }
    /// <summary><see cref="ProjectStatus"/>.</summary>
    public string Status { get; set; } = "ACTIVE";
    public long? StartDate { get; set; }
    public long? EndDate { get; set; }
    public string Note { get; set; } = "";
    public long CreatedAt { get; set; } = Clock.Now;

    public Project Copy() => (Project)MemberwiseClone();
}

public sealed class Repair
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Serial { get; set; } = "";
    public long? ProductId { get; set; }
    public string DeviceName { get; set; } = "";
    public long? PartnerId { get; set; }
    public long ReceivedDate { get; set; }
    public string Issue { get; set; } = "";
    public string Diagnosis { get; set; } = "";
    /// <summary><see cref="RepairStatus"/>.</summary>
    public string Status { get; set; } = "RECEIVED";
    public bool InWarranty { get; set; }
    /// <summary>Chi phí sửa của mình.</summary>
    public long Cost { get; set; }
    /// <summary>Tiền thu của khách.</summary>
    public long Charge { get; set; }
    public long? ReturnedDate { get; set; }
    public string Note { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public long CreatedAt { get; set; } = Clock.Now;
    public long UpdatedAt { get; set; } = Clock.Now;

    public Repair Copy() => (Repair)MemberwiseClone();
}

public sealed class Stocktake
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public long Date { get; set; }
    /// <summary><see cref="StocktakeStatus"/>.</summary>
    public string Status { get; set; } = StocktakeStatus.Open;
    public string Note { get; set; } = "";
    /// <summary>
    /// The column has no foreign key, so this id is not cleared when that voucher is deleted.
    /// </summary>
    public long? AdjVoucherId { get; set; }
    /// <summary>
    /// Unlike the other entities it has no Clock.Now default, so it stays 0 unless the caller sets
    /// it.
    /// </summary>
    public long CreatedAt { get; set; }
}

public sealed class StocktakeLine
{
    public long Id { get; set; }
    public long StocktakeId { get; set; }
    /// <summary>
    /// Deleting the product deletes its count lines (ON DELETE CASCADE).
    /// </summary>
    public long ProductId { get; set; }
    public int SystemQty { get; set; }
    public int CountedQty { get; set; }
}
