using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace SoRieng.Core.Security;

/// <summary>
/// Mã hoá file sao lưu .ddab. Tự viết định dạng (không gzip) để: kiểm tra liêm (HMAC) theo
/// dạng luồng, và ghi output raw không qua nén — DB SQLCipher gần như không nén được,
/// nén sẽ tốn thời gian mà không tiết kiệm.
///
/// Định dạng (41 byte header):
///   0..3   "DDAB"
///   4      version = 1
///   5..8   iterations (big-endian)
///   9..24  salt (16)                 — lấy trong Vault
///   25..40 iv (16)
///   41..   ciphertext
///   cuối   HMAC-SHA256 trên toàn bộ phần từ đầu đến trước tag
/// </summary>
public static class BackupCrypto
{
    public static readonly byte[] Magic = "DDAB"u8.ToArray();
    private const byte FormatVersion = 1;
    public const int Iterations = 120_000;
    /// <summary>
    /// The header is 4 magic + 1 version + 4 iterations + 16 salt + 16 IV = 41 bytes. The offsets
    /// used below (5, 9, 25) depend on this layout.
    /// </summary>
    private const int Header = 41;
    private const int Tag = 32;

    public sealed class WrongPasswordException : Exception
    {
        public WrongPasswordException() : base("Sai mật khẩu hoặc file sao lưu bị hỏng") { }
    }

    public static byte[] DeriveMaster(string password, byte[] salt, int iterations = Iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, Tag);

    /// <summary>Tách khoá mã hoá và khoá xác thực khỏi khoá chính (nguyên tắc tách khoá).</summary>
    private static byte[] Sub(byte[] master, string label) =>
        HMACSHA256.HashData(master, Encoding.ASCII.GetBytes(label));

    public static byte[] RandomBytes(int n) => RandomNumberGenerator.GetBytes(n);

    public static bool IsEncrypted(ReadOnlySpan<byte> head) =>
        head.Length >= 4 && head[..4].SequenceEqual(Magic);

    // ---- Mã hoá ----

    public static void Encrypt(Stream input, Stream output, byte[] master, byte[] salt, int iterations = Iterations)
    {
        // The enc key is the same for every backup from one vault, so a fresh random IV is what
        // keeps the CTR keystream from repeating.
        var iv = RandomBytes(16);

        var h = new byte[Header];
        Magic.CopyTo(h, 0);
        h[4] = FormatVersion;
        // Iterations and salt go into the header so Decrypt can re-derive the key from the file
        // alone, even if the Iterations constant changes.
        BinaryPrimitives.WriteInt32BigEndian(h.AsSpan(5), iterations);
        salt.CopyTo(h, 9);
        iv.CopyTo(h, 25);

        using var mac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, Sub(master, "mac"));
        output.Write(h);
        // The header is MACed too, so altering the salt, iterations or IV breaks the tag.
        mac.AppendData(h);

        var aes = new AesCtr(Sub(master, "enc"), iv);
        var buf = new byte[64 * 1024];
        int n;
        while ((n = input.Read(buf, 0, buf.Length)) > 0)
        {
            // Encryption happens in place before writing and MACing, so the tag covers the
            // ciphertext (encrypt-then-MAC).
            aes.Transform(buf.AsSpan(0, n));
            output.Write(buf, 0, n);
            mac.AppendData(buf, 0, n);
        }
        // The 32-byte tag is always the last part of the file; Decrypt finds it at total − 32.
        output.Write(mac.GetHashAndReset());
        output.Flush();
    }

    /// <summary>Salt+iter trong header — để mở đúng loại file mà không cần hỏi trước.</summary>
    public static (byte[] Salt, int Iterations) ReadHeader(Stream s)
    {
        var h = new byte[Header];
        s.ReadExactly(h);
        if (!IsEncrypted(h)) throw new InvalidDataException("Không phải file sao lưu mã hoá Sổ Riêng");
        return (h[9..25], BinaryPrimitives.ReadInt32BigEndian(h.AsSpan(5)));
    }

    /// <summary>
    /// Hai vòng: vòng 1 CHỈ xác thực HMAC và không ghi gì ra output (tránh để lại file rác khi
    /// nhập sai mật khẩu); vòng 2 mới giải mã.
    /// </summary>
    public static void Decrypt(string file, string password, Stream output)
    {
        byte[] salt;
        int iter;
        using (var head = File.OpenRead(file))
            (salt, iter) = ReadHeader(head);
        var master = DeriveMaster(password, salt, iter);

        var total = new FileInfo(file).Length;
        // A file shorter than 73 bytes (header plus tag) is reported the same way as a wrong
        // password.
        if (total < Header + Tag) throw new WrongPasswordException();

        // vòng 1: xác thực
        var tag = new byte[Tag];
        using (var fs = File.OpenRead(file))
        using (var mac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, Sub(master, "mac")))
        {
            // This hashes everything except the trailing tag, header included, matching what
            // Encrypt fed into the MAC.
            var toHash = total - Tag;
            var buf = new byte[64 * 1024];
            while (toHash > 0)
            {
                int n = fs.Read(buf, 0, (int)Math.Min(buf.Length, toHash));
                if (n <= 0) break;
                mac.AppendData(buf, 0, n);
                toHash -= n;
            }
            fs.ReadExactly(tag);
            if (!CryptographicOperations.FixedTimeEquals(mac.GetHashAndReset(), tag))
                throw new WrongPasswordException();
        }

        // vòng 2: giải mã
        using var fs2 = File.OpenRead(file);
        var hdr = new byte[Header];
        fs2.ReadExactly(hdr);
        var aes = new AesCtr(Sub(master, "enc"), hdr[25..Header]);
        // Ciphertext length = file length − 41 − 32.
        var remaining = total - Header - Tag;
        var b = new byte[64 * 1024];
        while (remaining > 0)
        {
            int n = fs2.Read(b, 0, (int)Math.Min(b.Length, remaining));
            if (n <= 0) break;
            aes.Transform(b.AsSpan(0, n));
            output.Write(b, 0, n);
            remaining -= n;
        }
        output.Flush();
    }

    /// <summary>Hash mật khẩu để so sánh — dùng cùng tham số PBKDF2, nhưng salt không phải khoá mã hoá.</summary>
    public static byte[] PasswordHash(string password, byte[] salt) =>
        DeriveMaster(password, salt, Iterations);

    /// <summary>AES-256-CTR tự làm trên AES-ECB (BCL .NET không có CTR).</summary>
    private sealed class AesCtr
    {
        private readonly Aes _aes;
        private readonly byte[] _counter;
        private readonly byte[] _block = new byte[16];
        /// <summary>
        /// Starting at 16 forces a keystream block to be generated on the first byte. The state
        /// carries across Transform calls, so chunk sizes do not affect the output.
        /// </summary>
        private int _used = 16;

        public AesCtr(byte[] key, byte[] iv)
        {
            _aes = Aes.Create();
            _aes.Key = key;
            _counter = (byte[])iv.Clone();
        }

        public void Transform(Span<byte> data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (_used == 16)
                {
                    // The keystream block is the ECB encryption of the counter, so encrypting and
                    // decrypting are the same XOR.
                    _aes.EncryptEcb(_counter, _block, PaddingMode.None);
                    // Increments the 16-byte counter as a big-endian number, carrying into the
                    // next byte while a byte wraps to 0.
                    for (int j = 15; j >= 0 && ++_counter[j] == 0; j--) { }
                    _used = 0;
                }
                data[i] ^= _block[_used++];
            }
        }
    }
}
