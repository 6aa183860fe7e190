using System.Security.Cryptography;
using System.Text;

namespace SoRieng.Core.Licensing;

/// <summary>
/// Machine-bound license keys: the seller signs this machine's code, and activation verifies that
/// signature with the seller's public key.
/// </summary>
public static class License
{
    /// <summary>The brand signed together with the machine code (<see cref="MachineCode"/>).</summary>
    public const string PcPrefix = "SRW1";

    /// <summary>Trial days per machine since its first launch.</summary>
    public const int TrialDays = 60;

    private const long Day = 86400000L;
    private const string Alpha = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// 64 signature bytes are 512 bits. At 5 bits per character that needs 103 characters, or 515
    /// bits.
    /// </summary>
    private static readonly int KeyChars = 103;
    private const int SigBytes = 64;

    /// <summary>This machine's code: the first 10 base32 chars of SHA-256(salt|hardwareId), as XXXXX-XXXXX.</summary>
    public static string MachineCode(string hardwareId, string salt = "SoRiengPC")
    {
        // SHA-256 gives 32 bytes, which is 52 base32 characters. Only the first 10 (50 bits) are
        // kept, shown as two groups of five.
        var code = Base32(SHA256.HashData(Encoding.UTF8.GetBytes(salt + "|" + hardwareId)))[..10];
        return code[..5] + "-" + code[5..];
    }

    /// <summary>Upper-case and keep only characters of the key alphabet.</summary>
    public static string Normalize(string s) => new(s.ToUpperInvariant().Where(c => Alpha.Contains(c)).ToArray());

    // ECDSA over SHA-256 with the seller's public key (base64 SubjectPublicKeyInfo); signatures are raw r||s.
    private static byte[] Message(string prefix, string code) => Encoding.UTF8.GetBytes(prefix + "|" + Normalize(code));

    /// <summary>Verify a seller signature over (prefix, code). The prefix is signed too, so a key for one brand does not pass for another.</summary>
    public static bool Verify(string publicKeyB64, string code, string key, string prefix = PcPrefix)
    {
        try
        {
            // Normalizing first lets a key be typed with dashes, spaces or lower case.
            key = Normalize(key);
            if (key.Length != KeyChars || string.IsNullOrWhiteSpace(publicKeyB64)) return false;
            // 103 characters decode to exactly 64 whole bytes. The 3 spare padding bits are
            // dropped.
            var sig = Unbase32(key)[..SigBytes];
            using var ik = ECDsa.Create();
            // Whitespace is stripped, so a public key pasted across several lines still decodes.
            ik.ImportSubjectPublicKeyInfo(Convert.FromBase64String(new string(publicKeyB64.Where(c => !char.IsWhiteSpace(c)).ToArray())), out _);
            return ik.VerifyData(Message(prefix, code), sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch { return false; }
    }

    /// <summary>The key: the signature in base32, grouped by five.</summary>
    public static string Sign(ECDsa privateKey, string code, string prefix = PcPrefix)
    {
        var sig = privateKey.SignData(Message(prefix, code), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The 103 characters become 20 groups of five plus one group of three.
        return string.Join("-", Base32(sig).Chunk(5).Select(c => new string(c)));
    }

    /// <summary>The earliest saved start in (0, now], else now — so neither a wound-back clock nor
    /// a wiped copy restarts the trial.</summary>
    public static long TrialStart(long now, params long?[] saved) =>
        saved.Where(v => v.HasValue && v.Value > 0 && v.Value <= now).Select(v => v!.Value).DefaultIfEmpty(now).Min();

    /// <summary>Move the effective clock up to the latest reading, so winding the clock back gains nothing.</summary>
    public static long EffectiveNow(long now, long lastSeen) => Math.Max(now, lastSeen);

    public static State Evaluate(long trialStart, long now, bool licensed)
    {
        // Licensed wins regardless of dates and reports 0 days left.
        if (licensed) return new(Status.Licensed, 0);
        long left = trialStart + (long)TrialDays * Day - now;
        // Days left round up: 1 ms left shows 1 day, and exactly 60 days left shows 60. At zero or
        // below the trial is over.
        return left <= 0 ? new(Status.Expired, 0) : new(Status.Trial, (int)((left + Day - 1) / Day));
    }

    /// <summary><see cref="Status.Trial"/> and <see cref="Status.Licensed"/> can write; <see cref="Status.Expired"/> cannot.</summary>
    public sealed record State(Status Status, int DaysLeft)
    {
        public bool CanWrite => Status != Status.Expired;
    }

    /// <summary>The launch price until <paramref name="launchUntil"/> (epoch-ms, 0 = no end), then the list price when one is set.</summary>
    public static long CurrentPrice(long now, long launchPrice, long listPrice, long launchUntil) =>
        launchUntil != 0L && now >= launchUntil && listPrice > 0L ? listPrice : launchPrice;

    /// <summary>
    /// Bits are taken most significant first, 5 per character. A final partial group is padded with
    /// zero bits on the right. Empty input gives an empty string.
    /// </summary>
    public static string Base32(ReadOnlySpan<byte> data)
    {
        StringBuilder? sb = null;
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5) { (sb ??= new()).Append(Alpha[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) (sb ??= new()).Append(Alpha[(buffer << (5 - bits)) & 31]);
        return sb?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// This is the inverse of Base32 for normalized input only, since every character must be in
    /// Alpha. Trailing bits that do not fill a byte are dropped.
    /// </summary>
    private static byte[] Unbase32(string s)
    {
        var list = new List<byte>(64);
        int buffer = 0, bits = 0;
        foreach (var c in s)
        {
            buffer = (buffer << 5) | Alpha.IndexOf(c); bits += 5;
            if (bits >= 8) { list.Add((byte)((buffer >> (bits - 8)) & 0xFF)); bits -= 8; }
        }
        return [.. list];
    }

    /// <summary>Where this machine stands: in its trial, past it, or licensed.</summary>
    public enum Status { Trial, Expired, Licensed }
}
