using System.Diagnostics;

namespace SoRieng.Core.Platform;

/// <summary>Linux backends: XDG data directory, file state stores, xdg-open.</summary>
public sealed class LinuxPlatform : IPlatform
{
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public string DataDir { get; }

    public LinuxPlatform()
    {
        var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // An empty XDG_DATA_HOME counts as unset, as the XDG spec says.
        DataDir = Path.Combine(!string.IsNullOrEmpty(xdg) ? xdg : Path.Combine(Home, ".local", "share"), "sorieng");
    }

    /// <summary>
    /// Upper-casing and dropping dashes give the same id however the file formats it. An empty or
    /// unreadable file falls through to the next source.
    /// </summary>
    public string HardwareId()
    {
        // The machine-id files back up the product UUID when it is unreadable; the hostname is the last resort.
        foreach (var (prefix, path) in new[]
        {
            ("UUID:", "/sys/class/dmi/id/product_uuid"),
            ("MID:", "/etc/machine-id"),
            ("MID:", "/var/lib/dbus/machine-id"),
        })
            try { var v = File.ReadAllText(path).Trim(); if (v.Length > 0) return prefix + v.ToUpperInvariant().Replace("-", ""); } catch { }
        return "HOST:" + Environment.MachineName;
    }

    public IReadOnlyList<IStateStore> LicenseStores() =>
    [
        new FileStateStore(Path.Combine(Home, ".config", "sorieng", "state")),
        new FileStateStore(Path.Combine(Home, ".cache", ".sorieng-state")),
    ];

    public void Open(string pathOrUrl)
    {
        // xdg-open is run directly, with the path or URL as its one argument, spaces and all.
        Process.Start(new ProcessStartInfo("xdg-open", [pathOrUrl]) { UseShellExecute = false });
    }
}
