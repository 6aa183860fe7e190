using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SoRieng.Core.Platform;

/// <summary>
/// The license state is kept in both the HKCU registry and a common-AppData file, so clearing either
/// one alone does not reset it.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsPlatform : IPlatform
{
    private const string RegKey = @"Software\ZenreRen\SoRieng";

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[]? buffer, uint size);

    /// <summary>SMBIOS system UUID, else the machine GUID, else the machine name. No network lookup.</summary>
    public string HardwareId()
    {
        // The source prefixes keep a UUID and a machine GUID from ever being the same input
        // string, so they never give the same machine code.
        var uuid = SmbiosUuid();
        if (uuid is not null) return "UUID:" + uuid;
        // Machine GUID: read the 64-bit view even from a 32-bit process.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        using var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return "GUID:" + (crypto?.GetValue("MachineGuid") as string ?? Environment.MachineName);
    }

    /// <summary>
    /// Raw SMBIOS structures via GetSystemFirmwareTable ('RSMB') — a direct call: no exec, no
    /// locale-dependent parsing. Null when the table is unavailable or holds no usable UUID.
    /// </summary>
    private static string? SmbiosUuid()
    {
        try
        {
            const uint rsmb = 0x52534D42;
            // A null buffer with size 0 asks for the required size. A result of zero means the
            // table is unavailable.
            uint size = GetSystemFirmwareTable(rsmb, 0, null, 0);
            if (size == 0) return null;
            var buf = new byte[size];
            if (GetSystemFirmwareTable(rsmb, 0, buf, size) == 0) return null;
            return ParseSmbiosUuid(buf);
        }
        catch { return null; }
    }

    /// <summary>
    /// Parse the SMBIOS table for the system (type 1) UUID, as hex of the raw bytes. All-zero, all-FF
    /// and known placeholder values count as none.
    /// internal so the parser is unit-testable with a synthetic table.
    /// </summary>
    internal static string? ParseSmbiosUuid(byte[] buf)
    {
        // The buffer starts with an 8-byte header whose dword at offset 4 is the table length, and
        // structures begin at offset 8. Clamping end to the buffer length stops a bad length from
        // reading past the buffer.
        int tlen = BitConverter.ToInt32(buf, 4);
        int p = 8, end = Math.Min(buf.Length, 8 + tlen);
        // Each structure needs at least its 4-byte header: type, length and handle.
        while (p + 4 <= end)
        {
            byte t = buf[p], l = buf[p + 1];
            if (l < 4) return null;     // malformed; next<=p would loop forever
            if (t == 1 && l >= 24 && p + 24 <= end) // the UUID field sits at offset 8, 16 bytes
            {
                var raw = buf[(p + 8)..(p + 24)];
                if (raw.All(b => b == 0) || raw.All(b => b == 0xFF)) return null;
                var h = Convert.ToHexString(raw);
                if (h == "03000200040005000006000700080009"   // placeholder UUIDs
                    || h == "00020003000400050006000700080009") return null;
                return h;
            }
            if (t == 127) break; // end-of-table
            int q = p + l; // skip formatted area + the string-set terminator
            while (q + 1 < end && (buf[q] != 0 || buf[q + 1] != 0)) q++;
            // Step past the double-zero terminator. If none is found, p passes end and the loop
            // stops.
            p = q + 2;
        }
        return null;
    }

    /// <summary>
    /// The two copies have different scopes: the registry value is per user, while the file is
    /// shared by all users of the machine.
    /// </summary>
    public IReadOnlyList<IStateStore> LicenseStores() =>
    [
        new RegistryStateStore(RegKey, "State"),
        new FileStateStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SoRieng", "state.dat")),
    ];

    /// <summary>State in an HKCU registry value.</summary>
    private sealed class RegistryStateStore : IStateStore
    {
        private readonly string _key, _name;
        public RegistryStateStore(string key, string name) { _key = key; _name = name; }
        /// <summary>
        /// A missing key, a missing value or a non-string value all read as null, the same as no
        /// copy.
        /// </summary>
        public string? Read() { try { using var k = Registry.CurrentUser.OpenSubKey(_key); return k?.GetValue(_name) as string; } catch { return null; } }
        public void Write(string value) { try { using var k = Registry.CurrentUser.CreateSubKey(_key)!; k.SetValue(_name, value); } catch { } }
    }

    public void Open(string pathOrUrl) => Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });

    public string DataDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoRieng", "Data");
}
