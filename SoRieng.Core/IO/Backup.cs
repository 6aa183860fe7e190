using System.IO.Compression;
using System.Text.Json;
using SoRieng.Core.Data;
using SoRieng.Core.Security;
using SoRieng.Core.Util;
using Clock = SoRieng.Core.Data.Clock;

namespace SoRieng.Core.IO;

/// <summary>
/// Sao lưu &amp; khôi phục. Bản sao lưu là <c>.zip</c> (mideren.db + thư mục ảnh) rồi mã hoá bằng
/// <see cref="BackupCrypto"/>; khoá giải mã lấy từ lần mở kho gần nhất (<c>Vault.BackupKey</c>)
/// nên phiên sao lưu tự động không đòi mật khẩu.
/// </summary>
public sealed class Backup(Session session)
{
    public const string ManualPrefix = "SoRieng_backup_";
    public const string AutoPrefix = "SoRieng_auto_";

    public const string Ext = ".mideren";

    /// <summary>Sao lưu ra file bất kỳ (đường dẫn đầy đủ). Cần kho đang mở để có khoá.</summary>
    public string BackupTo(string file)
    {
        // The key comes from the vault's last unlock, so a backup is only possible while the vault
        // is open.
        var key = session.Vault.BackupKey
                  ?? throw new AppException("Chưa mở khoá, không sao lưu được");
        // The temp folder holds the exported database and the unencrypted zip, and the finally
        // block removes it even when the backup fails.
        var tmp = session.TempDir();
        try
        {
            var db = Path.Combine(tmp, "mideren.db");
            session.ExportPlainDb(db);
            var zip = Path.Combine(tmp, "backup.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                var manifest = JsonSerializer.Serialize(
                    new { app = "SoRiengPC", version = Session.AppVersion,
                        format = 2, created = Clock.Now },
                    new JsonSerializerOptions { WriteIndented = true });
                using (var w = new StreamWriter(z.CreateEntry("manifest.json").Open()))
                    w.Write(manifest);
                z.CreateEntryFromFile(db, "mideren.db");
                if (Directory.Exists(session.ImagesDir))
                    foreach (var img in Directory.GetFiles(session.ImagesDir))
                        z.CreateEntryFromFile(img, "images/" + Path.GetFileName(img));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            // Encrypt into a ".part" file and move it into place only when finished, so a failed
            // run never leaves a truncated file under the final name or damages one already there.
            var partPath = file + ".part";
            using (var input = File.OpenRead(zip))
            using (var output = File.Create(partPath))
                BackupCrypto.Encrypt(input, output, key.Key, key.Salt, BackupCrypto.Iterations);
            File.Move(partPath, file, overwrite: true);
            // Recorded only after the move succeeds, so a failed auto backup is retried on the
            // next call.
            session.Repo.PutSetting("last_backup_at", Clock.Now.ToString());
            return file;
        }
        finally { TryDelete(tmp); }
    }

    /// <summary>Tạo bản sao lưu trong thư mục (dùng cho cả thủ công và tự động).</summary>
    public string BackupToFolder(string folder, bool auto, int keep = 15)
    {
        var name = (auto ? AutoPrefix : ManualPrefix) + Fmt.Stamp() + Ext;
        var file = Path.Combine(folder, name);
        BackupTo(file);
        if (auto) Prune(folder, keep);
        return file;
    }

    /// <summary>Tự sao lưu khi cần (>24h kể từ lần cuối). Trả đường dẫn bản mới, null nếu chưa đến hạn.</summary>
    public string? AutoBackupIfDue(string folder, int keep = 15)
    {
        long last = long.TryParse(session.Repo.Setting("last_backup_at"), out var v) ? v : 0;
        // 24 * 3_600_000 = 86,400,000 ms, one day. A missing or unreadable setting counts as 0, so
        // the first call always backs up.
        if (Clock.Now - last < 24 * 3_600_000L) return null;
        return BackupToFolder(folder, auto: true, keep);
    }

    /// <summary>
    /// Only files with the auto prefix are pruned; manual backups are never deleted here.
    /// </summary>
    private static void Prune(string folder, int keep)
    {
        // Tên file có timestamp đảm bảo sắp xếp theo tên = theo thời gian.
        foreach (var old in Directory.GetFiles(folder, AutoPrefix + "*" + Ext)
                     .OrderByDescending(Path.GetFileName).Skip(Math.Max(keep, 1)))
            TryDelete(old);
    }

    /// <summary>Khôi phục từ file sao lưu. Thay kho + đóng phiên; caller phải mở lại kho.</summary>
    public void Restore(string file, string? backupPassword)
    {
        var tmp = session.TempDir();
        try
        {
            var zip = Path.Combine(tmp, "restore.zip");
            using (var input = File.OpenRead(file))
            {
                var head = new byte[4];
                // A file shorter than 4 bytes counts as unencrypted and then fails as a zip.
                bool encrypted = input.Read(head, 0, 4) == 4 && BackupCrypto.IsEncrypted(head);
                // Release the stream before Decrypt reopens the file by its path.
                input.Close();
                if (encrypted)
                {
                    using var output = File.Create(zip);
                    BackupCrypto.Decrypt(file, backupPassword!, output);
                }
                else
                {
                    File.Copy(file, zip);
                }
            }
            var extract = Path.Combine(tmp, "x");
            ZipFile.ExtractToDirectory(zip, extract);
            var db = Path.Combine(extract, "mideren.db");
            if (!File.Exists(db))
                throw new AppException("File sao lưu không có dữ liệu Sổ Riêng");
            // The images folder may not exist when the backup contained no images.
            session.ReplaceData(db, Path.Combine(extract, "images"));
        }
        catch (InvalidDataException)
        {
            throw new AppException("File không phải bản sao lưu Sổ Riêng hoặc bị hỏng");
        }
        finally { TryDelete(tmp); }
    }

    internal static void TryDelete(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            /* dọn dẹp ở nền, lỗi xoá tmp không phải lỗi nghiệp vụ */
        }
    }
}
