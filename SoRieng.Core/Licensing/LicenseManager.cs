using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SoRieng.Core.Data;
using SoRieng.Core.Platform;

namespace SoRieng.Core.Licensing;

/// <summary>
/// Owns this machine's entitlement. A license key unlocks it permanently; otherwise the machine gets
/// 60 days, and the trial clock starts at the machine's first launch. The record lives both in the
/// database and in the platform's state stores, so removing one copy does not reset it.
/// </summary>
public sealed class LicenseManager
{
    private const string TrialStartKey = "trial_start";
    private const string LicenseKeyKey = "license_key";

    private readonly IReadOnlyList<IStateStore> _stores;
    private readonly Seller _seller;
    private readonly byte[] _macKey;
    private readonly Func<long> _now;

    /// <summary>This machine's code, shown in Settings for ordering a key.</summary>
    public string MachineCode { get; }

    /// <summary>The current trial or license state.</summary>
    public License.State State { get; private set; }

    /// <summary>The verified license key (null when none verifies).</summary>
    public string? Key { get; private set; }

    /// <summary>When this machine's trial started.</summary>
    public long TrialStart { get; private set; }

    /// <summary>Whether keys can be checked, i.e. the seller's public key is embedded.</summary>
    public bool CanActivate => _seller.CanActivate;

    /// <summary>Raised after every refresh.</summary>
    public event Action? StateChanged;

    public LicenseManager(string hardwareId, IReadOnlyList<IStateStore> stores, Seller seller, Func<long>? now = null)
    {
        _stores = stores;
        _seller = seller;
        _now = now ?? (() => Clock.Now);
        MachineCode = License.MachineCode(hardwareId);
        // The MAC key is derived from the machine code, so a snapshot written on another machine
        // fails the check in Decode.
        _macKey = SHA256.HashData(Encoding.UTF8.GetBytes("SoRiengPC-state|" + MachineCode));
        State = Compute(null, null); // evaluate from the stores alone until a database attaches
    }

    /// <summary>A key must verify against this machine's code with the seller's public key.</summary>
    private bool Valid(string key) => !string.IsNullOrWhiteSpace(key) && License.Verify(_seller.PublicKey, MachineCode, key);

    private List<Snapshot> ReadAll() => _stores.Select(s => Decode(s.Read())).OfType<Snapshot>().ToList();

    /// <summary>Fold every surviving copy into the state, without letting a trial that already ran be gifted back.</summary>
    private License.State Compute(long? dbTrialStart, string? dbKey)
    {
        var snaps = ReadAll();
        long observed = _now();
        // Take the latest clock any copy has seen, so a clock set back still counts time already
        // passed.
        long lastSeen = License.EffectiveNow(observed, snaps.Select(s => s.LastSeen).DefaultIfEmpty(0).Max());
        // Accepting starts up to lastSeen rather than now keeps a start recorded under a later
        // clock. For example, start 100, lastSeen 200 and now 150 still yield 100.
        long trialStart = License.TrialStart(lastSeen, snaps.Select(s => (long?)s.TrialStart).Append(dbTrialStart).ToArray());
        // Use the first key that verifies, checking store copies, then the database, then the one
        // held in memory. If none verifies, Key becomes null.
        Key = snaps.Select(s => s.Key).Append(dbKey).Append(Key).FirstOrDefault(Valid);
        TrialStart = trialStart;
        var snap = new Snapshot(trialStart, lastSeen, Key);
        // Every store is rewritten each time, which restores a wiped copy and carries LastSeen
        // forward. Both store kinds swallow write failures.
        foreach (var store in _stores) store.Write(Encode(snap));
        return License.Evaluate(trialStart, lastSeen, Key is not null); // the monotonic time, not `now`
    }

    /// <summary>Re-read the clock and the state files and recompute, remembering anything new in the database.</summary>
    public void Refresh(Repo repo)
    {
        // A missing or unparsable setting counts as no database copy.
        var dbStart = long.TryParse(repo.Setting(TrialStartKey), out var v) ? v : (long?)null;
        State = Compute(dbStart, repo.Setting(LicenseKeyKey));
        // This is written after Compute, so the database receives the earliest start found in any
        // copy.
        repo.PutSetting(TrialStartKey, TrialStart.ToString());
        if (Key is not null) repo.PutSetting(LicenseKeyKey, Key);
        StateChanged?.Invoke();
    }

    /// <summary>Activate a key. Returns whether it was accepted.</summary>
    public bool Activate(Repo repo, string key)
    {
        // The key is only trimmed here. Verify normalizes it, so the key is stored as entered.
        var trimmed = key.Trim();
        if (!Valid(trimmed)) return false;
        // Hold the key in memory and save it before Refresh, so Compute finds it even if the store
        // reads miss it.
        Key = trimmed;
        repo.PutSetting(LicenseKeyKey, trimmed);
        Refresh(repo);
        return true;
    }

    private string Encode(Snapshot s)
    {
        // Base64 never contains '.', so Decode can split the text into exactly two parts.
        var payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(s));
        // Keyed by the machine, so one state file cannot be copied to another PC to lend it a clock or a key.
        return payload + "." + Convert.ToBase64String(HMACSHA256.HashData(_macKey, Encoding.ASCII.GetBytes(payload)));
    }

    private Snapshot? Decode(string? text)
    {
        // Empty, malformed, forged or undeserializable text all read as null, and ReadAll skips it
        // as a missing copy.
        try
        {
            if (string.IsNullOrEmpty(text)) return null;
            var parts = text.Trim().Split('.');
            if (parts.Length != 2) return null;
            var expected = Convert.FromBase64String(parts[1]);
            var actual = HMACSHA256.HashData(_macKey, Encoding.ASCII.GetBytes(parts[0]));
            if (!CryptographicOperations.FixedTimeEquals(actual, expected)) return null; // forged or another machine's
            return JsonSerializer.Deserialize<Snapshot>(Convert.FromBase64String(parts[0]));
        }
        catch { return null; }
    }

    /// <summary>What is stored. Serialized JSON forms are the format — do not reorder the fields.</summary>
    private sealed record Snapshot(long TrialStart, long LastSeen, string? Key);

}
