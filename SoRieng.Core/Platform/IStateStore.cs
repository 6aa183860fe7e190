namespace SoRieng.Core.Platform;

/// <summary>A storage slot holding a single string value.</summary>
public interface IStateStore
{
    /// <summary>
    /// Null means the slot holds no value.
    /// </summary>
    string? Read();
    void Write(string value);
}
