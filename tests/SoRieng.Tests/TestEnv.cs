using SoRieng.Core;
using SoRieng.Core.Platform;

namespace SoRieng.Tests;

/// <summary>A throwaway machine for one test: its own data folder and licence state files.</summary>
public sealed class TestPlatform : IPlatform, IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("sorieng-test-").FullName;
    public string DataDir => Path.Combine(Root, "data");
    public string HardwareId() => "TEST:" + Root;
    public IReadOnlyList<IStateStore> LicenseStores() =>
        [new FileStateStore(Path.Combine(Root, "state1")), new FileStateStore(Path.Combine(Root, "state2"))];
    public void Open(string pathOrUrl) { }
    public void Dispose() { try { Directory.Delete(Root, true); } catch { } }

    /// <summary>A session on this machine with its password set and the database open.</summary>
    public Session OpenSession(string password = "1234")
    {
        var s = new Session(this);
        s.CreatePassword(password);
        return s;
    }
}
