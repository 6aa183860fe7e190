using System.Text;
using System.Globalization;

namespace SoRieng.Core.Util;

public static class Text
{
    /// <summary>Bỏ dấu + chữ thường, đ→d — để tìm kiếm không phân biệt dấu.</summary>
    public static string Norm(string s)
    {
        // FormD splits accented letters into a base letter plus combining marks, and the loop
        // drops the marks. 'đ' has no decomposition, so it is mapped by hand; lowercasing first
        // turns 'Đ' into 'đ'.
        var d = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (var c in d)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c == 'đ' ? 'd' : c);
        return sb.ToString();
    }

    /// <summary>
    /// Mọi từ trong query đều xuất hiện (bỏ dấu) trong ít nhất 1 trường — "hai mưa" khớp
    /// "Huyện Hai Mưa". GLOB của SQLite nhìn literal chứ không bỏ dấu nên lọc ở đây.
    /// Trường null bỏ qua.
    /// </summary>
    public static bool Matches(string? query, params string?[] fields)
    {
        // A blank or whitespace-only query matches every row.
        if (string.IsNullOrWhiteSpace(query)) return true;
        var words = Norm(query).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Matching is by substring, so "ha" matches "hai". Only spaces split the query, and a word
        // never spans two fields because the joining space breaks it.
        var hay = Norm(string.Join(" ", fields.Where(f => f != null)));
        return words.All(hay.Contains);
    }
}
