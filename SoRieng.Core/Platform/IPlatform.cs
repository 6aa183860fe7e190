using System.Collections.Generic;

namespace SoRieng.Core.Platform;

/// <summary>OS primitives only — the one place core may differ by platform.</summary>
public interface IPlatform
{
    /// <summary>The folder holding the application data.</summary>
    string DataDir { get; }

    /// <summary>A stable per-machine identity.</summary>
    string HardwareId();

    /// <summary>Storage slots for the license state.</summary>
    IReadOnlyList<IStateStore> LicenseStores();

    /// <summary>Open a URL or local file with the OS handler.</summary>
    void Open(string pathOrUrl);
}
