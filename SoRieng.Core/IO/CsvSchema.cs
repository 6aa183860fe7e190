/*
 * Holds the column names for product, voucher and expense CSV files and classifies a header set by
 * the key columns it contains.
 */
namespace SoRieng.Core.IO;

/// <summary>
/// Lược đồ cột CSV dùng chung cho các lệnh đọc/ghi.
/// </summary>
public static class CsvSchema
{
    public static readonly string[] ProductColumns =
    [
        "sku", "model", "name", "category", "spec", "unit", "track_serial",
        "warranty_months", "min_stock", "sale_price", "note", "kind",
        "stock", "avg_cost"
    ];

    public static readonly string[] VoucherColumns =
    [
        "voucher_code", "type", "date", "partner", "partner_phone",
        "sku", "model", "name", "category", "spec", "qty", "unit_price",
        "serials", "shipping_fee", "other_fee", "note", "discount", "paid", "project"
    ];

    public static readonly string[] ExpenseColumns =
        ["date", "category", "amount", "partner", "project", "note"];

    public static bool IsVoucherHeader(ICollection<string> h) =>
        h.Contains("type") && h.Contains("qty");

    /// <summary>
    /// A header containing both type and qty is a voucher even if it has model, so a header never
    /// counts as both product and voucher.
    /// </summary>
    public static bool IsProductHeader(ICollection<string> h) =>
        h.Contains("model") && !IsVoucherHeader(h);

    /// <summary>
    /// Excluding qty keeps expense and voucher headers apart, but a header that also has model
    /// matches product too.
    /// </summary>
    public static bool IsExpenseHeader(ICollection<string> h) =>
        h.Contains("amount") && h.Contains("category") && !h.Contains("qty");
}
