/*
 * Tests the settings page view model (MoreViewModel) on a headless window: shop details and logo,
 * licence key entry, backup and restore, CSV templates and import, password change, and the
 * bindings of MoreView. Picks replaces the window's storage provider with a DispatchProxy that
 * answers each picker with the next queued path, and Said answers the message dialog a command
 * shows before awaiting it. Each test therefore queues its paths before starting a command that
 * opens a picker.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SoRieng.Core;
using SoRieng.Core.Licensing;
using SoRieng.Desktop.Services;
using SoRieng.Desktop.ViewModels;
using SoRieng.Desktop.Views;
using Xunit;

namespace SoRieng.Tests;

/// <summary>Stands in for the file pickers of a window: each one answers with the next path queued.</summary>
public class Picks : DispatchProxy
{
    /// <summary>
    /// Shared by every proxy and every test; a picker call with the queue empty throws from
    /// Dequeue.
    /// </summary>
    public static readonly Queue<string> Next = new();
    /// <summary>
    /// The path this instance reports when it stands for a file or folder.
    /// </summary>
    private string? _path;

    /// <summary>Gives the window these pickers (headless windows have none).</summary>
    public static void Install(TopLevel window) => typeof(TopLevel)
        .GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, Create<IStorageProvider, Picks>());

    /// <summary>
    /// Builds a proxy implementing T and gives it the path; the cast goes through object because
    /// Create returns the interface type.
    /// </summary>
    private static T Item<T>(string path) where T : class
    {
        var item = Create<T, Picks>();
        ((Picks)(object)item)._path = path;
        return item;
    }

    /// <summary>
    /// Answers by method name: Path becomes a Uri of the stored path, the three pickers wrap the
    /// next queued path in a new item, and every other member returns null.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_Path" => new Uri(_path!),
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Item<IStorageFile>(Next.Dequeue())]),
        "SaveFilePickerAsync" => Task.FromResult<IStorageFile?>(Item<IStorageFile>(Next.Dequeue())),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>([Item<IStorageFolder>(Next.Dequeue())]),
        _ => null,
    };
}

public class MoreViewModelTests
{
    /// <summary>
    /// Sets the session, shows a window with the fake pickers as Ui.Owner and opens a shell on its
    /// More page.
    /// </summary>
    private static (MoreViewModel Vm, ShellViewModel Shell, Window Window) Open(Session session)
    {
        AppState.Session = session;
        var window = new Window();
        Picks.Install(window);
        window.Show();
        Ui.Owner = window;
        var shell = new ShellViewModel(session);
        shell.SelectedPage = shell.More;
        return (shell.More, shell, window);
    }

    /// <summary>Answers the message a running command shows, waits for the command and returns the message.</summary>
    private static async Task<string> Said(Window window, Task command)
    {
        var text = Dialogs.Text(window);
        Dialogs.Click(window, "OK");
        await command;
        return text[..^"\nOK".Length];
    }

    [AvaloniaFact]
    public async Task ShopDetailsAndLogoAreSaved()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        var (vm, shell, window) = Open(session);

        // A name of only a space is refused.
        vm.ShopName = " ";
        Assert.Equal("Nhập tên cửa hàng", await Said(window, vm.SaveShopCommand.ExecuteAsync(null)));

        vm.ShopName = "Cửa hàng Minh An";
        vm.ShopBank = vm.Banks[4];
        vm.BankAccount = "0123456789";
        // The holder is saved in upper case, as the assertion below shows.
        vm.BankHolder = "nguyen van an";
        vm.InvoiceNote = "Hẹn gặp lại";
        var logo = Path.Combine(m.Root, "logo.png");
        // The bytes are only content to copy; the test checks that the stored image file exists.
        File.WriteAllBytes(logo, [1, 2, 3]);
        Picks.Next.Enqueue(logo);
        await vm.PickLogoCommand.ExecuteAsync(null);
        Assert.Equal("Đã lưu thông tin cửa hàng", await Said(window, vm.SaveShopCommand.ExecuteAsync(null)));

        var shop = session.Repo!.ShopInfo();
        Assert.Equal(("Cửa hàng Minh An", vm.Banks[4].Bin, "NGUYEN VAN AN", "Hẹn gặp lại"),
            (shop.Name, shop.BankBin, shop.BankHolder, shop.InvoiceNote));
        Assert.True(File.Exists(session.ImageFile(shop.Logo)));
        Assert.Equal("Cửa hàng Minh An", shell.ShopName);

        // "Bỏ logo" takes effect when the details are saved again.
        vm.ClearLogoCommand.Execute(null);
        await Said(window, vm.SaveShopCommand.ExecuteAsync(null));
        Assert.Equal("", session.Repo!.ShopInfo().Logo);
    }

    [AvaloniaFact]
    public async Task AMadeUpKeyIsRefused()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        var (vm, _, window) = Open(session);

        vm.KeyInput = "ABCDE-FGHIJ-KLMNO-PQRST";
        var activate = vm.ActivateCommand.ExecuteAsync(null);
        // The refusal dialog carries this title.
        Assert.Equal("Key không hợp lệ", Assert.Single(window.OwnedWindows).Title);
        await Said(window, activate);
        Assert.False(vm.IsLicensed);
        Assert.Equal(License.Status.Trial, session.License.State.Status);
    }

    [AvaloniaFact]
    public async Task BackupNowThenRestoreKeepsThisMachinesPassword()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession("1234");
        var (vm, _, window) = Open(session);
        // The shop name is Trước before the backup and Sau after it, so the restored name shows
        // which data came back.
        session.Repo!.SaveShopInfo(session.Repo.ShopInfo() with { Name = "Trước" });

        var folder = Directory.CreateDirectory(Path.Combine(m.Root, "usb")).FullName;
        Picks.Next.Enqueue(folder);
        await vm.PickBackupDirCommand.ExecuteAsync(null);
        Assert.Equal(folder, vm.BackupDir);
        var said = await Said(window, vm.BackupNowCommand.ExecuteAsync(null));
        var file = Assert.Single(Directory.GetFiles(folder));
        // The file name holds eight digits, an underscore and six digits, with the .mideren
        // extension.
        Assert.Matches(@"SoRieng_backup_\d{8}_\d{6}\.mideren$", file);
        Assert.StartsWith("Đã sao lưu:\n" + file, said);
        Assert.StartsWith("Lần sao lưu gần nhất: ", vm.LastBackup);

        session.Repo!.SaveShopInfo(session.Repo.ShopInfo() with { Name = "Sau" });
        session.ChangePassword("1234", "matkhau-moi");

        vm.RestorePassword = "sai";
        Picks.Next.Enqueue(file);
        var restore = vm.RestoreCommand.ExecuteAsync(null);
        // Restore first asks for confirmation; this clicks its Khôi phục button before the result
        // message is answered.
        Dialogs.Click(window, "Khôi phục");
        Assert.StartsWith("Sai mật khẩu của file sao lưu", await Said(window, restore));

        vm.RestorePassword = "1234";
        Picks.Next.Enqueue(file);
        restore = vm.RestoreCommand.ExecuteAsync(null);
        Dialogs.Click(window, "Khôi phục");
        Assert.StartsWith("Khôi phục xong", await Said(window, restore));
        // The restore brings back the backed-up data, yet the password changed after the backup
        // still unlocks.
        Assert.Equal("Trước", session.Repo!.ShopInfo().Name);
        session.Lock();
        Assert.True(session.Unlock("matkhau-moi"));
    }

    [AvaloniaFact]
    public async Task TheThreeTemplatesImport()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        var (vm, _, window) = Open(session);

        // The templates are saved to these paths through the save picker, then imported from them
        // in the same order.
        string[] names = ["mau_sanpham.csv", "mau_phieu.csv", "mau_chiphi.csv"];
        foreach (var name in names) Picks.Next.Enqueue(Path.Combine(m.Root, name));
        await Said(window, vm.TemplateProductsCommand.ExecuteAsync(null));
        await Said(window, vm.TemplateVouchersCommand.ExecuteAsync(null));
        await Said(window, vm.TemplateExpensesCommand.ExecuteAsync(null));

        var reports = new List<string>();
        foreach (var name in names)
        {
            Picks.Next.Enqueue(Path.Combine(m.Root, name));
            await vm.ImportCsvCommand.ExecuteAsync(null);
            reports.Add(vm.ImportResult);
        }
        Assert.Equal("mau_sanpham.csv\nSản phẩm: thêm 2", reports[0]);
        // Importing the vouchers also creates product HMI-7IN, reported as one warning.
        Assert.Equal("mau_phieu.csv\nPhiếu: thêm 2, 1 cảnh báo/lỗi\nPhiếu N2610-001: tạo mới sản phẩm HMI-7IN", reports[1]);
        Assert.Equal("mau_chiphi.csv\nChi phí: thêm 2", reports[2]);
        Assert.Equal(2, session.Repo!.VoucherRows().Count());
    }

    [AvaloniaFact]
    public async Task PasswordChangeNeedsTheCurrentOneAndAMatchingRepeat()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession("1234");
        var (vm, _, window) = Open(session);
        session.Repo!.SaveShopInfo(session.Repo.ShopInfo() with { Name = "Giữ nguyên" });

        (vm.OldPassword, vm.NewPassword, vm.NewPassword2) = ("1234", "moi-5678", "moi-9999");
        // A repeat that does not match is refused.
        Assert.Equal("Mật khẩu nhập lại không khớp", await Said(window, vm.ChangePasswordCommand.ExecuteAsync(null)));
        (vm.OldPassword, vm.NewPassword2) = ("sai", "moi-5678");
        // A matching repeat with a wrong current password is refused.
        Assert.Equal("Mật khẩu hiện tại không đúng", await Said(window, vm.ChangePasswordCommand.ExecuteAsync(null)));
        vm.OldPassword = "1234";
        Assert.StartsWith("Đã đổi mật khẩu", await Said(window, vm.ChangePasswordCommand.ExecuteAsync(null)));

        session.Lock();
        Assert.False(session.Unlock("1234"));
        Assert.True(session.Unlock("moi-5678"));
        // Changing the password keeps the data.
        Assert.Equal("Giữ nguyên", session.Repo!.ShopInfo().Name);
    }

    [AvaloniaFact]
    public void EveryBindingOfTheViewFindsItsMember()
    {
        using var m = new TestPlatform();
        using var session = m.OpenSession();
        var (vm, _, window) = Open(session);
        // Binding warnings are collected through Logger.Sink while the view is shown, and the sink
        // is reset to null afterwards.
        var errors = new BindingErrors();
        Logger.Sink = errors;
        window.Content = new MoreView { DataContext = vm };
        // The loop steps by one from ShopTab to AboutTab, selecting each tab and running the
        // dispatcher so its content is built and its bindings resolve.
        for (var tab = MoreViewModel.ShopTab; tab <= MoreViewModel.AboutTab; tab++)
        {
            vm.SelectedTab = tab;
            Dispatcher.UIThread.RunJobs();
        }
        Logger.Sink = null;
        Assert.Empty(errors.Messages);
    }

    private sealed class BindingErrors : ILogSink
    {
        public readonly List<string> Messages = [];
        /// <summary>
        /// Only warnings and errors from the Binding area reach Log.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => area == LogArea.Binding && level >= LogEventLevel.Warning;
        public void Log(LogEventLevel level, string area, object? source, string template) => Messages.Add(template);
        /// <summary>
        /// The template is kept with its values appended, so the failure output shows the details.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string template, params object?[] values) =>
            Messages.Add(template + ": " + string.Join(", ", values));
    }
}
