/*
 * Builds and drives the window's two screens: a setup form that picks the game directory and the
 * managed addons and saves them, and a dashboard with one AddonRow per catalogued addon. Long work
 * goes through RunAsync. It sets the shared busy flag, creates the cancellation source behind
 * Token, disables every registered mutation control and every row, and routes failures to the
 * status line. CheckAndUpdateAsync walks the catalog, refreshes each row and installs managed
 * updates when automatic installs are allowed or the addon is already pending; while the game
 * runs, installs wait in the pending set. The key, restore and notes dialogs set dialogOpen so the
 * timer holds off while they are shown.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using MiteTec.Core;

namespace MiteTec.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// Replaces the window content with the setup form, showing message in the warning colour when
    /// it is not blank. The dashboard's controls are discarded, so mutationControls and rows are
    /// emptied first; otherwise ApplyEnabledState and CheckAndUpdateAsync would keep touching
    /// controls that are no longer shown.
    /// </summary>
    private void ShowSetup(string? message = null)
    {
        // Read before the flag is cleared, because it decides whether a Cancel button that returns
        // to the dashboard is offered.
        bool wasDashboard = dashboard;
        dashboard = false;
        mutationControls.Clear();
        rows.Clear();
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Margin = new Thickness(24, 22, 24, 16), RowSpacing = 14 };
        var panel = new StackPanel { Spacing = 16 };
        var heading = new StackPanel { Spacing = 4 };
        heading.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { Text("我的无限", 22, true), new Border { Background = Raised, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3), VerticalAlignment = VerticalAlignment.Center, Child = Text("v0.9.0", 11, true, Muted) } } });
        heading.Children.Add(Text("选择国服《魔兽世界：无限》安装目录，勾选需要管理的插件。", 13, false, Muted));
        panel.Children.Add(heading);

        var fields = new StackPanel { Spacing = 14 };
        fields.Children.Add(Text("游戏目录", 14, true));
        var directory = new TextBox { Text = settings.GameDirectory, Watermark = OperatingSystem.IsWindows() ? "例如 D:\\World of Warcraft" : "例如 /Applications/World of Warcraft", MinHeight = 38, VerticalContentAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(directory, "魔兽世界安装目录");
        var browse = MakeButton("浏览", async () =>
        {
            // A picker failure becomes a notice instead of an exception, because the text box can
            // still be filled in by hand. A cancelled picker returns no folders and leaves the box
            // unchanged.
            try
            {
                var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "选择魔兽世界安装目录", AllowMultiple = false });
                if (folders.Count > 0) directory.Text = folders[0].TryGetLocalPath();
            }
            catch (Exception ex) { await NoticeAsync("无法打开文件夹选择器", FriendlyError(ex) + "\n也可以直接在输入框填写目录。"); }
        });
        var directoryRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        directoryRow.Children.Add(directory);
        Grid.SetColumn(browse, 1); directoryRow.Children.Add(browse);
        fields.Children.Add(directoryRow);
        fields.Children.Add(Text("支持选择 World of Warcraft、_forever_、Interface 或 AddOns 文件夹。", 12, false, Muted));
        fields.Children.Add(Text("管理插件", 14, true));
        var selections = new Dictionary<string, CheckBox>();
        var selectionPanel = new StackPanel { Spacing = 8 };
        foreach (var addon in AddonCatalog.All)
        {
            // On first run (no saved game directory), addons that need no key start checked and
            // keyed ones start unchecked. Once a directory has been saved, the boxes mirror the
            // saved ManagedAddons list instead.
            bool enabled = string.IsNullOrEmpty(settings.GameDirectory) ? !addon.RequiresKey : settings.ManagedAddons.Contains(addon.Id);
            var check = new CheckBox { Content = addon.RequiresKey ? addon.DisplayName + " · 需 Key 解锁" : addon.DisplayName, IsChecked = enabled, FontSize = 14, FontWeight = FontWeight.SemiBold };
            // Keyed by addon Id so that SaveSetupAsync can turn the checked boxes straight into
            // the managed Id list.
            selections[addon.Id] = check;
            selectionPanel.Children.Add(new StackPanel { Spacing = 2, Children = { check, Text(addon.Description, 12, false, Muted) } });
        }
        fields.Children.Add(selectionPanel);
        var auto = new CheckBox { Content = "自动下载并更新已勾选插件（游戏中暂缓）", IsChecked = settings.AutoUpdate, FontSize = 13 }; fields.Children.Add(auto);
        // The same block serves as the validation output for SaveSetupAsync, which rewrites and
        // reveals it; it starts hidden when message is null or whitespace.
        var error = Text(message ?? "", 12, false, Warning);
        error.IsVisible = !string.IsNullOrWhiteSpace(message);
        fields.Children.Add(error);
        var save = MakeButton("保存并开始", SaveSetupAsync, true); var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { save } };
        // Cancel saves nothing. It rebuilds the dashboard from the current settings and runs a
        // check with the saved AutoUpdate flag.
        if (wasDashboard) actions.Children.Add(MakeButton("取消", async () => { ShowDashboard(); await RunAsync(() => CheckAndUpdateAsync(settings.AutoUpdate)); }));
        fields.Children.Add(actions);
        panel.Children.Add(Surface(fields));
        panel.Children.Add(Text("仅更新已勾选的插件目录，校验 SHA-256 并保留上一版备份，不改动 WTF 设置。", 12, false, Muted));
        var content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        root.Children.Add(content);
        var footer = new StackPanel { Spacing = 10 };
        footer.Children.Add(new Border { Height = 1, Background = Line });
        footer.Children.Add(ManagerUpdatesPanel());
        Grid.SetRow(footer, 1); root.Children.Add(footer);
        Content = root;

        // Local function that captures the form's controls. Order matters. It resolves the path
        // (any exception is caught and shown in the error line), requires at least one addon and
        // builds a new settings object. It saves before assigning, so a failed save leaves the
        // in-memory settings untouched. Then it clears pending, switches to the dashboard and
        // checks.
        async Task SaveSetupAsync()
        {
            try
            {
                // A null box becomes an empty string, and the trimmed text is normalised by
                // GamePaths.Resolve; whatever it throws ends up in the catch below.
                string gameDirectory = GamePaths.Resolve(directory.Text?.Trim() ?? "");
                var managed = selections.Where(x => x.Value.IsChecked == true).Select(x => x.Key).ToList();
                // Returns without saving or leaving the form when nothing is checked.
                if (managed.Count == 0)
                {
                    error.Text = "请至少选择一个插件。";
                    error.IsVisible = true;
                    return;
                }
                // Carries over the manager auto-update flag, the device id and the addon keys. The
                // keys are copied into a new ordinal dictionary so the new settings do not share
                // the old instance's dictionary.
                var updated = new ManagerSettings
                {
                    GameDirectory = gameDirectory,
                    ManagedAddons = managed,
                    AutoUpdate = auto.IsChecked == true,
                    AutoUpdateManager = settings.AutoUpdateManager,
                    DeviceId = settings.EnsureDeviceId(),
                    AddonKeys = new Dictionary<string, string>(settings.AddonKeys, StringComparer.Ordinal)
                };
                // Saved before assignment: if Save throws, settings still holds the old values and
                // the form stays open with the error shown.
                store.Save(updated);
                settings = updated;
                // Pending entries belong to the previous directory and selection, so they are
                // dropped before the first check of the new ones.
                pending.Clear();
                ShowDashboard();
                await RunAsync(() => CheckAndUpdateAsync(settings.AutoUpdate));
            }
            catch (Exception ex)
            {
                error.Text = FriendlyError(ex);
                error.IsVisible = true;
            }
        }
    }

    /// <summary>
    /// Replaces the content with the dashboard. It recreates statusText, progressBar,
    /// lastCheckedText, automatic and one AddonRow per catalog entry, and registers the check,
    /// change-directory and automatic controls as mutation controls. It must run before
    /// CheckAndUpdateAsync, which writes into rows and lastCheckedText. The closing
    /// ApplyEnabledState makes a dashboard built during an operation start out disabled.
    /// </summary>
    private void ShowDashboard()
    {
        dashboard = true;
        // rows is cleared because the loop below uses Add, which throws on an Id that is already
        // present.
        rows.Clear(); mutationControls.Clear();
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Margin = new Thickness(24, 18, 24, 14), RowSpacing = 12 };
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        var title = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Children = { Text("我的无限", 20, true), new Border { Background = Raised, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3), VerticalAlignment = VerticalAlignment.Center, Child = Text("v0.9.0", 11, true, Muted) } } };
        var website = MakeButton("官网", () => OpenLinkAsync("https://addons.example/manager/"), false, true);
        // Uses the saved AutoUpdate flag, so a manual check installs only when automatic updates
        // are on or the addon is already pending.
        var check = MakeButton("检查更新", () => RunAsync(() => CheckAndUpdateAsync(settings.AutoUpdate)), true);
        mutationControls.Add(check);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { website, check } };
        top.Children.Add(title); Grid.SetColumn(actions, 1); top.Children.Add(actions);
        root.Children.Add(top);

        var content = new StackPanel { Spacing = 10 };
        var card = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto"), ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12, RowSpacing = 8 };
        // The label shows the game directory, while the tooltip shows the derived addons
        // directory.
        var gamePath = new TextBlock { Text = settings.GameDirectory, FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Ink, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, [ToolTip.TipProperty] = GamePaths.AddonsDirectory(settings.GameDirectory) };
        var pathLine = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        var gameLabel = Text("游戏目录", 12, false, Muted); gameLabel.VerticalAlignment = VerticalAlignment.Center;
        pathLine.Children.Add(gameLabel);
        Grid.SetColumn(gamePath, 1); pathLine.Children.Add(gamePath);
        var changeButton = MakeButton("更换目录", () => { ShowSetup(); return Task.CompletedTask; }, false, true);
        mutationControls.Add(changeButton);
        automatic = new CheckBox { Content = "自动更新已勾选插件", IsChecked = settings.AutoUpdate, FontSize = 13 };
        // Saves the new AutoUpdate value. If the save fails, it restores both the setting and the
        // box, setting changingControls around the revert so this handler does not run again.
        // Turning the option off clears pending so nothing waits for the game to exit. Turning it
        // on starts an immediate check with automatic installs.
        automatic.IsCheckedChanged += async (_, _) =>
        {
            if (changingControls || busy) return;
            bool enabled = automatic.IsChecked == true, previous = settings.AutoUpdate; settings.AutoUpdate = enabled;
            if (!TrySave()) { settings.AutoUpdate = previous; changingControls = true; automatic.IsChecked = previous; changingControls = false; return; }
            if (!enabled) { pending.Clear(); SetStatus("已关闭自动更新，可手动下载或更新。"); }
            else await RunAsync(() => CheckAndUpdateAsync(true));
        };
        mutationControls.Add(automatic);
        // Placeholder text; CheckAndUpdateAsync replaces it with the time of the last check.
        lastCheckedText = Text("每 30 分钟检查 · 游戏中暂缓", 12, false, Muted); lastCheckedText.VerticalAlignment = VerticalAlignment.Center;
        card.Children.Add(pathLine); Grid.SetColumn(changeButton, 1); card.Children.Add(changeButton);
        Grid.SetRow(automatic, 1); card.Children.Add(automatic);
        Grid.SetRow(lastCheckedText, 1); Grid.SetColumn(lastCheckedText, 1); card.Children.Add(lastCheckedText);
        content.Children.Add(Surface(card, new Thickness(16, 12)));

        var cards = new StackPanel { Spacing = 8 };
        // Every catalog addon gets a row, managed or not; unmanaged rows show status but cannot
        // install an update.
        foreach (var addon in AddonCatalog.All)
        {
            var row = new AddonRow(addon, this);
            rows.Add(addon.Id, row); cards.Children.Add(row.Surface);
        }
        content.Children.Add(cards);
        var scrollView = new ScrollViewer { Content = content, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        Grid.SetRow(scrollView, 1); root.Children.Add(scrollView);

        // statusText is recreated here, and SetStatus always writes to whichever instance the
        // latest dashboard created.
        statusText = Text("正在准备检查插件版本…", 12, false, Muted);
        progressBar = new ProgressBar { IsIndeterminate = true, Height = 2, IsVisible = false };
        var footer = new StackPanel { Spacing = 8 };
        footer.Children.Add(progressBar);
        footer.Children.Add(statusText);
        footer.Children.Add(new Border { Height = 1, Background = Line });
        footer.Children.Add(ManagerUpdatesPanel());
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        Content = root;
        ApplyEnabledState();
    }

    /// <summary>
    /// Gate for one operation at a time. A trigger that arrives while busy, or after exit was
    /// requested, is dropped rather than queued. A cancellation exception is swallowed only when
    /// this operation's own token was cancelled; any other exception becomes a warning in the
    /// status line. The finally block always clears busy and re-enables the controls.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (busy || exitRequested) return;
        busy = true;
        // A fresh source for each operation; OnClosing cancels it to stop the work.
        operationCancellation = new CancellationTokenSource();
        ApplyEnabledState();
        progressBar.IsVisible = true;
        try { await action(); }
        catch (OperationCanceledException) when (Token.IsCancellationRequested) { SetStatus(exitRequested ? "正在安全退出…" : "操作已取消。"); }
        catch (Exception ex) { SetStatus(FriendlyError(ex), true); }
        finally
        {
            busy = false;
            // Nulled so that Token falls back to CancellationToken.None once the operation is
            // over.
            operationCancellation.Dispose(); operationCancellation = null;
            progressBar.IsVisible = false;
            ApplyEnabledState();
            // OnClosing cancelled the earlier close and set exitRequested; this second Close finds
            // busy false and goes through.
            if (exitRequested) Close();
        }
    }

    /// <summary>
    /// Outside RunAsync this is CancellationToken.None, so service calls made there cannot be
    /// cancelled.
    /// </summary>
    private CancellationToken Token => operationCancellation?.Token ?? CancellationToken.None;

    /// <summary>
    /// Checks every catalog addon, not only managed ones, so each row shows current status. Only
    /// managed, installable addons count as updates. They are installed when allowAutomatic is set
    /// or the addon is already pending, and deferred to pending while the game runs. Only
    /// cancellation escapes the loop; other errors count as failures for that addon, and the loop
    /// moves on.
    /// </summary>
    private async Task CheckAndUpdateAsync(bool allowAutomatic)
    {
        int failures = 0, updates = 0;
        SetStatus("正在检查最新版本…");
        foreach (var addon in AddonCatalog.All)
        {
            // Cancellation is honoured between addons as well as inside the service calls.
            Token.ThrowIfCancellationRequested();
            try
            {
                string key = settings.GetAddonKey(addon.Id);
                string deviceId = settings.EnsureDeviceId();
                // Task.Run keeps the service call off the UI thread. The await resumes on the UI
                // thread, so the row updates that follow are safe.
                var status = await Task.Run(() => service.CheckAsync(addon, settings.GameDirectory, key, deviceId, Token), Token);
                rows[addon.Id].Update(status);
                if (status.Error is not null) { failures++; continue; }
                // An addon that is unmanaged or has nothing to install leaves pending, so old
                // waits do not keep the timer firing.
                if (!settings.ManagedAddons.Contains(addon.Id) || !status.CanInstall) { pending.Remove(addon.Id); continue; }
                // Counted whether it is then installed, deferred or left for a manual click.
                updates++;
                if (allowAutomatic || pending.Contains(addon.Id))
                {
                    // While the game runs, the install is only queued; the timer retries pending
                    // addons on every tick.
                    if (GameProcesses.IsGameRunning()) { pending.Add(addon.Id); rows[addon.Id].SetNotice("等待游戏退出后安装"); continue; }
                    try { await InstallOneAsync(addon, status); }
                    catch (OperationCanceledException) when (Token.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // An install that fails while the game is running is treated as a
                        // deferral, not a failure, and stays pending.
                        if (GameProcesses.IsGameRunning()) { pending.Add(addon.Id); rows[addon.Id].SetNotice("等待游戏退出后安装"); continue; }
                        failures++; pending.Remove(addon.Id); rows[addon.Id].SetNotice(FriendlyError(ex), true);
                    }
                }
            }
            catch (OperationCanceledException) when (Token.IsCancellationRequested) { throw; }
            catch (Exception ex) { failures++; rows[addon.Id].SetNotice(FriendlyError(ex), true); }
        }
        // lastCheck is kept in UTC for the timer's 30-minute comparison, while the label shows
        // local time.
        lastCheck = DateTimeOffset.UtcNow;
        lastCheckedText.Text = $"上次检查 {DateTime.Now:HH:mm}";
        // Status priority is pending, then failures, then updates found during a manual check,
        // then all current. For example, one pending addon and two failures still report the
        // pending count.
        if (pending.Count > 0) SetStatus($"有 {pending.Count} 个插件等待游戏退出，退出后将自动安装。");
        else if (failures > 0) SetStatus($"{failures} 个插件检查或更新失败，请稍后重试。", true);
        else if (updates > 0 && !allowAutomatic) SetStatus($"发现 {updates} 个可下载或更新的插件。");
        else SetStatus("全部已勾选插件均为最新版本。");
    }

    /// <summary>
    /// Does nothing when there is no latest release or nothing to install. After the install it
    /// removes the addon from pending and re-checks, so the row shows the new installed version.
    /// Exceptions go to the caller, which decides between deferral and failure.
    /// </summary>
    private async Task InstallOneAsync(AddonDefinition addon, AddonStatus status)
    {
        if (status.Latest is null || !status.CanInstall) return;
        string key = settings.GetAddonKey(addon.Id);
        string deviceId = settings.EnsureDeviceId();
        // Progress is created on the UI thread, so each message is posted back there for both the
        // status line and the row notice.
        var reporter = new Progress<string>(message => { SetStatus(message); rows[addon.Id].SetNotice(message); });
        await Task.Run(() => service.InstallAsync(addon, status.Latest, settings.GameDirectory, reporter, Token, key, deviceId), Token);
        pending.Remove(addon.Id); var row = rows[addon.Id]; var updated = await Task.Run(() => service.CheckAsync(addon, settings.GameDirectory, key, deviceId, Token), Token); row.Update(updated); rows[addon.Id].SetNotice("安装完成，启动游戏后生效"); SetStatus($"{addon.DisplayName} 已更新，启动游戏后生效。");
    }

    /// <summary>
    /// Handler for the row's install button. A keyed addon with no stored key opens the key dialog
    /// instead, and that dialog calls back here after a successful check of the key. Otherwise a
    /// fresh check runs inside RunAsync, and the install goes ahead only if the check shows no
    /// error, no key needed and something to install.
    /// </summary>
    private async Task InstallRequestedAsync(AddonRow row)
    {
        if (row.Addon.RequiresKey && string.IsNullOrWhiteSpace(settings.GetAddonKey(row.Addon.Id)))
        {
            await UnlockKeyRequestedAsync(row);
            return;
        }

        await RunAsync(async () =>
        {
            string key = settings.GetAddonKey(row.Addon.Id);
            string deviceId = settings.EnsureDeviceId();
            var status = await Task.Run(() => service.CheckAsync(row.Addon, settings.GameDirectory, key, deviceId, Token), Token);
            row.Update(status);
            if (status.Error is not null) { SetStatus(status.Error, true); return; }
            if (status.NeedsKey) { SetStatus("请先输入激活 Key 解锁该插件。", true); return; }
            if (!status.CanInstall) { SetStatus("当前已是最新版本。"); return; }
            if (GameProcesses.IsGameRunning())
            {
                pending.Add(row.Addon.Id); row.SetNotice("等待游戏退出后安装"); SetStatus("游戏正在运行，退出游戏后将自动安装。"); return;
            }
            // A failure while the game is running is deferred to pending. Any other failure, or
            // one caused by cancellation, goes on to RunAsync's handler.
            try { await InstallOneAsync(row.Addon, status); }
            catch (Exception) when (!Token.IsCancellationRequested && GameProcesses.IsGameRunning())
            {
                pending.Add(row.Addon.Id);
                row.SetNotice("等待游戏退出后安装");
                SetStatus("检测到游戏启动，安装已暂缓。退出游戏后继续。");
            }
        });
    }

    /// <summary>
    /// Ignored while busy or for addons that need no key. dialogOpen stays set while the modal
    /// dialog is shown, so timer checks hold off, and it is cleared in finally even if the dialog
    /// throws. The result of the dialog is held in verifiedSuccessfully and acted on after the
    /// dialog closes.
    /// </summary>
    private async Task UnlockKeyRequestedAsync(AddonRow row)
    {
        if (busy || !row.Addon.RequiresKey) return;
        // When a key already exists, the title, text and Remove button switch the dialog into
        // managing that key.
        string? existing = settings.GetAddonKey(row.Addon.Id);
        bool verifiedSuccessfully = false;
        dialogOpen = true;
        try
        {
        var dialog = new Window
        {
            Title = existing is null ? "解锁 " + row.Addon.DisplayName : "管理 " + row.Addon.DisplayName + " Key",
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Bg
        };
        var keyBox = new TextBox
        {
            Text = existing ?? "",
            Watermark = "粘贴激活 Key，例如 OK-XXXX-XXXX-XXXX",
            MinHeight = 38,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Well,
            BorderBrush = Line,
            Foreground = Ink
        };
        var feedback = Text("", 12, false, Warning);
        feedback.IsVisible = false;
        string subtitle = existing is null
            ? "输入从闲鱼获取的激活 Key，验证后立即解锁下载与后续自动更新（支持绑定 2 台设备）。"
            : "当前已绑定 Key：" + ManagerSettings.MaskKey(existing) + "。你可以输入新 Key 替换，或移除当前 Key。";
        // Declared before any is created so the verify handler can refer to Cancel and Remove,
        // which are made later; Remove exists only when a key is stored.
        Button? verifyBtn = null;
        Button? cancelBtn = null;
        Button? removeBtn = null;
        verifyBtn = MakeButton("验证并解锁", async () =>
        {
            // The typed text is normalised before the emptiness check, so input that normalises to
            // nothing is rejected without a request.
            string? input = ManagerSettings.NormalizeKey(keyBox.Text ?? "");
            if (string.IsNullOrWhiteSpace(input))
            {
                feedback.Text = "请输入激活 Key。";
                feedback.Foreground = Warning;
                feedback.IsVisible = true;
                return;
            }
            // Everything is locked during verification, so the dialog cannot be cancelled or the
            // key removed mid-request.
            verifyBtn!.IsEnabled = false;
            if (cancelBtn is not null) cancelBtn.IsEnabled = false;
            if (removeBtn is not null) removeBtn.IsEnabled = false;
            keyBox.IsEnabled = false;
            feedback.Text = "正在连接官网验证 Key…";
            feedback.Foreground = Muted;
            feedback.IsVisible = true;
            try
            {
                string deviceId = settings.EnsureDeviceId();
                // Runs outside RunAsync and takes no token. Only the second tuple item is used,
                // for the bound and maximum device counts shown below.
                var (_, info) = await Task.Run(() => service.VerifyKeyAsync(row.Addon, input!, deviceId));
                // The key is stored only after verification returns without throwing; a throw from
                // here to Close lands in the catch and unlocks the dialog again.
                settings.AddonKeys[row.Addon.Id] = input!;
                if (!settings.ManagedAddons.Contains(row.Addon.Id)) settings.ManagedAddons.Add(row.Addon.Id);
                store.Save(settings);
                // SyncManagedCheck suppresses the row's handler, so this does not save again or
                // start a second check.
                row.SyncManagedCheck(true);
                verifiedSuccessfully = true;
                SetStatus($"{row.Addon.DisplayName} 已解锁（已绑定 {info.BoundDevices}/{info.MaxDevices} 台设备）。");
                dialog.Close();
            }
            catch (Exception ex)
            {
                feedback.Text = FriendlyError(ex);
                feedback.Foreground = Warning;
                feedback.IsVisible = true;
                verifyBtn!.IsEnabled = true;
                if (cancelBtn is not null) cancelBtn.IsEnabled = true;
                if (removeBtn is not null) removeBtn.IsEnabled = true;
                keyBox.IsEnabled = true;
            }
        }, true);
        cancelBtn = MakeButton("取消", () => { dialog.Close(); return Task.CompletedTask; });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        if (existing is not null)
        {
            // Removes only the locally stored key; TrySave reports a failed save in the status
            // line.
            removeBtn = MakeButton("移除 Key", () =>
            {
                settings.AddonKeys.Remove(row.Addon.Id);
                TrySave();
                SetStatus("已移除 " + row.Addon.DisplayName + " 的本地 Key。");
                dialog.Close();
                return Task.CompletedTask;
            });
            actions.Children.Add(removeBtn);
        }
        actions.Children.Add(cancelBtn);
        actions.Children.Add(verifyBtn);
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(24),
            Spacing = 14,
            Children = { Text(existing is null ? "输入 Key 解锁 " + row.Addon.DisplayName : row.Addon.DisplayName + " · Key 管理", 18, true), Text(subtitle, 13, false, Muted), keyBox, feedback, actions }
        };
        // Awaits until the dialog is closed by any button or by the window frame.
        await dialog.ShowDialog(this);
        }
        finally { dialogOpen = false; }
        // After a verified key the install flow runs again and now finds a stored key.
        if (verifiedSuccessfully)
        {
            await InstallRequestedAsync(row);
        }
        else
        {
            // Cancel, removal or closing the frame leads to a re-check, so the row's captions and
            // key state match the settings.
            await RunAsync(async () =>
            {
                string? key = settings.GetAddonKey(row.Addon.Id);
                string deviceId = settings.EnsureDeviceId();
                var status = await Task.Run(() => service.CheckAsync(row.Addon, settings.GameDirectory, key, deviceId, Token), Token);
                row.Update(status);
            });
        }
    }

    /// <summary>
    /// Confirms first, with dialogOpen set during the prompt. Inside RunAsync it turns AutoUpdate
    /// off before restoring. If that save fails, the flag is reverted and the exception is rethrown
    /// to RunAsync. With AutoUpdate off and pending cleared, the next check does not reinstall the
    /// newer release over the restored one.
    /// </summary>
    private async Task RestoreRequestedAsync(AddonRow row)
    {
        if (busy) return;
        dialogOpen = true;
        bool confirmed;
        try { confirmed = await ConfirmAsync("恢复上一版", "将恢复「" + row.Addon.DisplayName + "」的上一版备份。\n\n恢复后会关闭自动更新以保留旧版，个人设置（WTF）不受影响。"); }
        finally { dialogOpen = false; }
        if (!confirmed) return;
        await RunAsync(async () =>
        {
            bool previous = settings.AutoUpdate;
            settings.AutoUpdate = false;
            try { store.Save(settings); } catch { settings.AutoUpdate = previous; throw; }
            // changingControls keeps the automatic box's handler from saving again or starting a
            // check.
            changingControls = true; automatic.IsChecked = false; changingControls = false;
            pending.Clear();
            var reporter = new Progress<string>(message => SetStatus(message));
            await Task.Run(() => service.RestoreAsync(row.Addon, settings.GameDirectory, reporter, Token), Token);
            string? key = settings.GetAddonKey(row.Addon.Id);
            string deviceId = settings.EnsureDeviceId();
            var updated = await Task.Run(() => service.CheckAsync(row.Addon, settings.GameDirectory, key, deviceId, Token), Token);
            row.Update(updated);
            SetStatus(row.Addon.DisplayName + " 已恢复，自动更新已关闭。");
        });
    }

    /// <summary>
    /// Read-only notes dialog, with dialogOpen set while shown so timer checks hold off.
    /// </summary>
    private async Task ShowNotesAsync(AddonDefinition addon, ReleaseManifest release)
    {
        dialogOpen = true;
        try
        {
        // Each change and validation item becomes its own bulleted line; for example, Changes
        // ["A","B"] gives a bullet line for A and a bullet line for B under the changes heading.
        string notes = $"适配：{release.Compatibility.Product} · {release.Compatibility.Client}\n\n本版变化\n" + string.Join("\n", release.Changes.Select(x => "• " + x)) + "\n\n验证范围\n" + string.Join("\n", release.Validation.Select(x => "• " + x));
        var box = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 260, Background = Well, BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), FontSize = 12, Foreground = Ink, Text = notes };
        ScrollViewer.SetVerticalScrollBarVisibility(box, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
        var dialog = new Window { Title = addon.DisplayName + " v" + release.Version, Width = 520, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Bg };
        var close = MakeButton("关闭", () => { dialog.Close(); return Task.CompletedTask; }, true); close.HorizontalAlignment = HorizontalAlignment.Right;
        // Only the channel value "trial" gets the trial label; every other channel is shown with
        // the other label.
        dialog.Content = new StackPanel { Margin = new Thickness(24), Spacing = 14, Children = { Text($"{addon.DisplayName}  v{release.Version} · {(release.Channel == "trial" ? "试用版" : "正式版")}", 18, true), box, close } };
        await dialog.ShowDialog(this);
        }
        finally { dialogOpen = false; }
    }

    /// <summary>
    /// Coarse lock: the mutation controls and every row are enabled only when no operation runs and
    /// no exit is pending. Each row then narrows its own buttons further.
    /// </summary>
    private void ApplyEnabledState()
    {
        foreach (var control in mutationControls) control.IsEnabled = !busy && !exitRequested;
        foreach (var row in rows.Values) row.ApplyEnabledState(!busy && !exitRequested);
    }

    /// <summary>
    /// Returns false instead of throwing, so callers can roll back the in-memory setting and the
    /// control that changed it.
    /// </summary>
    private bool TrySave()
    {
        try { store.Save(settings); return true; }
        catch (Exception ex) { SetStatus("设置未保存。" + FriendlyError(ex), true); return false; }
    }

    private void SetStatus(string value, bool error = false) { statusText.Text = value; statusText.Foreground = error ? Warning : Muted; }

    /// <summary>
    /// Arms are matched in order. FileNotFoundException and other IOException subtypes reach the IO
    /// arm, which appends the raw message. HttpClient timeouts raise TaskCanceledException and get
    /// the timeout text.
    /// </summary>
    private static string FriendlyError(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "无法写入该目录，请检查文件夹权限。",
        HttpRequestException => "暂时无法连接官网，请检查网络后重试。",
        TaskCanceledException => "请求超时，请稍后重试。",
        IOException => "文件操作未完成，请退出游戏并检查权限后重试。\n" + ex.Message,
        _ => ex.Message
    };

    /// <summary>
    /// UseShellExecute makes the operating system open the address in its default handler; if that
    /// fails, a notice suggests visiting by hand.
    /// </summary>
    private async Task OpenLinkAsync(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { await NoticeAsync("无法打开浏览器", FriendlyError(ex) + "\n请手动访问 https://addons.example/"); }
    }

    /// <summary>
    /// The buttons close the dialog with true or false. Closing it any other way yields the
    /// default, false.
    /// </summary>
    private async Task<bool> ConfirmAsync(string title, string message)
    {
        var dialog = new Window { Title = title, Width = 460, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Bg };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(MakeButton("取消", () => { dialog.Close(false); return Task.CompletedTask; }));
        actions.Children.Add(MakeButton("确认恢复", () => { dialog.Close(true); return Task.CompletedTask; }, true));
        dialog.Content = new StackPanel { Margin = new Thickness(24), Spacing = 18, Children = { Text(title, 20, true), Text(message, 14), actions } };
        return await dialog.ShowDialog<bool>(this);
    }

    private async Task NoticeAsync(string title, string message)
    {
        var dialog = new Window { Title = title, Width = 460, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = Bg };
        var close = MakeButton("知道了", () => { dialog.Close(); return Task.CompletedTask; }, true);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        dialog.Content = new StackPanel { Margin = new Thickness(24), Spacing = 18, Children = { Text(title, 20, true), Text(message, 14), close } };
        await dialog.ShowDialog(this);
    }

    /// <summary>
    /// While an operation runs, the close is cancelled. The method marks exitRequested, stops the
    /// timer and cancels the work, and RunAsync's finally closes again once the work ends.
    /// Otherwise the manager updater is told to apply after exit. If a restart was requested and
    /// ApplyAfterExit returns false, the close is cancelled and the window goes back to normal
    /// running.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs args)
    {
        if (busy)
        {
            args.Cancel = true;
            exitRequested = true;
            timer.Stop();
            operationCancellation?.Cancel();
            ApplyEnabledState();
            SetStatus("正在完成当前文件操作并安全退出…");
            return;
        }
        if (managerUpdates is not null)
        {
            bool keepManagerRunning = managerUpdates.ApplyAfterExit(settings.AutoUpdateManager, restartManager, busy);
            if (restartManager && !keepManagerRunning)
            {
                args.Cancel = true;
                restartManager = false;
                exitRequested = false;
                timer.Start();
                ApplyEnabledState();
                RefreshManagerUpdates();
            }
        }
    }

    /// <summary>
    /// One dashboard card per catalog addon. It keeps the last AddonStatus and reads and writes the
    /// owner's settings, pending set and changingControls flag directly.
    /// </summary>
    private sealed class AddonRow
    {
        private readonly MainWindow owner;
        private readonly CheckBox managed;
        private readonly TextBlock versionText;
        private readonly TextBlock notice;
        private readonly Button details;
        private readonly Button restore;
        private readonly Button keyButton;
        private readonly Button install;
        private AddonStatus? status;
        public AddonDefinition Addon { get; }
        public Border Surface { get; }

        public AddonRow(AddonDefinition addon, MainWindow owner)
        {
            Addon = addon; this.owner = owner;
            managed = new CheckBox { Content = addon.DisplayName, IsChecked = owner.settings.ManagedAddons.Contains(addon.Id), FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            // Skipped while busy or during a programmatic change. It updates ManagedAddons, and
            // unchecking also drops the addon from pending. If the save fails, both the list and
            // the box are rolled back. A newly managed addon with AutoUpdate on starts a check
            // with automatic installs.
            managed.IsCheckedChanged += async (_, _) =>
            {
                if (owner.busy || owner.changingControls) return;
                // A copy made with ToList is used as the rollback snapshot, so the edits below do
                // not affect it.
                var previous = owner.settings.ManagedAddons.ToList();
                if (managed.IsChecked == true && !owner.settings.ManagedAddons.Contains(addon.Id)) owner.settings.ManagedAddons.Add(addon.Id);
                if (managed.IsChecked != true) { owner.settings.ManagedAddons.Remove(addon.Id); owner.pending.Remove(addon.Id); }
                if (!owner.TrySave()) { owner.settings.ManagedAddons = previous; owner.changingControls = true; managed.IsChecked = previous.Contains(addon.Id); owner.changingControls = false; }
                RefreshIdleNotice();
                ApplyEnabledState(true);
                if (managed.IsChecked == true && owner.settings.AutoUpdate) await owner.RunAsync(() => owner.CheckAndUpdateAsync(true));
            };
            versionText = new TextBlock { Text = "等待检查", FontSize = 12, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };
            notice = new TextBlock { Text = managed.IsChecked == true ? addon.Description : "未勾选，不自动维护", FontSize = 12, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis };
            var titleBlock = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { managed, versionText } };
            var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { titleBlock, notice } };
            // Reads status at click time, so the button shows the notes of the latest check; it
            // opens nothing before a release is known.
            details = MakeButton("说明", () => { var latest = status?.Latest; return latest is null ? Task.CompletedTask : owner.ShowNotesAsync(Addon, latest); }, false, true); details.IsVisible = false;
            restore = MakeButton("恢复", () => owner.RestoreRequestedAsync(this), false, true);
            restore.IsVisible = false;
            keyButton = MakeButton("输入 Key", () => owner.UnlockKeyRequestedAsync(this), false, true);
            keyButton.IsVisible = addon.RequiresKey;
            install = MakeButton("下载", () => owner.InstallRequestedAsync(this), false, true);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, Children = { details, restore, keyButton, install } };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
            row.Children.Add(text);
            Grid.SetColumn(actions, 1);
            row.Children.Add(actions);
            Surface = MainWindow.Surface(row, new Thickness(16, 12));
        }

        /// <summary>
        /// Sets the box without triggering its handler, for callers that have already saved the
        /// change.
        /// </summary>
        public void SyncManagedCheck(bool isChecked)
        {
            owner.changingControls = true;
            managed.IsChecked = isChecked;
            owner.changingControls = false;
        }

        /// <summary>
        /// Branch precedence is error, then key needed, then known latest release, then unknown
        /// latest. For example, installed 1.2 with latest 1.3 and CanInstall shows "v1.2 → v1.3" in
        /// the accent colour, and the button reads the update label.
        /// </summary>
        public void Update(AddonStatus value)
        {
            status = value; details.IsVisible = value.Latest is not null;
            bool hasKey = Addon.RequiresKey && !string.IsNullOrWhiteSpace(owner.settings.GetAddonKey(Addon.Id));
            keyButton.IsVisible = Addon.RequiresKey;
            keyButton.Content = hasKey ? "Key" : "输入 Key";
            if (value.Error is not null)
            {
                versionText.Text = value.InstalledVersion is null ? "未安装" : "v" + value.InstalledVersion;
                versionText.Foreground = Warning;
                versionText.FontWeight = FontWeight.Normal;
                SetNotice(value.Error, true);
            }
            else if (value.NeedsKey)
            {
                string latestSuffix = value.Latest is null ? "需解锁" : "最新 v" + value.Latest.Version;
                versionText.Text = value.InstalledVersion is null ? "需 Key 解锁 · " + latestSuffix : "v" + value.InstalledVersion + " · 需 Key 解锁";
                versionText.Foreground = Warning;
                versionText.FontWeight = FontWeight.SemiBold;
                SetNotice("惩戒骑 / 防骑专版，输入激活 Key 后即可下载与自动更新");
            }
            else if (value.Latest is not null)
            {
                if (value.InstalledVersion is null)
                {
                    versionText.Text = "未安装 · 最新 v" + value.Latest.Version;
                    versionText.Foreground = Accent;
                    versionText.FontWeight = FontWeight.SemiBold;
                }
                else if (value.CanInstall)
                {
                    versionText.Text = "v" + value.InstalledVersion + " → v" + value.Latest.Version;
                    versionText.Foreground = Accent;
                    versionText.FontWeight = FontWeight.SemiBold;
                }
                else
                {
                    versionText.Text = "v" + value.InstalledVersion + " · 最新";
                    versionText.Foreground = Success;
                    versionText.FontWeight = FontWeight.Normal;
                }
                RefreshIdleNotice();
            }
            else
            {
                versionText.Text = value.InstalledVersion is null ? "未安装" : "v" + value.InstalledVersion;
                versionText.Foreground = Muted;
                versionText.FontWeight = FontWeight.Normal;
                SetNotice("暂时无法获取最新版本", true);
            }
            // The caption priority is key needed, then not installed, then installable, then up to
            // date.
            install.Content = value.NeedsKey ? "解锁下载" : value.InstalledVersion is null ? "下载" : (value.CanInstall ? "更新" : "最新");
            ApplyEnabledState(!owner.busy);
        }

        public void SetNotice(string message, bool error = false) { notice.Text = message; notice.Foreground = error ? Warning : Muted; }

        /// <summary>
        /// Leaves error and key-needed notices alone; otherwise the text reflects whether the addon
        /// is managed and whether an update is available.
        /// </summary>
        private void RefreshIdleNotice()
        {
            if (status?.Error != null || status?.NeedsKey == true) return;
            if (managed.IsChecked != true) SetNotice("未勾选，不自动维护");
            else if (status?.CanInstall == true) SetNotice(status.InstalledVersion is null ? Addon.Description : "发现新版本，可点击更新");
            else SetNotice(Addon.Description);
        }

        /// <summary>
        /// Install is enabled when a key is still needed, so the click opens the key dialog, or
        /// when the addon is managed and installable. Restore is shown only when a backup exists,
        /// and any exception from HasBackup is treated as no backup. The check runs on every call.
        /// </summary>
        public void ApplyEnabledState(bool enabled)
        {
            bool isManaged = managed.IsChecked == true;
            // True for a keyed addon whose check says a key is needed or that has no stored key.
            bool needsKey = Addon.RequiresKey && (status?.NeedsKey == true || string.IsNullOrWhiteSpace(owner.settings.GetAddonKey(Addon.Id)));
            bool canStart = enabled && (needsKey || (isManaged && status?.CanInstall == true));
            managed.IsEnabled = enabled;
            details.IsEnabled = enabled && status?.Latest is not null;
            keyButton.IsEnabled = enabled;
            install.IsEnabled = canStart; install.Background = canStart ? Accent : Raised; install.Foreground = canStart ? OnAccent : Ink; install.BorderBrush = canStart ? Accent : Line;
            bool hasBackup;
            try { hasBackup = owner.service.HasBackup(Addon, owner.settings.GameDirectory); } catch { hasBackup = false; }
            restore.IsVisible = hasBackup;
            restore.IsEnabled = enabled && isManaged && hasBackup;
        }
    }
}
