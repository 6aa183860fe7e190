/*
 * Chooses the platform backend once per process: Windows on Windows, Linux on every other OS.
 */
namespace SoRieng.Core.Platform;

public static class Platforms
{
    public static IPlatform Current { get; } = OperatingSystem.IsWindows() ? new WindowsPlatform() : new LinuxPlatform();
}
