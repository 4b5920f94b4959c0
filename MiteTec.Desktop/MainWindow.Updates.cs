/*
 * Handles updates to the manager application itself, alongside the addon updates.
 * InitializeManagerUpdates creates the backend and the ManagerAppUpdates tracker once; on
 * platforms without support both stay null. ManagerUpdatesPanel builds the footer shown on both
 * screens, and its controls are stored in fields, so the latest built panel is the one refreshed.
 * CheckManagerAsync runs one check-and-download at a time. CloseManagerUpdates sets managerClosed,
 * which stops later refreshes.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MiteTec.Core;

namespace MiteTec.Desktop;

public sealed partial class MainWindow
{
    private void InitializeManagerUpdates()
    {
        // Where no manager installer exists (Linux), the backend throws by design; the window then
        // runs without self-update and managerUpdates stays null.
        try { managerBackend = new ManagerAppUpdateBackend(); }
        catch (PlatformNotSupportedException) { return; }
        managerUpdates = new ManagerAppUpdates(managerBackend);
        // Post marshals each change notice to the UI thread, and the managerClosed check skips
        // refreshes once the window has closed.
        managerUpdates.Changed += () => Dispatcher.UIThread.Post(() => { if (!managerClosed) RefreshManagerUpdates(); });
    }

    private Control ManagerUpdatesPanel()
    {
        var automaticManager = new CheckBox
        {
            Content = "自动更新客户端",
            IsChecked = settings.AutoUpdateManager,
            FontSize = 12,
            MinHeight = 26,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(automaticManager, "自动更新管理器自身");
        // Saves the new value, and on a failed save reverts both the setting and the box. Turning
        // it off cancels an in-flight check; turning it on checks right away.
        automaticManager.IsCheckedChanged += async (_, _) =>
        {
            bool previous = settings.AutoUpdateManager;
            // The equality test also absorbs the revert below, which sets IsChecked back to the
            // value already in settings.
            if (previous == (automaticManager.IsChecked == true)) return;
            settings.AutoUpdateManager = automaticManager.IsChecked == true;
            try { store.Save(settings); }
            catch
            {
                settings.AutoUpdateManager = previous;
                automaticManager.IsChecked = previous;
                managerNotice.Text = "客户端更新选项未保存。";
                return;
            }
            if (!settings.AutoUpdateManager) managerCancellation?.Cancel();
            else await CheckManagerAsync(true);
            RefreshManagerUpdates();
        };
        managerNotice = new TextBlock
        {
            Text = "",
            FontSize = 12,
            Foreground = Muted,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        managerCheck = MakeButton("检查客户端", () => CheckManagerAsync(false), compact: true);
        // Sets restartManager and closes; OnClosing reads the flag when it hands off to the
        // updater.
        managerRestart = MakeButton("重启更新", () => { restartManager = true; Close(); return Task.CompletedTask; }, true, true);

        var notice = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        notice.Children.Add(automaticManager);
        Grid.SetColumn(managerNotice, 1);
        notice.Children.Add(managerNotice);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { managerCheck, managerRestart } };
        var panel = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        panel.Children.Add(notice);
        Grid.SetColumn(actions, 1);
        panel.Children.Add(actions);
        RefreshManagerUpdates();
        return panel;
    }

    private void RefreshManagerUpdates()
    {
        // Without an updater only the restart button needs hiding; the other controls keep their
        // defaults.
        if (managerUpdates is null) { managerRestart.IsVisible = false; return; }
        managerNotice.Text = managerUpdates.ReadyRelease is { } release && managerUpdates.Phase == ManagerAppUpdatePhase.Idle
            ? "客户端 v" + release.Version + " 已就绪，可重启更新。"
            : managerUpdates.Message;
        managerNotice.Foreground = managerUpdates.Phase == ManagerAppUpdatePhase.Failed ? Warning : Muted;
        managerCheck.IsEnabled = !managerUpdates.IsWorking && !exitRequested;
        managerRestart.IsVisible = managerUpdates.IsReady;
        managerRestart.IsEnabled = !exitRequested;
    }

    /// <summary>
    /// Returns at once when there is no updater, a check is already working, or the window is
    /// closing. Automatic calls also need the setting enabled. The attempt time is recorded first,
    /// so the 30-minute timer gap counts from a failed attempt too.
    /// </summary>
    private async Task CheckManagerAsync(bool automatic)
    {
        if (managerUpdates is null || managerUpdates.IsWorking || managerClosed || exitRequested) return;
        if (automatic && !settings.AutoUpdateManager) return;
        lastManagerAttempt = DateTimeOffset.UtcNow;
        // The source is disposed when the method exits, and the field is nulled in finally so that
        // no later Cancel call reaches it.
        using var cancellation = new CancellationTokenSource();
        managerCancellation = cancellation;
        try { await managerUpdates.CheckAndDownloadAsync(automatic, settings.AutoUpdateManager, cancellation.Token); }
        finally { managerCancellation = null; if (!managerClosed) RefreshManagerUpdates(); }
    }

    private void CloseManagerUpdates()
    {
        managerClosed = true;
        managerCancellation?.Cancel();
        managerBackend?.Dispose();
    }
}
