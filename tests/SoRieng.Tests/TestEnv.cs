using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SoRieng.Core;
using SoRieng.Core.Platform;
using Xunit;

// The desktop keeps the open session in the static AppState, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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

public static class Dialogs
{
    /// <summary>A shown window that dialogs open over, as the main window does.</summary>
    public static Window Owner()
    {
        var w = new Window();
        w.Show();
        return SoRieng.Desktop.Services.Ui.Owner = w;
    }

    /// <summary>The text of the newest box open over the owner; closes it.</summary>
    public static string Read(Window owner)
    {
        var box = owner.OwnedWindows[^1];
        var text = box.GetLogicalDescendants().OfType<TextBlock>().First().Text!;
        box.Close();
        return text;
    }

    /// <summary>Clicks the button with this text in the one dialog open over <paramref name="owner"/>.</summary>
    public static void Click(Window owner, string button) =>
        Assert.Single(owner.OwnedWindows).GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == button)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Answers the one dialog a running command shows with this button and returns its text.</summary>
    public static string Answer(Window owner, string button)
    {
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var text = Text(owner);
        Click(owner, button);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return text;
    }

    /// <summary>The texts shown in the one dialog open over <paramref name="owner"/>.</summary>
    public static string Text(Window owner) =>
        string.Join("\n", Assert.Single(owner.OwnedWindows).GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
}
