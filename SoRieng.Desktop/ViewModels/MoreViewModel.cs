/*
 * A settings page view model that drives six tabs: shop details, license purchase and activation,
 * backup and restore, CSV export and import, password change, and about. Reload refreshes the
 * shop, license and backup sections from the repository and app settings. The license section also
 * refreshes whenever the session's license raises StateChanged, which the constructor subscribes
 * to. Most long work goes through Ui.Run, whose boolean result decides whether the follow-up
 * message or reload happens. Saving the shop asks the shell to reload every page so other screens
 * pick up the new details.
 */
using System.Diagnostics;
using System.Text;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Licensing;
using SoRieng.Core.Security;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

public sealed partial class MoreViewModel : PageViewModel
{
    /// <summary>
    /// Index values SelectedTab takes for each section, from 0 through 5.
    /// </summary>
    public const int ShopTab = 0, LicenseTab = 1, BackupTab = 2, CsvTab = 3, PasswordTab = 4, AboutTab = 5;

    private readonly Session _session;
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Every price, bank and contact value on the license and about tabs comes from this one
    /// embedded seller record.
    /// </summary>
    private static Seller Seller => Seller.Embedded;

    [ObservableProperty] private int _selectedTab;

    public override string Title => "Cài đặt";

    // cửa hàng
    [ObservableProperty] private string _shopName = "", _shopPhone = "", _shopAddress = "";
    /// <summary>
    /// Holds the entry from Banks whose Bin matches the stored one, or null when none matches;
    /// saving stores its Bin, or an empty string for null.
    /// </summary>
    [ObservableProperty] private VietQr.Bank? _shopBank;
    [ObservableProperty] private string _bankAccount = "", _bankHolder = "", _invoiceNote = "";
    [ObservableProperty] private string _logo = "";
    [ObservableProperty] private Bitmap? _logoImage;

    // license
    [ObservableProperty] private string _licenseStatus = "";
    [ObservableProperty] private bool _isLicensed;
    [ObservableProperty] private string _keyInput = "";
    [ObservableProperty] private Bitmap? _payQr;

    // backup
    [ObservableProperty] private string _backupDir = "";
    [ObservableProperty] private bool _autoBackup;
    [ObservableProperty] private string _lastBackup = "";
    [ObservableProperty] private string _restorePassword = "";
    /// <summary>
    /// Set while LoadBackup copies stored settings into the properties, so OnAutoBackupChanged does
    /// not write the same value straight back.
    /// </summary>
    private bool _loadingBackup;

    // csv
    [ObservableProperty] private string _importResult = "";

    // đổi mật khẩu
    [ObservableProperty] private string _oldPassword = "", _newPassword = "", _newPassword2 = "";

    public MoreViewModel(Session session, ShellViewModel shell)
    {
        _session = session;
        _shell = shell;
        // Keeps the license tab current whenever the license state changes, not only when the page
        // is reloaded.
        session.License.StateChanged += LoadLicense;
    }

    public override void Reload()
    {
        LoadShop();
        LoadLicense();
        LoadBackup();
    }

    public IReadOnlyList<VietQr.Bank> Banks => VietQr.Banks;

    // ---------- Cửa hàng ----------
    private void LoadShop()
    {
        var s = AppState.Repo.ShopInfo();
        ShopName = s.Name;
        ShopPhone = s.Phone;
        ShopAddress = s.Address;
        // An unknown or empty stored BIN matches nothing and leaves the bank picker empty.
        ShopBank = Banks.FirstOrDefault(b => b.Bin == s.BankBin);
        BankAccount = s.BankAccount;
        BankHolder = s.BankHolder;
        InvoiceNote = s.InvoiceNote;
        SetLogo(s.Logo);
    }

    private void SetLogo(string rel)
    {
        Logo = rel;
        // The old image is dropped and freed first, so a logo that fails to load never leaves the
        // previous one on screen.
        var old = LogoImage;
        LogoImage = null;
        old?.Dispose();
        // Maps the stored relative logo path to a full path; a null result or a missing file
        // leaves no image shown.
        var abs = _session.ImageFile(rel);
        if (abs != null && File.Exists(abs))
        {
            // A file that cannot be decoded leaves LogoImage null instead of failing the page.
            try { LogoImage = new Bitmap(abs); } catch { }
        }
    }

    [RelayCommand]
    private async Task PickLogo()
    {
        var f = await Ui.PickOpenFile("Chọn logo", Ui.ImageType);
        if (f == null) return;
        // ImportImage returns the relative path that SetLogo keeps in Logo and SaveShop later
        // stores.
        await Ui.Run(() => SetLogo(_session.ImportImage(f)));
    }

    [RelayCommand]
    private void ClearLogo() => SetLogo("");

    [RelayCommand]
    private async Task SaveShop()
    {
        if (string.IsNullOrWhiteSpace(ShopName)) { await Ui.Info("Nhập tên cửa hàng"); return; }
        var saved = await Ui.Run(() =>
        {
            // Text fields are trimmed and the account holder upper-cased before storing; Logo is
            // saved as the relative path SetLogo already set.
            AppState.Repo.SaveShopInfo(new ShopInfo
            {
                Name = ShopName.Trim(), Phone = ShopPhone.Trim(), Address = ShopAddress.Trim(),
                BankBin = ShopBank?.Bin ?? "", BankAccount = BankAccount.Trim(),
                BankHolder = BankHolder.Trim().ToUpperInvariant(), InvoiceNote = InvoiceNote.Trim(),
                Logo = Logo,
            });
        });
        if (saved)
        {
            // Other pages show shop data too, so all of them are reloaded after a successful save.
            _shell.ReloadAll();
            await Ui.Info("Đã lưu thông tin cửa hàng");
        }
    }

    // ---------- Mua bản quyền ----------
    public string MachineCode => _session.License.MachineCode;
    /// <summary>
    /// The QR payload, the copied order text and the email body all reuse this note.
    /// </summary>
    public string TransferNote => "SRW " + License.Normalize(MachineCode);
    public string PriceText => Fmt.Money(Seller.CurrentPrice(Clock.Now));
    /// <summary>
    /// True while the price for the current clock time is below the list price.
    /// </summary>
    public bool IsLaunchPrice => Seller.CurrentPrice(Clock.Now) < Seller.ListPrice;
    public string ListPriceText => Fmt.Money(Seller.ListPrice);
    /// <summary>
    /// One is subtracted before formatting so the text names the date of the moment just before
    /// LaunchPriceUntil; a value of zero or less shows the plain label.
    /// </summary>
    public string LaunchText => Seller.LaunchPriceUntil > 0
        ? "Giá mở bán đến hết " + Fmt.Date(Seller.LaunchPriceUntil - 1)
        : "Giá mở bán";
    public string BankText => $"{VietQr.BankName(Seller.BankBin)} · {Seller.BankAccount} · {Seller.BankHolder}";
    public string SellerEmail => Seller.Email;
    public string TrialStartText => Fmt.Date(_session.License.TrialStart);

    private void LoadLicense()
    {
        var st = _session.License.State;
        IsLicensed = st.Status == License.Status.Licensed;
        LicenseStatus = st.Status switch
        {
            License.Status.Licensed => "Đã kích hoạt bản quyền vĩnh viễn cho máy này. Cảm ơn anh/chị đã ủng hộ!",
            License.Status.Trial => $"Đang dùng thử, còn {st.DaysLeft} ngày (bắt đầu {TrialStartText}).",
            _ => "Đã hết hạn dùng thử. Vẫn xem, sao lưu, xuất CSV được; muốn thêm/sửa dữ liệu cần kích hoạt bản quyền.",
        };
        // The QR is built only once per instance, and only when the seller has a bank account;
        // later state changes reuse the existing image.
        if (PayQr == null && Seller.BankAccount.Length > 0)
        {
            // The payload carries the seller's bank, account, the price at this moment and the
            // transfer note, encoded at error correction level M with 8 pixels per module, then
            // decoded from PNG bytes into a Bitmap.
            var payload = VietQr.Payload(Seller.BankBin, Seller.BankAccount, Seller.CurrentPrice(Clock.Now), TransferNote);
            using var gen = new QRCodeGenerator();
            var bytes = new PngByteQRCode(gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M)).GetGraphic(8);
            PayQr = new Bitmap(new MemoryStream(bytes));
        }
    }

    [RelayCommand] private Task CopyMachineCode() => Ui.CopyText(MachineCode);
    [RelayCommand] private Task CopyOrder() => Ui.CopyText(
        $"Mua bản quyền Sổ Riêng (máy tính)\nMã máy: {MachineCode}\nNội dung CK: {TransferNote}\nSố tiền: {Fmt.Money(Seller.CurrentPrice(Clock.Now))}");

    [RelayCommand]
    private void EmailOrder() => OpenUrl($"mailto:{SellerEmail}?subject={Uri.EscapeDataString("Mua bản quyền Sổ Riêng PC - " + MachineCode)}" +
        $"&body={Uri.EscapeDataString($"Mã máy: {MachineCode}\nĐã chuyển khoản nội dung: {TransferNote}\n(đính kèm ảnh chụp giao dịch)")}");

    [RelayCommand]
    private async Task Activate()
    {
        if (string.IsNullOrWhiteSpace(KeyInput)) return;
        bool ok = false;
        // A false result from Ui.Run ends the command without a message; otherwise ok carries
        // whether Activate accepted the key for this machine.
        if (!await Ui.Run(() => ok = _session.License.Activate(AppState.Repo, KeyInput))) return;
        if (ok)
        {
            KeyInput = "";
            await Ui.Info("Kích hoạt thành công. Cảm ơn anh/chị!");
        }
        else
        {
            await Ui.Info("Key không đúng với mã máy này. Kiểm tra lại (chép nguyên cả key) hoặc liên hệ người bán.",
                "Key không hợp lệ");
        }
    }

    // ---------- Sao lưu ----------
    private void LoadBackup()
    {
        _loadingBackup = true;
        BackupDir = AppState.BackupDir;
        AutoBackup = AppState.AutoBackup;
        _loadingBackup = false;
        // A missing or non-numeric last_backup_at value counts as zero, which shows the
        // never-backed-up text.
        var last = long.TryParse(AppState.Repo.Setting("last_backup_at"), out var v) ? v : 0L;
        LastBackup = last == 0 ? "Chưa sao lưu lần nào" : "Lần sao lưu gần nhất: " + Fmt.DateTime(last);
    }

    partial void OnAutoBackupChanged(bool value)
    {
        // Only user toggles are persisted; changes made while loading are skipped.
        if (!_loadingBackup) AppState.AutoBackup = value;
    }

    [RelayCommand]
    private async Task PickBackupDir()
    {
        var path = await Ui.PickFolder("Chọn thư mục sao lưu (nên là USB / ổ khác ổ cài Windows)");
        if (path == null) return;
        AppState.BackupDir = path;
        // Reloading shows the new folder and refreshes the last-backup text.
        LoadBackup();
    }

    [RelayCommand]
    private void OpenBackupDir()
    {
        // Creating the folder first means a backup folder that does not exist yet still opens.
        Directory.CreateDirectory(BackupDir);
        OpenUrl(BackupDir);
    }

    [RelayCommand]
    private async Task BackupNow()
    {
        string file = "";
        // The manual flag is passed as auto: false, and the returned file path is shown to the
        // user.
        if (await Ui.Run(() => file = AppState.Backup.BackupToFolder(BackupDir, auto: false)))
        {
            LoadBackup();
            await Ui.Info("Đã sao lưu:\n" + file + "\n\nFile được mã hoá bằng mật khẩu chính. Khôi phục cần đúng mật khẩu này.");
        }
    }

    [RelayCommand]
    private async Task BackupAs()
    {
        var f = await Ui.PickSaveFile("Lưu bản sao lưu", "SoRieng_backup_" + Fmt.Stamp() + ".ddauto", Ui.BackupType);
        if (f == null) return;
        if (await Ui.Run(() => AppState.Backup.BackupTo(f)))
        {
            // Reloading refreshes the last-backup text after a successful save.
            LoadBackup();
            await Ui.Info("Đã sao lưu: " + f);
        }
    }

    [RelayCommand]
    private async Task Restore()
    {
        var f = await Ui.PickOpenFile("Chọn bản sao lưu (.ddauto từ máy tính hoặc điện thoại)", Ui.BackupType);
        if (f == null) return;
        if (!await Ui.Confirm("Khôi phục sẽ THAY TOÀN BỘ dữ liệu hiện tại bằng dữ liệu trong file sao lưu. " +
            "Nên sao lưu dữ liệu hiện tại trước. Tiếp tục?", "Khôi phục", danger: true))
            return;
        // Restore runs directly rather than through Ui.Run, so its errors are caught here: a wrong
        // password gets its own message and any other exception shows its text.
        try
        {
            AppState.Backup.Restore(f, RestorePassword);
            // The password is cleared only after success, so a retry after a wrong password keeps
            // what was typed.
            RestorePassword = "";
            await Ui.Info("Khôi phục xong. Mật khẩu mở app của máy này giữ nguyên.");
        }
        catch (BackupCrypto.WrongPasswordException)
        {
            await Ui.Info("Sai mật khẩu của file sao lưu (là mật khẩu chính của máy/điện thoại lúc tạo file).",
                "Không khôi phục được");
        }
        catch (Exception e)
        {
            await Ui.Info(e.Message, "Không khôi phục được");
        }
    }

    // ---------- CSV ----------
    private static async Task SaveText(string title, string name, Func<string> content)
    {
        var f = await Ui.PickSaveFile(title, name, Ui.CsvType);
        if (f == null) return;
        // Content is built inside Ui.Run and written as UTF-8 without a byte order mark; the
        // warning appears only when the write succeeded.
        if (await Ui.Run(() => File.WriteAllText(f, content(), new UTF8Encoding(false))))
            await Ui.Info("Đã lưu: " + f + "\n\nLưu ý: file CSV KHÔNG mã hoá, ai có file cũng đọc được.");
    }

    [RelayCommand] private Task ExportProducts() => SaveText("Xuất sản phẩm", "SanPham_" + Fmt.Stamp() + ".csv",
        () => AppState.Csv.ExportProducts());

    [RelayCommand] private Task ExportVouchers() => SaveText("Xuất phiếu", "Phieu_" + Fmt.Stamp() + ".csv",
        () => AppState.Csv.ExportVouchers());

    [RelayCommand] private Task ExportExpenses() => SaveText("Xuất chi phí", "ChiPhi_" + Fmt.Stamp() + ".csv",
        () => AppState.Csv.ExportExpenses());

    [RelayCommand] private Task TemplateProducts() => SaveText("File mẫu sản phẩm", "mau_sanpham.csv",
        CsvService.TemplateProducts);

    [RelayCommand] private Task TemplateVouchers() => SaveText("File mẫu phiếu", "mau_phieu.csv",
        CsvService.TemplateVouchers);

    [RelayCommand] private Task TemplateExpenses() => SaveText("File mẫu chi phí", "mau_chiphi.csv",
        CsvService.TemplateExpenses);

    [RelayCommand]
    private async Task ImportCsv()
    {
        var f = await Ui.PickOpenFile("Chọn file CSV (sản phẩm, phiếu hoặc chi phí)", Ui.CsvType);
        if (f == null) return;
        ImportReport? r = null;
        if (!await Ui.Run(() => r = AppState.Csv.Import(File.ReadAllBytes(f)))) return;
        // r is assigned whenever Ui.Run reported success, which is why the null-forgiving operator
        // is used here.
        var lines = new List<string> { Path.GetFileName(f), r!.Summary() };
        // At most 50 messages are listed; for example 73 messages show 50 lines plus "… và 23 dòng
        // khác".
        lines.AddRange(r.Messages.Take(50));
        if (r.Messages.Count > 50) lines.Add($"… và {r.Messages.Count - 50} dòng khác");
        ImportResult = string.Join("\n", lines);
    }

    // ---------- Mật khẩu ----------
    [RelayCommand]
    private async Task ChangePassword()
    {
        // Only the retyped new password is compared here; the old and new passwords both go to
        // ChangePassword.
        if (NewPassword != NewPassword2)
        {
            await Ui.Info("Mật khẩu nhập lại không khớp");
            return;
        }
        bool ok = await Ui.Run(() => _session.ChangePassword(OldPassword, NewPassword));
        if (!ok) return;
        // All three fields are cleared only after a successful change.
        OldPassword = NewPassword = NewPassword2 = "";
        await Ui.Info("Đã đổi mật khẩu. Các bản sao lưu từ giờ dùng mật khẩu mới; bản sao lưu cũ vẫn mở bằng mật khẩu cũ.");
    }

    // ---------- Giới thiệu ----------
    public string VersionText => "Sổ Riêng cho máy tính · phiên bản " + Session.AppVersion;
    public string DataDirText => _session.DataDir;
    /// <summary>
    /// An empty Youtube value hides the link.
    /// </summary>
    public bool HasYoutube => Seller.Youtube.Length > 0;

    [RelayCommand] private void OpenYoutube() => OpenUrl(Seller.Youtube);
    [RelayCommand] private void OpenDataDir() => OpenUrl(_session.DataDir);

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the operating system open web links, mailto links and folders with
        // their default handler; any failure is swallowed and nothing is shown.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { }
    }
}
