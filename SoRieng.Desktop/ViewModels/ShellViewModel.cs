/*
 * Application shell: owns the fixed list of pages and the current page, and keeps the current page
 * fresh by reloading it on selection and on every repository change. It also mirrors the session's
 * license state into banner properties. Other commands jump to the license tab or lock the
 * session.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoRieng.Core;
using SoRieng.Core.Licensing;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase
{
    private readonly Session _session;

    public ObservableCollection<PageViewModel> Pages { get; }
    public MoreViewModel More { get; }

    [ObservableProperty] private PageViewModel _selectedPage;
    [ObservableProperty] private string _licenseText = "";
    [ObservableProperty] private bool _showLicenseBanner;
    [ObservableProperty] private bool _licenseExpired;
    [ObservableProperty] private string _shopName = "";

    public ShellViewModel(Session session)
    {
        _session = session;
        More = new MoreViewModel(session, this);
        Pages = new ObservableCollection<PageViewModel>
        {
            new HomeViewModel(),
            new ProductsViewModel(),
            new VouchersViewModel(),
            new PartnersViewModel(),
            new ExpensesViewModel(),
            new ProjectsViewModel(),
            new RepairsViewModel(),
            new SerialLookupViewModel(),
            new StocktakeViewModel(),
            new StatsViewModel(),
            More,
        };
        // The backing field is set directly, so OnSelectedPageChanged does not fire here;
        // ReloadAll at the end of the constructor performs the first reload.
        _selectedPage = Pages[0];
        session.Repo.Changed += OnDataChanged;
        session.License.StateChanged += UpdateLicense;
        UpdateLicense();
        ReloadAll();
    }

    /// <summary>
    /// Only the visible page reloads on a data change. Other pages refresh when they are selected,
    /// through OnSelectedPageChanged.
    /// </summary>
    private void OnDataChanged() => SelectedPage.Reload();

    public void ReloadAll()
    {
        var repo = _session.Repo;
        if (repo is not null)
        {
            // Removing the handler before adding it leaves exactly one subscription. Without this,
            // the handler added in the constructor would be doubled and every change would reload
            // the page twice.
            repo.Changed -= OnDataChanged;
            repo.Changed += OnDataChanged;
            ShopName = repo.ShopInfo().Name;
        }
        UpdateLicense();
        SelectedPage.Reload();
    }

    private void UpdateLicense()
    {
        var s = _session.License.State;
        LicenseExpired = s.Status == License.Status.Expired;
        // The banner shows for trial as well as expired. LicenseExpired is kept separately for
        // expiry-only behaviour.
        ShowLicenseBanner = s.Status != License.Status.Licensed;
        LicenseText = s.Status switch
        {
            License.Status.Trial => $"Bản dùng thử: còn {s.DaysLeft} ngày. Dữ liệu được giữ nguyên khi kích hoạt bản quyền.",
            License.Status.Expired => "Đã hết hạn dùng thử: vẫn xem, sao lưu, xuất CSV được. Muốn thêm/sửa dữ liệu cần mua bản quyền.",
            _ => "",
        };
    }

    partial void OnSelectedPageChanged(PageViewModel value) => value.Reload();

    [RelayCommand]
    private void OpenLicense()
    {
        // Selecting More triggers its Reload through OnSelectedPageChanged before the license tab
        // is chosen.
        SelectedPage = More;
        More.SelectedTab = MoreViewModel.LicenseTab;
    }

    [RelayCommand]
    private void Lock()
    {
        // A backup is attempted while the session is still open, before it is locked.
        AppState.TryAutoBackup();
        _session.Lock();
    }
}
