/*
 * Runs the program's own App on the Avalonia headless platform and walks the lock screen: first
 * password setup, the shell, locking with its automatic backup, and unlocking. The window and
 * MainViewModel share one Session, and MainViewModel.Content switches between LockViewModel and
 * ShellViewModel as the password steps succeed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SoRieng.Core;
using SoRieng.Desktop;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using SoRieng.Desktop.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SoRieng.Tests.HeadlessApp))]

namespace SoRieng.Tests;

/// <summary>The program's own App (resources, themes, ViewLocator) on the headless platform.</summary>
public static class HeadlessApp
{
    /// <summary>
    /// The assembly attribute above points the headless test runner at this type, which builds the
    /// App on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class LockTests
{
    [AvaloniaFact]
    public async Task FirstPasswordOpensTheShellAndLockAsksForItAgain()
    {
        using var m = new TestPlatform();
        using var session = new Session(m);
        AppState.Session = session;
        var main = new MainViewModel(session);
        var window = new MainWindow { DataContext = main };
        window.Show();
        // Ui.Owner is the window the app's dialogs open over.
        Ui.Owner = window;

        var first = Assert.IsType<LockViewModel>(main.Content);
        Assert.True(first.IsFirstRun);
        first.Password = "matkhau1";
        first.Confirm = "matkhau2";
        await first.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Hai lần nhập mật khẩu không khớp", first.Error);

        // A good password asks to confirm it was memorised, in a dialog over the main window.
        first.Confirm = "matkhau1";
        // Not awaited yet: the command waits until the dialog's button is clicked.
        var submit = first.SubmitCommand.ExecuteAsync(null);
        var dialog = Assert.Single(window.OwnedWindows);
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == "Tôi đã ghi nhớ")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await submit;

        var shell = Assert.IsType<ShellViewModel>(main.Content);
        Assert.Equal("Tổng quan", shell.SelectedPage.Title);
        Assert.StartsWith("Bản dùng thử: còn 60 ngày", shell.LicenseText);
        // Leaving Cài đặt, whose shop tab is shown first, puts the next page in at once.
        shell.SelectedPage = shell.More;
        // RunJobs drains the dispatcher queue so each page change is applied before the next step.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        shell.SelectedPage = shell.Pages[1];
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Single(window.GetLogicalDescendants().OfType<ProductsView>());
        // Set before locking, so the automatic backup goes into this folder.
        AppState.BackupDir = Path.Combine(m.Root, "backups");

        shell.LockCommand.Execute(null);
        var unlock = Assert.IsType<LockViewModel>(main.Content);
        Assert.True(unlock.IsUnlock);
        // Locking made the day's automatic backup.
        Assert.Single(Directory.GetFiles(Path.Combine(m.Root, "backups")));
        unlock.Password = "sai mat khau";
        await unlock.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Sai mật khẩu", unlock.Error);
        // A wrong password also clears the field.
        Assert.Equal("", unlock.Password);

        unlock.Password = "matkhau1";
        await unlock.SubmitCommand.ExecuteAsync(null);
        Assert.IsType<ShellViewModel>(main.Content);
        window.Close();
    }
}
