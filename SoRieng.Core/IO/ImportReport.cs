namespace SoRieng.Core.IO;

/// <summary>
/// Kết quả nhập file ngoài: số dòng thêm, cập nhật, bỏ qua và các cảnh báo/lỗi trong
/// <see cref="Messages"/>.
/// </summary>
public sealed class ImportReport(string kind)
{
    public string Kind { get; } = kind;
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public List<string> Messages { get; } = [];

    public string Summary()
    {
        // The added count is always shown, even when 0. The other parts appear only when nonzero.
        string s = $"{Kind}: thêm {Added}";
        if (Updated > 0) s += $", cập nhật {Updated}";
        // Every skipped row is reported as already existing.
        if (Skipped > 0) s += $", bỏ qua {Skipped} (đã có)";
        if (Messages.Count > 0) s += $", {Messages.Count} cảnh báo/lỗi";
        return s;
    }
}
