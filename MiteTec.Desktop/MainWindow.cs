/*
 * The main window's shared state, theme brushes, construction and small UI factories. The
 * constructor shows a plain message screen when another instance is running or a startup message
 * was passed. Otherwise it loads settings, sets up manager updates and opens setup or the
 * dashboard. Opening the window starts a 60-second timer that drives manager checks and addon
 * checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Media;
using MiteTec.Core;

namespace MiteTec.Desktop;

public sealed partial class MainWindow : Window
{
    private static readonly IBrush Ink = Brush.Parse("#EEF1FF");
    private static readonly IBrush Muted = Brush.Parse("#9AA4C6");
    private static readonly IBrush Bg = Brush.Parse("#0A0E19");
    private static readonly IBrush Line = Brush.Parse("#202844");
    private static readonly IBrush Card = Brush.Parse("#121830");
    private static readonly IBrush Raised = Brush.Parse("#1B2242");
    private static readonly IBrush Well = Brush.Parse("#0D1222");
    private static readonly IBrush Accent = Brush.Parse("#7C93FF");
    private static readonly IBrush OnAccent = Brush.Parse("#0B1030");
    private static readonly IBrush Success = Brush.Parse("#7AD9A8");
    private static readonly IBrush Warning = Brush.Parse("#FF9A7A");
    private readonly SettingsStore store;
    private readonly UpdateService service;
    private ManagerSettings settings = new();
    private readonly Dictionary<string, AddonRow> rows = new();
    /// <summary>
    /// Ids of addons whose install waits for the game to exit, compared ordinally.
    /// </summary>
    private readonly HashSet<string> pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Ticks every 60 seconds; each tick decides whether a check is due.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly List<Control> mutationControls = new();
    private CancellationTokenSource? operationCancellation;
    /// <summary>
    /// MinValue makes a check due on the first tick that finds the dashboard idle.
    /// </summary>
    private DateTimeOffset lastCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// These placeholders are replaced when a screen is built, so the fields are never null before
    /// then.
    /// </summary>
    private TextBlock statusText = new();
    private TextBlock lastCheckedText = new();
    private ProgressBar progressBar = new();
    private CheckBox automatic = new();
    /// <summary>
    /// Set only by RunAsync and read everywhere to block overlapping operations.
    /// </summary>
    private bool busy;
    private bool exitRequested;
    /// <summary>
    /// Set around programmatic checkbox changes so their handlers do not save or start checks.
    /// </summary>
    private bool changingControls;
    private bool dashboard;
    private bool dialogOpen;
    private ManagerAppUpdateBackend? managerBackend;
    private ManagerAppUpdates? managerUpdates;
    private CancellationTokenSource? managerCancellation;
    private DateTimeOffset lastManagerAttempt = DateTimeOffset.MinValue;
    private TextBlock managerNotice = new();
    private Button managerCheck = new();
    private Button managerRestart = new();
    private bool managerClosed;
    private bool restartManager;

    public MainWindow(SettingsStore store, string? startupMessage, bool alreadyRunning)
    {
        this.store = store;
        service = new UpdateService(store.DirectoryPath);
        Title = "我的无限";
        Width = 740; Height = 610; MinWidth = 620; MinHeight = 520;
        Background = Bg; Foreground = Ink; FontSize = 14; FontFamily = new FontFamily("PingFang SC, Microsoft YaHei, Noto Sans CJK SC, sans-serif");
        using (var iconStream = typeof(MainWindow).Assembly.GetManifestResourceStream("Manager.Icon"))
            if (iconStream is not null) Icon = new WindowIcon(iconStream);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Closing += OnClosing;
        // After the close, the window stops the timer, shuts down manager updates and disposes the
        // service.
        Closed += (_, _) => { timer.Stop(); CloseManagerUpdates(); service.Dispose(); operationCancellation?.Dispose(); };
        // The manager check is due every 30 minutes whatever screen is shown. The addon check
        // needs an idle dashboard with no dialog open. It runs on every tick while pending is
        // non-empty: with one pending addon it retries each 60 seconds until the game has exited.
        timer.Tick += async (_, _) =>
        {
            if (!exitRequested && DateTimeOffset.UtcNow - lastManagerAttempt >= TimeSpan.FromMinutes(30)) await CheckManagerAsync(true);
            if (busy || dialogOpen || !dashboard || exitRequested) return;
            if (pending.Count > 0 || DateTimeOffset.UtcNow - lastCheck >= TimeSpan.FromMinutes(30)) await RunAsync(() => CheckAndUpdateAsync(settings.AutoUpdate));
        };
        // This early return skips loading settings, the manager updater and the Opened handler, so
        // the timer never starts for this screen.
        if (alreadyRunning || startupMessage is not null)
        {
            var close = MakeButton("关闭", () => { Close(); return Task.CompletedTask; }, true);
            var root = new StackPanel { Margin = new Thickness(32), Spacing = 18 };
            root.Children.Add(Text("我的无限", 24, true));
            root.Children.Add(Text(startupMessage ?? "程序已经在运行。", 14));
            root.Children.Add(close);
            Content = root;
            return;
        }
        // On a load failure, settings stays the default instance and the reason is passed on to
        // the setup screen.
        try { settings = store.Load(); }
        catch (Exception ex) { startupMessage = "原有设置无法读取，请重新选择目录。" + FriendlyError(ex); }
        InitializeManagerUpdates();
        if (string.IsNullOrWhiteSpace(settings.GameDirectory)) ShowSetup(startupMessage);
        else
        {
            // A saved directory that no longer resolves sends the user to setup with the error
            // shown.
            try { settings.GameDirectory = GamePaths.Resolve(settings.GameDirectory); ShowDashboard(); }
            catch (Exception ex) { ShowSetup("之前的游戏目录暂时不可用，请重新选择。\n" + FriendlyError(ex)); }
        }
        Opened += async (_, _) =>
        {
            timer.Start();
            // Not awaited, so the addon check can start without waiting for the manager check.
            _ = CheckManagerAsync(true);
            if (dashboard) await RunAsync(() => CheckAndUpdateAsync(settings.AutoUpdate));
        };
    }

    private static TextBlock Text(string value, double size = 14, bool bold = false, IBrush? color = null) => new()
    { Text = value, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal, Foreground = color ?? Ink, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// The click handler awaits the action, so callers pass any async work as a Task-returning
    /// delegate; primary picks accent colours and compact picks the smaller size.
    /// </summary>
    private static Button MakeButton(string label, Func<Task> action, bool primary = false, bool compact = false)
    {
        var button = new Button { Content = label, Padding = compact ? new Thickness(12, 5) : new Thickness(16, 8), MinHeight = compact ? 30 : 36, FontSize = compact ? 12 : 13, CornerRadius = new CornerRadius(8), FontWeight = FontWeight.SemiBold, Background = primary ? Accent : Raised, Foreground = primary ? OnAccent : Ink, BorderBrush = primary ? Accent : Line, BorderThickness = new Thickness(1) };
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Card container used for every panel and row, with default padding when none is given.
    /// </summary>
    private static Border Surface(Control child, Thickness? padding = null) => new()
    {
        Background = Card,
        BorderBrush = Line,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = padding ?? new Thickness(18, 14),
        Child = child
    };
}
