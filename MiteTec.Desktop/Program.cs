/*
 * Entry point: runs the Velopack startup hook, opens the settings store, and takes an exclusive
 * lock file to detect a second instance. Lock failures are recorded in StartupMessage and
 * AlreadyRunning for the main window. The UI then starts either way, and the lock is held until it
 * exits.
 */
using Avalonia;
using MiteTec.Core;
using Velopack;

namespace MiteTec.Desktop;

internal static class Program
{
    internal static string? StartupMessage { get; private set; }
    internal static bool AlreadyRunning { get; private set; }
    internal static SettingsStore Store { get; private set; } = null!;

    [STAThread]
    public static void Main(string[] args)
    {
        // Auto-apply is off, so a pending update is installed only through ApplyAfterExit.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();
        var environmentDirectory = Environment.GetEnvironmentVariable("MYFOREVER_MANAGER_STATE_DIR");
        // A blank or unset environment variable passes null, leaving the store to choose its own
        // directory.
        Store = new SettingsStore(string.IsNullOrWhiteSpace(environmentDirectory) ? null : environmentDirectory);
        FileStream? instanceLock = null;
        try
        {
            Directory.CreateDirectory(Store.DirectoryPath);
            // FileShare.None makes a second process opening the same file fail with IOException.
            instanceLock = new FileStream(
                Path.Combine(Store.DirectoryPath, "desktop.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException)
        {
            // The IOException may come from a running instance or from a disk problem, so the
            // message covers both cases.
            AlreadyRunning = true;
            StartupMessage = "程序可能已经运行，或设置目录暂时无法访问。请先检查任务栏 / Dock；"
                             + "若没有运行中的管理器，请检查磁盘空间和设置目录权限。";
        }
        catch (Exception exception)
        {
            // Other failures, such as missing permissions, set only the message and leave
            // AlreadyRunning false.
            StartupMessage = "无法打开程序设置目录。请确认当前账户有写入权限。\n" + exception.Message;
        }

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Releasing the lock only after the UI loop returns keeps other instances out for the
            // whole session.
            instanceLock?.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ManagerApp>().UsePlatformDetect();
}
