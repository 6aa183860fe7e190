using SoRieng.Core.Data;
namespace SoRieng.Desktop.ViewModels;

/// <summary>One line of the operating statement; indented lines are prefixed with spaces.</summary>
public sealed record PnlLine(string Label, long Amount, bool Total = false, int Indent = 0)
{
    /// <summary>
    /// Any positive Indent adds the same four spaces; zero or negative adds none.
    /// </summary>
    public string Text => (Indent > 0 ? "    " : "") + Label;
}

public sealed record MonthRow(string Month, Summary S);
public sealed record NamedAmount(string Name, string Qty, long Amount, long Profit);
