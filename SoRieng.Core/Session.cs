using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Licensing;
using SoRieng.Core.Platform;
using SoRieng.Core.Security;

namespace SoRieng.Core;

/// <summary>
/// Một "phiên" đăng nhập: database + vault + license + thư mục ảnh đều là thứ sinh ra sau khi
/// mở khoá, bỏ trước lúc đó; đủ gom vào một object để màn "Đổi người dùng" chỉ cần đóng cái
/// cũ rồi tạo cái mới thay vì mỗi ViewModel tự biết tên file.
/// </summary>
public sealed class Session : IDisposable
{
    /// <summary>Phiên bản bản dựng. Màn đăng nhập
    /// hiển thị để lúc hỗ trợ nhìn là biết ngay đang chạy gói nào.</summary>
    public static string AppVersion { get; } =
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
        ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
        ?? "1.0.0";

    public IPlatform Platform { get; }
    public string DataDir { get; }
    public string DbPath => Path.Combine(DataDir, "mideren.db");
    public string ImagesDir => Path.Combine(DataDir, "images");
    public Vault Vault { get; }
    public LicenseManager License { get; }
    public Db? Db { get; private set; }
    public Repo? Repo { get; private set; }

    /// <summary>Bắn sau khi mở hoặc đóng DB — ViewModel của cả app nghe cái này để cập nhật lại.</summary>
    public event Action? Reopened;

    public Session(IPlatform platform, string? dataDir = null, Seller? seller = null)
    {
        Platform = platform;
        DataDir = dataDir ?? platform.DataDir;
        System.IO.Directory.CreateDirectory(DataDir);
        Vault = new Vault(Path.Combine(DataDir, "vault.json"));
        License = new LicenseManager(platform.HardwareId(), platform.LicenseStores(),
            seller ?? Seller.Embedded);
    }

    public bool IsOpen => Db != null;

    /// <summary>Lần đầu dùng: đặt mật khẩu + tạo khoá.</summary>
    public void CreatePassword(string password)
    {
        ValidatePassword(password);
        // CÒN DB LÀ KHÔNG ĐƯỢC ghi đè khoá: chưa mở nổi mà ghi mới là khoá hiện tại vô hiệu
        // vĩnh viễn toàn bộ dữ liệu — không có đường nào lấy lại, backup cũng không cứu được
        // vì backup luôn mã hoá bằng khoá đang treo.
        if (System.IO.File.Exists(DbPath))
            throw new AppException("Đã có dữ liệu cũ trong máy nhưng thiếu file khoá. Hãy khôi phục từ bản sao lưu.");
        Vault.Create(password);
        OpenDb();
    }

    /// <summary>Dùng trong luồng khôi phục, chưa mở DB: chưa có vault thì đặt mật khẩu mới;
    /// đã có thì mở khoá bằng mật khẩu nhập vào.</summary>
    public void CreatePasswordForRestore(string password)
    {
        ValidatePassword(password);
        if (!Vault.HasPassword)
        {
            Vault.Create(password);
            // Create leaves the vault unlocked (Save sets DbKey) without opening a DB. ReplaceData
            // then supplies the DB and opens it.
            return;
        }
        if (!Vault.Unlock(password)) throw new AppException("Sai mật khẩu");
    }

    /// <summary>Rút lại thiết lập lần đầu: chưa có DB thì bỏ vault đi để lần sau hỏi thiết lập
    /// lại; đã có DB thì GIỮ, bỏ là mất dữ liệu.</summary>
    public void AbortFirstRun()
    {
        // The vault is deleted only when no DB exists, because the DB cannot be read without the
        // vault's key.
        if (!System.IO.File.Exists(DbPath)) Vault.Delete();
    }

    /// <summary>Mật khẩu tối thiểu 4 ký tự.</summary>
    public static void ValidatePassword(string pw)
    {
        if (pw.Length < 4) throw new AppException("Mật khẩu tối thiểu 4 ký tự");
    }

    /// <returns>false nếu sai mật khẩu.</returns>
    public bool Unlock(string password)
    {
        if (!Vault.Unlock(password)) return false;
        OpenDb();
        return true;
    }

    private void OpenDb()
    {
        // Closing first means calling this again never leaves an earlier connection open.
        CloseDb();
        Db = Db.Open(DbPath, Vault.DbKey!);
        Repo = new Repo(Db)
        {
            // Quota và Repo dùng chung một cờ — 2 bên tự lưu cờ riêng là sớm muộn lệch nhau.
            CanWrite = () => License.State.CanWrite,
        };
        // Ngay khi mở: mở app ra phải biết ngay bị khoá.
        License.Refresh(Repo);
        Reopened?.Invoke();
    }

    /// <summary>Đổi người dùng trên máy chung: khoá lại, buộc nhập mật khẩu.</summary>
    public void Lock()
    {
        CloseDb();
        Vault.Lock();
        // Reopened also fires when locking, so listeners must handle Db being null.
        Reopened?.Invoke();
    }

    private void CloseDb()
    {
        Db?.Dispose();
        Db = null;
        Repo = null;
    }

    /// <summary>Đổi mật khẩu: xác nhận bằng mật khẩu cũ rồi bọc lại khoá DB.</summary>
    public void ChangePassword(string oldPw, string newPw)
    {
        ValidatePassword(newPw);
        // The new password is validated before the vault is touched. The DB key is unchanged, so
        // the open DB keeps working.
        Vault.ChangePassword(oldPw, newPw);
    }

    // ---- Backup / restore ----

    /// <summary>Thư mục tạm để dựng file backup rồi xoá. Tên ngẫu nhiên nên không xung đột.</summary>
    public string TempDir()
    {
        var d = Path.Combine(DataDir, "tmp", Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Xuất bản DB giải mã (rekey về khoá rỗng) để đóng gói sao lưu.</summary>
    internal void ExportPlainDb(string dest)
    {
        if (Db == null || Vault.DbKey == null) throw new AppException("Chưa mở dữ liệu");
        // Only the copy is rekeyed; the live file keeps its key.
        File.Copy(DbPath, dest, overwrite: true);
        using var plain = Db.Open(dest, Vault.DbKey);
        plain.Rekey(null);
    }

    /// <summary>
    /// Ghi đè toàn bộ dữ liệu bằng DB đã giải mã sẵn (rekey về khoá của máy) + thư mục ảnh.
    /// </summary>
    internal void ReplaceData(string plainDb, string imagesDir)
    {
        if (Vault.DbKey == null) throw new AppException("Hãy đặt mật khẩu / mở khoá trước khi khôi phục");
        // File nguồn phải mở được không cần khoá và đúng là dữ liệu Sổ Riêng rồi mới rekey
        // theo khoá máy — tránh "khôi phục" luôn file rác.
        {
            // The block scope disposes the probe before the file is moved below.
            using var probe = Db.Open(plainDb, null);
            if (probe.Scalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE name = 'voucher'") == 0)
                throw new AppException("File sao lưu không có dữ liệu Sổ Riêng");
            // Rekeying the probe changes plainDb itself, so the file moved into place is already
            // under the vault key.
            probe.Rekey(Vault.DbKey);
        }
        // The open database must be closed before DbPath can be moved away.
        CloseDb();

        // giữ bản cũ tới khi mọi thứ xong — nếu dở giữa chừng thì trả lại
        var backup = DbPath + ".old";
        // The current DB and images are parked as ".old"; the catch moves them back if any later
        // step fails.
        var oldImages = ImagesDir + ".old";
        Backup.TryDelete(oldImages);
        if (File.Exists(DbPath)) File.Move(DbPath, backup, overwrite: true);
        try
        {
            File.Move(plainDb, DbPath);
            if (Directory.Exists(ImagesDir)) Directory.Move(ImagesDir, oldImages);
            if (Directory.Exists(imagesDir)) Directory.Move(imagesDir, ImagesDir);
            OpenDb();
            Backup.TryDelete(backup);
            Backup.TryDelete(oldImages);
        }
        catch
        {
            if (File.Exists(backup)) File.Move(backup, DbPath, overwrite: true);
            if (Directory.Exists(oldImages)) { Backup.TryDelete(ImagesDir); Directory.Move(oldImages, ImagesDir); }
            // Reopening before the rethrow leaves the session open on whichever DB is now at
            // DbPath.
            OpenDb();
            throw;
        }
    }

    /// <summary>rel dạng "images/acc12/cmt01.jpg" → path đầy đủ trong thư mục dữ liệu; null khi rel rỗng.</summary>
    public string? ImageFile(string? rel) =>
        string.IsNullOrEmpty(rel) ? null : Path.Combine(DataDir, rel.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>Chép ảnh chọn vào thư mục images/, trả về đường dẫn tương đối lưu vào DB.</summary>
    public string ImportImage(string sourceFile)
    {
        Directory.CreateDirectory(ImagesDir);
        // A random name avoids collisions, and File.Copy without overwrite throws if the name
        // already exists. The extension is lowercased.
        var name = Guid.NewGuid().ToString("N") + Path.GetExtension(sourceFile).ToLowerInvariant();
        File.Copy(sourceFile, Path.Combine(ImagesDir, name));
        // The path is stored with '/' regardless of platform; ImageFile converts it back.
        return "images/" + name;
    }

    public void Dispose() => CloseDb();
}
