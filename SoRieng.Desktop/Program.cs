/*
 * Starts the desktop app: it configures App with platform detection, the Inter font and trace
 * logging, then runs the classic desktop lifetime that App expects.
 */
using System;
using Avalonia;

namespace SoRieng.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
