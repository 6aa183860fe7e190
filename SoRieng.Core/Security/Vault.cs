using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SoRieng.Core.Security;

/// <summary>
/// Mật khẩu đăng nhập + khoá SQLCipher.
///
/// Mật khẩu là cổng thật: khoá DB được bọc bằng khoá sinh từ mật khẩu, không mở được khoá
/// thì SQLCipher không đọc được database.
/// </summary>
public sealed class Vault
{
    private readonly string _path;
    private VaultFile? _data;
    public string? DbKey { get; private set; }

    /// <summary>Khoá mã hoá + salt sao lưu, chỉ có khi đã mở khoá.</summary>
    public (byte[] Key, byte[] Salt)? BackupKey { get; private set; }

    public Vault(string path)
    {
        _path = path;
        if (File.Exists(path))
            _data = JsonSerializer.Deserialize<VaultFile>(File.ReadAllText(path));
    }

    public bool HasPassword => _data is { PwHash.Length: > 0 };
    public bool IsUnlocked => DbKey != null;

    public void Create(string password)
    {
        if (HasPassword) throw new InvalidOperationException("Đã có mật khẩu");
        // 32 random bytes become 64 lowercase hex characters. The key is stored and read back as
        // ASCII.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Save(password, key);
    }

    /// <returns>false nếu sai mật khẩu (không mở được khoá).</returns>
    public bool Unlock(string password)
    {
        // Checking the hash first returns false on a wrong password; otherwise the GCM unwrap
        // would throw.
        if (!Verify(password)) return false;
        var d = _data!;
        // Password hash, wrap key and backup key each use their own salt, so the same password
        // yields three unrelated values.
        var key = BackupCrypto.DeriveMaster(password, Convert.FromBase64String(d.WrapSalt));
        DbKey = Encoding.ASCII.GetString(Unwrap(key, Convert.FromBase64String(d.WrappedDbKey)));
        var bs = Convert.FromBase64String(d.BackupSalt);
        // This uses the same PBKDF2 defaults as BackupCrypto.Encrypt, so the salt written into a
        // backup header re-derives this key.
        BackupKey = (BackupCrypto.DeriveMaster(password, bs), bs);
        return true;
    }

    public bool Verify(string password)
    {
        if (!HasPassword) return false;
        var salt = Convert.FromBase64String(_data!.PwSalt);
        return CryptographicOperations.FixedTimeEquals(
            BackupCrypto.PasswordHash(password, salt), Convert.FromBase64String(_data.PwHash));
    }

    /// <param name="oldPassword">Phải mở khoá bằng cái này — bọc lại bằng mật khẩu mới, giữ nguyên khoá DB.</param>
    public void ChangePassword(string oldPassword, string newPassword)
    {
        if (!Unlock(oldPassword)) throw new SoRieng.Core.Data.AppException("Mật khẩu hiện tại không đúng");
        // The DB key is kept, so the database needs no rekey. Save draws new salts; older backups
        // keep their own salt in the header and open with the password in force when they were
        // made.
        Save(newPassword, DbKey!);
    }

    /// <summary>Quên mật khẩu: đổi luôn khoá DB. Bắt buộc đi kèm xoá database cũ.</summary>
    public void Reset(string password, string newDbKey) => Save(password, newDbKey);

    public static string NewDbKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>Xoá toàn bộ dấu vết (vault + khoá trong RAM) — dùng khi người dùng huỷ thiết lập lần đầu.</summary>
    public void Delete()
    {
        // Clearing the keys first means nothing usable stays in memory even if the file delete
        // throws.
        Lock();
        _data = null;
        if (File.Exists(_path)) File.Delete(_path);
    }

    /// <summary>Khoá ứng dụng — buộc nhập lại mật khẩu, dùng khi đổi người dùng trên máy chung.</summary>
    public void Lock()
    {
        DbKey = null;
        BackupKey = null;
    }

    // ---- nội bộ ----

    private void Save(string password, string dbKey)
    {
        var pwSalt = RandomNumberGenerator.GetBytes(16);
        var wrapSalt = RandomNumberGenerator.GetBytes(16);
        var backupSalt = RandomNumberGenerator.GetBytes(16);
        var wrapKey = BackupCrypto.DeriveMaster(password, wrapSalt);

        var data = new VaultFile
        {
            PwSalt = Convert.ToBase64String(pwSalt),
            PwHash = Convert.ToBase64String(BackupCrypto.PasswordHash(password, pwSalt)),
            WrapSalt = Convert.ToBase64String(wrapSalt),
            WrappedDbKey = Convert.ToBase64String(Wrap(wrapKey, Encoding.ASCII.GetBytes(dbKey))),
            BackupSalt = Convert.ToBase64String(backupSalt),
        };
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // ghi kiểu tmp→rename để không bao giờ để lại file vault cắt nửa chừng
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(data));
        File.Move(tmp, _path, overwrite: true);
        // In-memory state changes only after the file has been replaced.
        _data = data;
        DbKey = dbKey;
        BackupKey = (BackupCrypto.DeriveMaster(password, backupSalt), backupSalt);
    }

    /// <summary>AES-GCM: có tag xác thực nên unwrap sai mật khẩu sẽ thất bại, không cần kiểm tra riêng.</summary>
    private static byte[] Wrap(byte[] key, byte[] plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var g = new AesGcm(key, 16);
        g.Encrypt(nonce, plain, cipher, tag);
        // Blob layout is nonce(12) | tag(16) | ciphertext; Unwrap slices at 12 and 28. A
        // 64-character key gives a 92-byte blob.
        return [.. nonce, .. tag, .. cipher];
    }

    private static byte[] Unwrap(byte[] key, byte[] blob)
    {
        var plain = new byte[blob.Length - 12 - 16];
        using var g = new AesGcm(key, 16);
        // AesGcm.Decrypt throws AuthenticationTagMismatchException if the key is wrong or the blob
        // was altered.
        g.Decrypt(blob[..12], blob[28..], blob[12..28], plain);
        return plain;
    }

    private sealed class VaultFile
    {
        public string PwSalt { get; set; } = "";
        public string PwHash { get; set; } = "";
        public string WrapSalt { get; set; } = "";
        public string WrappedDbKey { get; set; } = "";
        public string BackupSalt { get; set; } = "";
    }
}
