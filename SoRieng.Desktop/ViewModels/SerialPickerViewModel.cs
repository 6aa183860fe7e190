using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.IO;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Một dòng checkbox trong cửa sổ chọn số serial.</summary>
public sealed partial class SerialItem : ObservableObject
{
    public SerialItem(string serial, bool picked)
    {
        Serial = serial;
        _picked = picked;
    }

    public string Serial { get; }
    [ObservableProperty] private bool _picked;
}

/// <summary>Cửa sổ chọn các số serial (trả về <c>List&lt;string&gt;</c> khi OK, null nếu huỷ).</summary>
public sealed partial class SerialPickerViewModel : DialogViewModel
{
    private readonly string _model;

    public override string Title => "Số serial – " + _model;
    public override double Width => 480;

    /// <param name="model">Tên hiển thị trên tiêu đề cửa sổ.</param>
    /// <param name="available">Các serial có thể chọn (vd serial còn trong kho).</param>
    /// <param name="current">Các serial đang áp cho dòng hàng.</param>
    public SerialPickerViewModel(string model, IEnumerable<string> available, IEnumerable<string> current)
    {
        _model = model;
        // Matching ignores case, so "ab1" in current ticks "AB1" in available.
        var cur = current.ToHashSet(StringComparer.OrdinalIgnoreCase);
        Items = available.Select(s => new SerialItem(s, cur.Contains(s))).ToList();
        // Serial đang áp nhưng không có trong danh sách chọn → đưa vào ô nhập.
        var known = Items.Select(i => i.Serial).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Current serials missing from available go one per line into the text box, so they are
        // not lost on OK.
        _newText = string.Join("\n", cur.Where(s => !known.Contains(s)));
    }

    public List<SerialItem> Items { get; }
    public bool HasItems => Items.Count > 0;
    [ObservableProperty] private string _newText = "";

    [RelayCommand]
    private void Ok()
    {
        // Ticked serials come first, then typed ones, and case-only duplicates keep the first
        // spelling.
        var result = Items.Where(i => i.Picked).Select(i => i.Serial)
            .Concat(Csv.SplitSerials(NewText))
            .DistinctBy(s => s.ToUpperInvariant()).ToList();
        // Picking nothing returns an empty list, not null; null means only Cancel.
        Close(result);
    }

    [RelayCommand]
    private void Cancel() => Close(null);
}
