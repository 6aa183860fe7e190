using SoRieng.Core;
using SoRieng.Core.Data;
using SoRieng.Core.IO;

namespace SoRieng.Desktop.Services;

/// <summary>Trạng thái dữ liệu đã mở khoá. Mọi màn tìm Repo ở đây để không phải dắt qua từng ViewModel.</summary>
public static class AppState
{
    public static Session? Session { get; set; }
    public static Repo Repo => Session!.Repo ?? throw new AppException("Chưa mở khoá dữ liệu");
    public static Backup Backup => new(Session!);
    public static CsvService Csv => new(Repo);

    public static string DefaultBackupDir
    {
        get
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(string.IsNullOrEmpty(docs) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : docs,
                "SoRieng", "SaoLuu");
        }
    }

    public static string BackupDir
    {
        // Uses Repo? so reading while locked falls back to the default folder instead of throwing.
        get => Session!.Repo?.Setting("pc_backup_dir") is { Length: > 0 } s ? s : DefaultBackupDir;
        set => Repo.PutSetting("pc_backup_dir", value);
    }

    public static bool AutoBackup
    {
        // Any value except "0", including an unset one, counts as enabled.
        get => Session!.Repo?.Setting("pc_auto_backup") != "0";
        set => Repo.PutSetting("pc_auto_backup", value ? "1" : "0");
    }

    /// <summary>Sao lưu tự động.
    /// Lỗi không được chặn thao tác nhập liệu đang diễn ra.</summary>
    public static string? TryAutoBackup()
    {
        // Returns null when locked or when auto backup is off; any exception is swallowed so data
        // entry carries on.
        try { return Session!.Repo is { } ? AutoBackup ? Backup.AutoBackupIfDue(BackupDir, 15) : null : null; }
        catch { return null; }
    }
}
