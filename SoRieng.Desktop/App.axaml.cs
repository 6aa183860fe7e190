/*
 * Sets up the Avalonia application. It fixes the vi-VN culture, loads the XAML and registers a
 * view locator. At desktop startup it reuses or creates the shared session, builds the main window
 * around a MainViewModel, and backs up and disposes the session on shutdown. ViewLocator turns
 * each ViewModelBase into a view found by name.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.Templates;
using SoRieng.Desktop.ViewModels;
using SoRieng.Desktop.Views;
using SoRieng.Desktop.Services;
using SoRieng.Core;
using SoRieng.Core.Platform;

namespace SoRieng.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        // Cố định vi-VN để mọi parse/định dạng số & ngày nhất quán trên
        // mọi máy
        var vi = new CultureInfo("vi-VN");
        // The Default properties cover threads created later, while the CurrentCulture lines cover
        // the thread already running here.
        CultureInfo.DefaultThreadCurrentCulture = vi;
        CultureInfo.DefaultThreadCurrentUICulture = vi;
        CultureInfo.CurrentCulture = vi;
        CultureInfo.CurrentUICulture = vi;

        AvaloniaXamlLoader.Load(this);

        // Convention ViewLocator thay vì gắn View vào từng ViewModel
        DataTemplates.Add(new ViewLocator());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // A session set earlier is kept, so only a missing one is created.
            if (AppState.Session == null)
            {
                AppState.Session = new Session(Platforms.Current);
            }
            var window = new MainWindow
            {
                DataContext = new MainViewModel(AppState.Session),
            };
            Ui.Owner = window;
            desktop.MainWindow = window;

            // Backup lần cuối khi đóng app
            desktop.ShutdownRequested += (_, _) =>
            {
                AppState.TryAutoBackup();
                AppState.Session.Dispose();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>
/// Locate View theo convention: ViewModel → View cùng tên trong namespace Views.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control Build(object? data)
    {
        // For example, SoRieng.Desktop.ViewModels.ExpenseCategoriesViewModel becomes
        // SoRieng.Desktop.Views.ExpenseCategoriesView.
        var viewName = data!.GetType().FullName!
            .Replace(".ViewModels.", ".Views.")
            .Replace("ViewModel", "View");
        // A name without an assembly is looked up only in the calling assembly and the core
        // library, so views must live in this assembly.
        var type = Type.GetType(viewName);
        if (type == null)
        {
            // A missing view shows the name that was looked up instead of throwing.
            return new TextBlock { Text = "Chưa có giao diện: " + viewName };
        }
        return (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data)
    {
        return data is ViewModels.ViewModelBase;
    }
}
