using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SoRieng.Core.IO;
using SoRieng.Desktop.ViewModels;

namespace SoRieng.Desktop.Services;

/// <summary>Hộp thoại, hỏi xác nhận, chọn file, clipboard — mọi cửa sổ con mở trên <see cref="Owner"/>.</summary>
public static class Ui
{
    /// <summary>
    /// Must be set before any method here runs; every one dereferences it with !.
    /// </summary>
    public static Window? Owner { get; set; }

    // The program writes backups as Backup.Ext ("Sao lưu ngay") and as .ddauto ("Sao lưu ra file…").
    public static readonly FilePickerFileType BackupType = new("Bản sao lưu") { Patterns = ["*" + Backup.Ext, "*.ddauto"] };
    public static readonly FilePickerFileType CsvType = new("CSV") { Patterns = ["*.csv"], MimeTypes = ["text/csv"] };
    public static readonly FilePickerFileType ImageType = FilePickerFileTypes.ImageAll;
    public static readonly FilePickerFileType PdfType = FilePickerFileTypes.Pdf;

    /// <summary>Mở view của hộp thoại (qua ViewLocator) trong cửa sổ modal; trả về giá trị truyền cho Close.</summary>
    public static async Task<object?> ShowDialog(DialogViewModel vm)
    {
        // Stays null when the window closes without CloseRequested, for example by its own X.
        object? result = null;
        var win = new Window
        {
            Title = vm.Title,
            Width = vm.Width,
            MaxHeight = Owner!.Bounds.Height,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Padding = new Thickness(20),
            Content = vm,
        };
        vm.CloseRequested = r => { result = r; win.Close(); };
        await win.ShowDialog(Owner);
        return result;
    }

    public static Task<bool> Confirm(string message, string okText = "Đồng ý", bool danger = false, string title = "Xác nhận")
        => Ask(title, message, okText, "Huỷ", danger);

    public static Task Info(string message, string title = "Sổ Riêng") => Ask(title, message, "OK", null, false);

    /// <summary>Chạy việc; lỗi → báo nội dung lỗi và trả false.</summary>
    public static async Task<bool> Run(Action work)
    {
        // Catches only what work throws before it returns, so pass synchronous work.
        try
        {
            work();
            return true;
        }
        catch (Exception e)
        {
            await Info(e.Message, "Lỗi");
            return false;
        }
    }

    private static Task<bool> Ask(string title, string message, string okText, string? cancelText, bool danger)
    {
        // IsDefault makes Enter press OK. The cancel button's IsCancel maps Escape to false.
        var ok = new Button { Content = okText, IsDefault = true };
        if (danger)
        {
            ok.Background = (IBrush?)Application.Current!.FindResource("AccentBrush");
            ok.Foreground = Brushes.White;
        }
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(ok);
        var win = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 16,
                Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, buttons },
            },
        };
        ok.Click += (_, _) => win.Close(true);
        // Info passes null here, so it shows only OK and ignores the result.
        if (cancelText != null)
        {
            var cancel = new Button { Content = cancelText, IsCancel = true };
            cancel.Click += (_, _) => win.Close(false);
            buttons.Children.Add(cancel);
        }
        // Closing with the window's own X gives false.
        return win.ShowDialog<bool>(Owner!);
    }

    public static async Task<string?> PickOpenFile(string title, FilePickerFileType type)
    {
        var files = await Owner!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = title, FileTypeFilter = [type] });
        // Null means the picker was cancelled or the file has no local path.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public static async Task<string?> PickSaveFile(string title, string suggestedName, FilePickerFileType type)
    {
        var file = await Owner!.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title, SuggestedFileName = suggestedName, FileTypeChoices = [type],
        });
        // Null for a cancelled dialog or a location without a local path.
        return file?.TryGetLocalPath();
    }

    public static async Task<string?> PickFolder(string title)
    {
        var dirs = await Owner!.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        return dirs.Count > 0 ? dirs[0].TryGetLocalPath() : null;
    }

    /// <summary>
    /// Clipboard! assumes the owner window provides a clipboard.
    /// </summary>
    public static Task CopyText(string text) => Owner!.Clipboard!.SetTextAsync(text);
}
