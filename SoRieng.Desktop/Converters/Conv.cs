using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using SoRieng.Core.Data;
using SoRieng.Core.Util;

namespace SoRieng.Desktop.Converters;

/// <summary>Converter dùng chung cho các view: tiền, ngày, nhãn trạng thái.</summary>
public static class Conv
{
    // Bound numbers arrive boxed as int or long; null counts as 0.
    private static long L(object? v) => v is null ? 0 : System.Convert.ToInt64(v, CultureInfo.InvariantCulture);

    private static IValueConverter Of(Func<object?, object?> f) => new OneWay(f);

    /// <summary>Chỉ hiển thị: cột lưới mặc định ràng buộc hai chiều, ghi ngược lại thì bỏ qua.</summary>
    private sealed class OneWay(Func<object?, object?> f) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => f(value);
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => BindingOperations.DoNothing;
    }

    public static readonly IValueConverter Money = Of(v => Fmt.Money(L(v)));
    public static readonly IValueConverter MoneyZeroBlank = Of(v => L(v) == 0 ? "" : Fmt.Money(L(v)));
    /// <summary>Ngày; null (chưa có) → trống.</summary>
    public static readonly IValueConverter Date = Of(v => v is null ? "" : Fmt.Date(L(v)));
    public static readonly IValueConverter SignedBlank = Of(v => L(v) == 0 ? "" : L(v).ToString("+#,0;-#,0", Fmt.Vi));
    public static readonly IValueConverter YesBlank = Of(v => v is true ? "Có" : "");
    public static readonly IValueConverter BoldIf = Of(v => v is true ? FontWeight.Bold : FontWeight.Normal);

    /// <summary>Công nợ đối tác, ngắn cho vừa cột: dương = phải thu (đối tác nợ mình), âm = phải trả (mình nợ).</summary>
    public static readonly IValueConverter Balance = Of(v => L(v) switch
    {
        > 0 => "Thu " + Fmt.Money(L(v)),
        < 0 => "Trả " + Fmt.Money(-L(v)),
        _ => "",
    });

    /// <summary>Tồn của một ProductRow; dịch vụ không có tồn.</summary>
    public static readonly IValueConverter StockOf = Of(v => v is ProductRow r && !r.P.IsService ? Fmt.Num(r.Stock) : "");

    public static readonly IValueConverter VoucherShort = Of(v => v switch
    {
        "IN" => "Nhập",
        "OUT" => "Bán",
        "QUOTE" => "Báo giá",
        "USE" => "Nội bộ",
        "RET_IN" => "Khách trả",
        "RET_OUT" => "Trả NCC",
        "ADJ" => "Điều chỉnh",
        _ => v,
    });

    public static readonly IValueConverter PaymentTypeLabel = Of(v => v switch
    {
        "RECEIVE" => "Thu",
        "PAY" => "Trả",
        _ => v,
    });

    public static readonly IValueConverter PayMethodLabel = Of(v => v switch
    {
        "CASH" => "Tiền mặt",
        "BANK" => "Chuyển khoản",
        _ => v,
    });

    public static readonly IValueConverter QuoteStatusLabel = Of(v => v switch
    {
        "DRAFT" => "Chờ khách",
        "WON" => "Đã bán",
        _ => v,
    });

    public static readonly IValueConverter StocktakeStatusLabel = Of(v => v switch
    {
        StocktakeStatus.Open => "Đang đếm",
        StocktakeStatus.Done => "Đã chốt",
        _ => v,
    });

    public static readonly IValueConverter RepairStatusLabel = Of(v => v is string s ? RepairStatus.Label(s) : v);
    public static readonly IValueConverter ProjectStatusLabel = Of(v => v is string s ? ProjectStatus.Label(s) : v);
}
