/*
 * Dialog for one partner: fields are loaded in the constructor, Save stores an edited copy through
 * the repository and closes with its id, and Cancel closes with null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core.Data;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

/// <summary>Đối tác có hai vai — khách hàng và/hoặc nhà cung cấp đều là đối tác.</summary>
public sealed partial class PartnerEditorViewModel : DialogViewModel
{
    private readonly Partner _p;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _phone;
    [ObservableProperty] private string _address;
    [ObservableProperty] private string _note;
    [ObservableProperty] private bool _isCustomer;
    [ObservableProperty] private bool _isSupplier;

    public PartnerEditorViewModel(Partner p)
    {
        _p = p;
        _name = _p.Name;
        _phone = _p.Phone;
        _address = _p.Address;
        _note = _p.Note;
        _isCustomer = _p.IsCustomer;
        _isSupplier = _p.IsSupplier;
    }

    /// <summary>
    /// Id 0 marks an unsaved partner; the title uses the name as loaded, not as typed.
    /// </summary>
    public override string Title => _p.Id == 0 ? "Thêm đối tác" : "Sửa " + _p.Name;
    public override double Width => 480;

    [RelayCommand]
    private async Task Save()
    {
        var p = _p.Copy();
        // Name is kept untrimmed, unlike the three text fields below.
        p.Name = Name;
        p.Phone = Phone.Trim();
        p.Address = Address.Trim();
        p.Note = Note.Trim();
        p.IsCustomer = IsCustomer;
        p.IsSupplier = IsSupplier;
        long id = 0;
        // Closes only when Ui.Run returns true, so a failed save keeps the dialog open.
        if (await Ui.Run(() => id = AppState.Repo.SavePartner(p))) Close(id);
    }

    [RelayCommand] private void Cancel() => Close(null);
}
