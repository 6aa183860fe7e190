/*
 * Gives access by column name to one parsed CSV row: HeaderIndex maps cleaned, lower-cased header
 * names to positions, and the indexer finds a cell through that map.
 */
namespace SoRieng.Core.IO;

/// <summary>Một dòng CSV gắn theo tên cột.</summary>
public sealed class CsvRow
{
    private readonly IReadOnlyDictionary<string, int> _idx;
    private readonly IReadOnlyList<string> _cells;

    public CsvRow(IReadOnlyDictionary<string, int> header, IReadOnlyList<string> cells, int lineNo)
    {
        _idx = header;
        _cells = cells;
        LineNo = lineNo;
    }

    public int LineNo { get; }

    /// <summary>
    /// An unknown column or a row shorter than the header gives an empty string.
    /// </summary>
    public string this[string col] =>
        _idx.TryGetValue(col, out var i) && i < _cells.Count ? _cells[i].Trim() : "";

    public static Dictionary<string, int> HeaderIndex(IReadOnlyList<string> header)
    {
        var d = new Dictionary<string, int>();
        for (int i = 0; i < header.Count; i++)
            d.TryAdd(header[i].Trim().TrimStart('\uFEFF').ToLowerInvariant(), i);
        return d;
    }
}
