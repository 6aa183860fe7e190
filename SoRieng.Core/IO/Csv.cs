/*
 * Reads and writes CSV text and turns cell strings into app values. Parse strips a leading BOM,
 * picks the delimiter from the first line with DetectDelimiter, then walks the text one character
 * at a time, tracking whether it is inside quotes. Write always emits comma-separated rows ending
 * in CRLF, with one leading BOM and each value passed through Escape. Decode turns raw file bytes
 * into text for Parse, and the Parse helpers convert single cells.
 */
using System.Globalization;
using System.Text;
using SoRieng.Core.Data;
using Clock = SoRieng.Core.Data.Clock;
using Fmt = SoRieng.Core.Util.Fmt;

namespace SoRieng.Core.IO;

/// <summary>
/// RFC-4180 CSV (dấu phẩy, chấm phẩy hoặc tab, có nháy "" khi chứa phẩy/xuống dòng) + BOM.
/// </summary>
public static class Csv
{
    public const string Bom = "\uFEFF";

    /// <summary>Tách bảng CSV thành dòng. Bỏ BOM/CRLF, hỗ trợ nháy.</summary>
    public static List<List<string>> Parse(string input)
    {
        var text = input.StartsWith(Bom, StringComparison.Ordinal) ? input[1..] : input;
        char sep = DetectDelimiter(text);
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    // Inside quotes a doubled quote is a literal quote and a single one closes the
                    // quoted part, so "a""b" yields a"b.
                    if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else inQuotes = false;
                }
                else cell.Append(c);
                continue;
            }
            switch (c)
            {
                // A quote outside quotes opens a quoted part even in the middle of a cell, and the
                // quote itself is not kept.
                case '"': inQuotes = true; break;
                case char d when d == sep: row.Add(cell.ToString()); cell.Clear(); break;
                // CR is dropped outside quotes so CRLF and LF endings give the same rows, but
                // inside quotes it stays in the cell.
                case '\r': break;
                case '\n': row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = []; break;
                default: cell.Append(c); break;
            }
        }
        // Flushes the last row when the text has no final newline; after a trailing newline both
        // cell and row are empty, so no extra row is added.
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        // Drops rows whose cells are all empty or whitespace, such as blank lines or ",,".
        return rows.Where(r => r.Any(c => !string.IsNullOrWhiteSpace(c))).ToList();
    }

    /// <summary>Dấu phân cách xuất hiện nhiều nhất ngoài nháy trong dòng đầu (phẩy, chấm phẩy
    /// hoặc tab); mặc định là phẩy.</summary>
    public static char DetectDelimiter(string text)
    {
        int nl = text.IndexOf('\n');
        var first = nl < 0 ? text : text[..nl];
        char best = ',';
        int bestCount = 0;
        foreach (char sep in ",;\t")
        {
            int count = 0;
            bool quoted = false;
            foreach (char c in first)
            {
                // Each quote flips the state, so separators inside quotes are not counted.
                if (c == '"') quoted = !quoted;
                else if (c == sep && !quoted) count++;
            }
            // Only a strictly higher count wins, so ties keep the earlier of comma, semicolon and
            // tab, and a line with none of them gives a comma; "a;b,c;d" has 1 comma and 2
            // semicolons and gives ';'.
            if (count > bestCount) { best = sep; bestCount = count; }
        }
        return best;
    }

    public static string Escape(string v) =>
        v.IndexOfAny([',', '"', '\n', '\r', ';']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";

    public static string Write(IEnumerable<IReadOnlyList<string>> rows) =>
        Bom + string.Concat(rows.Select(r => string.Join(",", r.Select(Escape)) + "\r\n"));

    // ---- Đọc giá trị ----------------------------------------------------------------

    private static readonly string[] DatePatterns =
    [
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy"
    ];

    /// <summary>"1.500.000" / "1,500,000" / "1500000đ" → 1500000.</summary>
    public static long? ParseLong(string s)
    {
        // Both '.' and ',' are removed as thousands separators, so "1.500.000đ" gives 1500000 and
        // "1,5" gives 15.
        var t = s.Trim()
            .ToLowerInvariant().Replace("₫", "").Replace("vnd", "").Replace("đ", "")
            .Replace(" ", "").Replace("\u00A0", "")
            .Replace(".", "").Replace(",", "");
        // Empty text or anything long.TryParse rejects, such as letters or overflow, gives null;
        // only a leading sign is allowed.
        return t.Length == 0 ? null :
            long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Any value not in the list, including an empty one, reads as false.
    /// </summary>
    public static bool ParseBool(string s) => s.Trim(). ToLowerInvariant() switch
    {
        "true" or "yes" or "co" or "có" or "1" or "x" or "y" => true,
        _ => false
    };

    /// <summary>Ngày/giờ (theo giờ máy) → mili giây.</summary>
    public static long? ParseDate(string s)
    {
        var t = s.Trim();
        if (t.Length == 0) return null;
        // Only the exact patterns in DatePatterns are accepted; the parsed local time goes through
        // Clock.FromLocal.
        return DateTime.TryParseExact(t, DatePatterns, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? Clock.FromLocal(d) : null;
    }

    /// <summary>
    /// Uses one of the DatePatterns formats, so exported dates can be read back by ParseDate.
    /// </summary>
    public static string FormatDate(long ms) => Clock.ToLocal(ms).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Danh sách serial ngăn cách bởi <c>|</c>, <c>;</c> hoặc xuống dòng.</summary>
    public static List<string> SplitSerials(string s) =>
        [.. s.Split(['|', ';', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>
    /// Matches the trimmed, upper-cased text, so "nhap" matches "NHAP"; unknown values give null.
    /// </summary>
    public static string? ParseType(string s) => s.Trim().ToUpperInvariant() switch
    {
        "IN" or "NHAP" or "NHẬP" or "N" => "IN",
        "OUT" or "XUAT" or "XUẤT" or "BAN" or "BÁN" or "X" => "OUT",
        "QUOTE" or "BG" or "BAOGIA" or "BÁO GIÁ" => "QUOTE",
        "USE" or "NOIBO" or "NỘI BỘ" => "USE",
        "RET_IN" or "KHTRA" or "TRAHANG" => "RET_IN",
        "RET_OUT" or "TRANCC" => "RET_OUT",
        _ => null
    };

    /// <summary>Đọc byte → chuỗi: UTF-8 (kể cả BOM), rồi CP-1258 (CSV Excel tiếng Việt không BOM).</summary>
    public static string Decode(byte[] bytes)
    {
        try
        {
            // Strict UTF-8 throws on invalid bytes, which triggers the fallback; a BOM stays in
            // the text as U+FEFF for Parse to strip.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            try
            {
                // On .NET Core, code page 1258 is only available after this provider is
                // registered; if that fails, Latin-1 is used.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(1258).GetString(bytes);
            }
            catch
            {
                return Encoding.Latin1.GetString(bytes); // byte → char 1:1, không mất dữ liệu
            }
        }
    }
}
