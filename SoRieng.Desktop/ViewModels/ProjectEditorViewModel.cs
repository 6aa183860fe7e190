/*
 * Edits one project in a dialog. The constructor copies the project's fields into bindable
 * properties, turning the contract value into formatted text, the status code into its display
 * label and the dates into local time. Save reverses each conversion onto a copy of the project
 * and passes the copy to the repository. The dialog closes with the saved id only when that run
 * reports success, and Cancel closes it with null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

// Công trình — dùng chung cho Doanh thu (có giá trị hợp đồng, ngày trong hợp đồng) và Chi tiêu (gắn
// tiền ra về công trình).
public sealed partial class ProjectEditorViewModel : DialogViewModel
{
    private readonly Project _p;

    [ObservableProperty] private string _name;
    [ObservableProperty] private NamedId _partner;
    [ObservableProperty] private string _contractText;
    [ObservableProperty] private string _status;
    [ObservableProperty] private System.DateTime? _startDate;
    [ObservableProperty] private System.DateTime? _endDate;
    [ObservableProperty] private string _note;

    public override string Title => _p.Id == 0 ? "Thêm công trình" : "Sửa " + _p.Name;
    public override double Width => 500;

    public IReadOnlyList<NamedId> Partners { get; }
    public IReadOnlyList<string> StatusLabels { get; } = ProjectStatus.All.Select(ProjectStatus.Label).ToList();

    public ProjectEditorViewModel(Project p)
    {
        _p = p;
        // The first entry, with a null id, stands for no partner, so a project without a partner,
        // or whose partner is missing from the list, selects it.
        var ps = new List<NamedId> { new(null, "(không)") };
        ps.AddRange(AppState.Repo.Partners().Select(x => new NamedId(x.Id, x.Name)));
        Partners = ps;

        _name = p.Name;
        _partner = Partners.FirstOrDefault(x => x.Id == p.PartnerId) ?? Partners[0];
        // A zero or negative contract value shows as an empty box rather than as 0.
        _contractText = p.ContractValue > 0 ? Fmt.Num(p.ContractValue) : "";
        _status = ProjectStatus.Label(p.Status);
        _startDate = p.StartDate is { } s ? Clock.ToLocal(s) : null;
        _endDate = p.EndDate is { } e ? Clock.ToLocal(e) : null;
        _note = p.Note;
    }

    [RelayCommand]
    private async Task Save()
    {
        var c = _p.Copy();
        c.Name = Name;
        c.PartnerId = Partner?.Id;
        // Text that does not parse is saved as 0.
        c.ContractValue = Csv.ParseLong(ContractText) ?? 0;
        // Maps the chosen label back to its status code, and an unmatched label falls back to
        // "ACTIVE".
        c.Status = ProjectStatus.All.FirstOrDefault(s => ProjectStatus.Label(s) == Status) ?? "ACTIVE";
        // The previously stored value, or 0 when there is none, is passed along with the picked
        // date.
        c.StartDate = StartDate is { } s ? Periods.ToMillis(s, _p.StartDate ?? 0) : null;
        c.EndDate = EndDate is { } e ? Periods.ToMillis(e, _p.EndDate ?? 0) : null;
        c.Note = Note.Trim();

        var id = 0L;
        // The id is captured inside the lambda, and Close runs only when Ui.Run returns true.
        if (await Ui.Run(() => id = AppState.Repo.SaveProject(c))) Close(id);
    }

    [RelayCommand]
    private void Cancel() => Close(null);
}
