using CommunityToolkit.Mvvm.ComponentModel;
using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Core.IO;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Mô tả loại chứng từ cho hộp thoại: nhãn, các trường hiện/ẩn, đối tác và giá mặc định.</summary>
public sealed record TypeUi(string Title, string PartnerLabel, string PriceLabel,
    bool Fees, bool Discount, bool Serials, bool Reason, bool StockCheck,
    SerialSource SerialSource, string? PaidLabel)
{
    /// <summary>
    /// Any unknown type code gets the stock adjustment layout.
    /// </summary>
    public static TypeUi For(string t) => t switch
    {
        "IN" => new("Phiếu nhập kho", "Nguồn nhập / nhà cung cấp", "Giá nhập", true, false, true, false, false, SerialSource.None, "Mình đã trả NCC"),
        "OUT" => new("Phiếu bán hàng", "Khách hàng", "Giá bán", true, true, true, false, true, SerialSource.Stock, "Khách đã trả"),
        "QUOTE" => new("Báo giá", "Khách hàng", "Giá báo", false, true, false, false, false, SerialSource.None, null),
        "USE" => new("Xuất nội bộ / test / hỏng", null, "Giá vốn", false, false, true, true, true, SerialSource.Stock, null),
        "RET_IN" => new("Khách trả hàng", "Khách hàng", "Giá hoàn", false, false, true, false, false, SerialSource.Sold, "Mình đã hoàn tiền khách"),
        "RET_OUT" => new("Trả hàng cho NCC", "Nhà cung cấp", "Giá trả", false, false, true, false, true, SerialSource.Stock, "NCC đã hoàn tiền"),
        _ => new("Điều chỉnh kho", null, "Giá vốn", false, false, false, false, false, SerialSource.None, null),
    };

    /// <summary>Giá mặc định: giá nhập → IN; giá bán → OUT/QUOTE; giá hoàn từ lần bán gần nhất → RET_IN; giá nhập gần nhất hoặc giá vốn → RET_OUT; giá vốn → còn lại.</summary>
    public static long DefaultPrice(Repo repo, string type, Product p) => type switch
    {
        "IN" => repo.LastPrice(p.Id, "IN") ?? 0,
        "OUT" or "QUOTE" => p.SalePrice > 0 ? p.SalePrice : (repo.LastPrice(p.Id, "OUT") ?? 0),
        "RET_IN" => repo.LastPrice(p.Id, "OUT") ?? p.SalePrice,
        "RET_OUT" => repo.LastPrice(p.Id, "IN") ?? repo.AvgCost(p.Id),
        _ => repo.AvgCost(p.Id),
    };
}

/// <summary>Một dòng đang soạn. Tính tiền/serial tức thì; vẫn id của Product để đưa xuống core.</summary>
public sealed partial class EditLine : ObservableObject
{
    /// <summary>Tổng = số lượng × đơn giá, tính ngay khi nhập.</summary>
    [ObservableProperty] private string _qtyText;
    [ObservableProperty] private string _priceText;
    [ObservableProperty] private string _serialsText;
    [ObservableProperty] private string _note;

    public Product Product { get; }
    public int Stock { get; }
    public long AvgCost { get; }
    public bool CheckStock { get; }

    public EditLine(Product p, int stock, long avgCost, bool checkStock,
        int qty, long price, IEnumerable<string> serials, string note = "")
    {
        Product = p; Stock = stock; AvgCost = avgCost; CheckStock = checkStock;
        // A zero price shows as an empty box rather than "0".
        _qtyText = qty.ToString(); _priceText = price == 0 ? "" : Core.Util.Fmt.Num(price);
        _serialsText = string.Join(" | ", serials); _note = note;
    }

    // Tính ngay, không debounce.
    partial void OnQtyTextChanged(string value) { OnPropertyChanged(nameof(Total)); OnPropertyChanged(nameof(Short)); }
    /// <summary>
    /// Price affects only the total, not the stock shortfall.
    /// </summary>
    partial void OnPriceTextChanged(string value) => OnPropertyChanged(nameof(Total));
    partial void OnSerialsTextChanged(string value)
    {
        var n = Serials.Count;
        // Serials drive the quantity only when at least one is entered, so clearing them keeps the
        // typed quantity. Setting QtyText also refreshes Total and Short.
        if (n > 0 && n != Qty) QtyText = n.ToString();
    }

    /// <summary>
    /// Text that does not parse counts as 0.
    /// </summary>
    public int Qty => (int)(Csv.ParseLong(QtyText) ?? 0);
    public long Price => Csv.ParseLong(PriceText) ?? 0;
    /// <summary>
    /// Multiplication is done in long, e.g. 3 × 150000 = 450000.
    /// </summary>
    public long Total => Qty * Price;
    public List<string> Serials => Csv.SplitSerials(SerialsText);
    /// <summary>
    /// Falls back to the SKU when the name is empty. Services show no stock figure.
    /// </summary>
    public string Info => (Product.Name.Length > 0 ? Product.Name : Product.Sku) +
        (Product.IsService ? " · dịch vụ" : $" · tồn {Stock}");
    /// <summary>
    /// A line is short only when its voucher type checks stock and the product is not a service. A
    /// quantity equal to stock is not short.
    /// </summary>
    public bool Short => CheckStock && !Product.IsService && Qty > Stock;
    public bool CanSerial => Product.TrackSerial && !Product.IsService;

    public LineInput ToInput() => new(Product.Id, Qty, Price, Serials, Note);
}
