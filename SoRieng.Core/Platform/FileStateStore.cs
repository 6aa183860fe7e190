namespace SoRieng.Core.Platform;

/// <summary>A single-value state file. Best-effort: read and write failures are swallowed.</summary>
public sealed class FileStateStore : IStateStore
{
    private readonly string _path;
    public FileStateStore(string path) => _path = path;
    public string? Read() { try { return File.Exists(_path) ? File.ReadAllText(_path) : null; } catch { return null; } }
    /// <summary>
    /// Create the directory first, because WriteAllText does not create missing folders. The path
    /// must include a directory part.
    /// </summary>
    public void Write(string value) { try { System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_path)!); File.WriteAllText(_path, value); } catch { } }
}
