/*
 * Formats numbers, money and local dates for Vietnamese display; amounts use vi-VN digit grouping,
 * and dates are converted from epoch milliseconds through Clock.
 */
using System.Globalization;
using SoRieng.Core.Data;

namespace SoRieng.Core.Util;

/// <summary>Hiển thị số, tiền, ngày giờ kiểu Việt (vd 1.234.567 ₫, 12/05/2026).</summary>
public static class Fmt
{
    public static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

    public static string Num(long v) => v.ToString("#,0", Vi);
    public static string Money(long v) => Num(v) + " ₫";

    /// <summary>Rút gọn để nằm vừa ô: "1,5 tr", "850 k".</summary>
    public static string MoneyShort(long v)
    {
        var a = Math.Abs(v);
        // The amount is scaled to the largest unit it reaches, so 1,500,000 becomes 1.5 and then
        // "1,5 tr", while 850 stays "850".
        string s = a >= 1_000_000_000 ? TrimDec(a / 1e9) + " tỷ"
            : a >= 1_000_000 ? TrimDec(a / 1e6) + " tr"
            : a >= 1_000 ? TrimDec(a / 1e3) + " k"
            : a.ToString(CultureInfo.InvariantCulture);
        // The sign is removed before scaling and added back at the front, so -2,500 gives "-2,5
        // k".
        return v < 0 ? "-" + s : s;
    }

    /// <summary>
    /// Rounds to at most two decimals using a point, then swaps it for the Vietnamese comma, so
    /// 1.234 gives "1,23".
    /// </summary>
    private static string TrimDec(double d) => d.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
    /// <summary>Ngày theo giờ VN.</summary>
    public static string Date(long ms) => Clock.ToLocal(ms).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    public static string DateTime(long ms) => Clock.ToLocal(ms).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
    public static string Stamp(long? ms = null) => Clock.ToLocal(ms ?? Clock.Now).ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
}
