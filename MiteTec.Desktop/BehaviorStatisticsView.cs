/*
 * Reads behavior records from the local game directory through BehaviorDataService and shows, for
 * a chosen character and date range, totals, insights, efficiency comparisons, a daily trend,
 * spells and zones. It can also send a summary to a configured model for a coaching review.
 * RefreshAsync loads the data and is started by the refresh button, by a 30-second timer that runs
 * only while the page is both active and attached, and by a directory change; each successful load
 * is kept in data and passed to RenderResults. RenderResults rebuilds every section from data and
 * the two combo boxes, then sets currentAnalysis and currentCharacters, which the AI panel reads.
 * UpdateAiContext turns the filters and summary into a key and clears or cancels AI output
 * whenever that key changes, so a reply is only shown next to the inputs it was made from.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MiteTec.Core;

namespace MiteTec.Desktop;

public sealed class BehaviorStatisticsView : UserControl, IDisposable
{
    /// <summary>
    /// Shared palette, parsed once and reused by every control the view builds; Ink is also the
    /// default text color in Label.
    /// </summary>
    private static readonly IBrush Ink = Brush.Parse("#EEF1FF");
    private static readonly IBrush Muted = Brush.Parse("#A3ABCB");
    private static readonly IBrush Blue = Brush.Parse("#7C93FF");
    private static readonly IBrush Line = Brush.Parse("#232B48");
    private static readonly IBrush Soft = Brush.Parse("#1B2242");
    private static readonly IBrush Card = Brush.Parse("#121830");
    private static readonly IBrush OnAccent = Brush.Parse("#0B1030");
    private static readonly IBrush WarnText = Brush.Parse("#F2B35C");
    private static readonly IBrush WarnFill = Brush.Parse("#2A2316");
    private static readonly IBrush Positive = Brush.Parse("#70DDB0");
    private static readonly IBrush PositiveFill = Brush.Parse("#102C26");

    private readonly BehaviorDataService service;
    /// <summary>
    /// Only UpdatePolling starts this timer, and UpdatePolling and Dispose stop it; each tick calls
    /// RefreshAsync, which turns a tick during a running load into one queued rerun.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Item 0 is always the all-characters entry and item i (i ≥ 1) maps to characterOptions[i -
    /// 1], which is why every lookup checks SelectedIndex against characterOptions.Count before
    /// indexing.
    /// </summary>
    private readonly ComboBox character = new() { MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Indexes 0 to 3 mean today, 7 days, 30 days and all dates; the switches in RenderResultsCore
    /// rely on this order for the date filter, the comparison window and the range label.
    /// </summary>
    private readonly ComboBox range = new() { MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly Button refresh;
    private readonly TextBlock status = Label("等待读取本机存档…", 13, false, Muted);
    private readonly TextBlock saved = Label("最近写盘：尚未读取", 13, false, Muted);
    private readonly TextBlock source = Label("", 12, false, Muted);
    /// <summary>
    /// Replaced after each successful load with a variant that depends on whether the game is
    /// running.
    /// </summary>
    private readonly TextBlock saveHint = Label("这里展示最近一次写盘的记录。游戏中 /reload 或退出角色后刷新；页面可见时每 30 秒检查。", 13, false, Ink);
    private readonly ProgressBar loading = new()
    {
        Height = 3,
        IsIndeterminate = true,
        IsVisible = false
    };
    private readonly StackPanel metricsHost = new() { Spacing = 12 };
    private readonly StackPanel notices = new() { Spacing = 7 };
    private readonly StackPanel results = new() { Spacing = 20 };
    private readonly BehaviorAiSettingsStore aiStore;
    /// <summary>
    /// Holds the settings last loaded or read from the fields; ReadAiFields overwrites it and
    /// SaveAi reads it back to pick its status message.
    /// </summary>
    private BehaviorAiSettings aiSettings;
    private readonly CheckBox aiEnabled = new() { Content = "启用 AI 复盘（默认关闭）" };
    private readonly StackPanel aiSettingsPanel = new() { Spacing = 10 };
    private readonly ComboBox aiProvider = new() { MinHeight = 38, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBox aiEndpoint = new() { MinHeight = 38, Watermark = "https://…/v1" };
    private readonly TextBox aiModel = new() { MinHeight = 38, Watermark = "模型名称" };
    private readonly TextBox aiKey = new() { MinHeight = 38, PasswordChar = '•', Watermark = "API Key（本机模型可留空）" };
    private readonly CheckBox aiRemember = new() { Content = "在本机保存密钥（明文设置文件）" };
    private readonly TextBlock aiPresetNote = Label("", 12, false, Muted);
    private readonly TextBox aiQuestion = new() { MinHeight = 38, Watermark = "想重点问什么？例如：为什么我最近练级变慢了（可选）", MaxLength = 200 };
    private readonly Button aiGenerate;
    private readonly Button aiCancel;
    /// <summary>
    /// Shows the exact rules and summary text that would be sent; while a request runs it is pinned
    /// to aiSentPreview.
    /// </summary>
    private readonly TextBox aiPreview = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 320, FontFamily = new FontFamily("Consolas, Menlo, monospace"), FontSize = 12 };
    private readonly TextBlock aiStatus = Label("", 12, false, Muted);
    private readonly SelectableTextBlock aiResult = new() { FontSize = 14, Foreground = Ink, TextWrapping = TextWrapping.Wrap, LineHeight = 23 };
    private readonly Border aiResultHost;
    /// <summary>
    /// Token source of the AI request in flight, or null when none is running.
    /// </summary>
    private CancellationTokenSource aiCancellation;
    /// <summary>
    /// Set by RenderResultsCore only when the range has days to analyze; while it is null,
    /// generation is disabled and the preview says there is nothing to send.
    /// </summary>
    private BehaviorAnalysis currentAnalysis;
    private List<BehaviorCharacter> currentCharacters = new();
    /// <summary>
    /// Key made of the character, the range index and the summary text that the current AI output
    /// belongs to.
    /// </summary>
    private string aiContext = "";
    /// <summary>
    /// Text captured when a request starts, so the preview keeps showing what was sent even if the
    /// question box is edited meanwhile.
    /// </summary>
    private string aiSentPreview = "";
    private bool aiRunning;
    /// <summary>
    /// True while BuildAiPanel fills the fields, so the provider SelectionChanged handler does not
    /// take the initial selection as a user change and wipe the key.
    /// </summary>
    private bool changingAi;
    private string gameDirectory;
    /// <summary>
    /// Last successful dashboard; null before the first load and after a directory change, and kept
    /// unchanged when a later refresh fails.
    /// </summary>
    private BehaviorDashboard data;
    /// <summary>
    /// Token source of the load in progress, so a directory change, hiding the page or Dispose can
    /// cancel it.
    /// </summary>
    private CancellationTokenSource refreshCancellation;
    private bool attached;
    /// <summary>
    /// Loading and polling need both flags: active comes from SetActive and attached from the
    /// visual tree events.
    /// </summary>
    private bool active;
    private bool disposed;
    private bool refreshing;
    /// <summary>
    /// Set when a refresh is asked for during a running load; that load's finally block starts one
    /// more.
    /// </summary>
    private bool refreshRequested;
    /// <summary>
    /// Suppresses the character SelectionChanged handler while UpdateCharacters swaps the items,
    /// since RefreshAsync renders once right afterwards.
    /// </summary>
    private bool changingFilters;
    /// <summary>
    /// Characters behind the combo box entries after the first; replaced only in UpdateCharacters.
    /// </summary>
    private List<BehaviorCharacter> characterOptions = new();

    public BehaviorStatisticsView(
        BehaviorDataService service,
        string gameDirectory,
        BehaviorAiSettingsStore aiStore)
    {
        this.service = service;
        this.gameDirectory = gameDirectory;
        this.aiStore = aiStore;
        // Loaded before the panel is built because BuildAiPanel copies these values into the
        // fields.
        aiSettings = aiStore.Load();
        aiGenerate = new() { Content = "生成 AI 复盘", MinHeight = 40, Padding = new Thickness(18, 9), CornerRadius = new(7), Background = Blue, Foreground = OnAccent, FontWeight = FontWeight.SemiBold };
        aiCancel = new() { Content = "停止", MinHeight = 40, Padding = new(16, 9), CornerRadius = new(7), IsVisible = false };
        aiResultHost = new() { Background = Soft, CornerRadius = new(9), Padding = new Thickness(18, 14), Child = aiResult, IsVisible = false };
        refresh = new() { Content = "刷新本机数据", MinHeight = 42, Padding = new Thickness(18, 10), CornerRadius = new(10), Background = Blue, Foreground = OnAccent, FontWeight = FontWeight.SemiBold };
        Avalonia.Automation.AutomationProperties.SetName(character, "统计角色");
        Avalonia.Automation.AutomationProperties.SetName(range, "统计日期范围");
        Avalonia.Automation.AutomationProperties.SetName(refresh, "刷新本机行为数据");
        character.ItemsSource = new[] { "全部角色" };
        character.SelectedIndex = 0;
        range.ItemsSource = new[] { "今日", "最近 7 天", "最近 30 天", "全部日期" };
        // Defaults to the 7-day range.
        range.SelectedIndex = 1;
        // The range handler needs no guard because the code sets range.SelectedIndex only once,
        // before its handler is attached.
        character.SelectionChanged += (_, _) => { if (!changingFilters) RenderResults(); };
        range.SelectionChanged += (_, _) => RenderResults();
        refresh.Click += async (_, _) => await RefreshAsync();
        timer.Tick += async (_, _) => await RefreshAsync();
        // Attaching or detaching starts or stops polling through UpdatePolling, which also
        // refreshes at once when polling begins.
        AttachedToVisualTree += (_, _) => { attached = true; UpdatePolling(); };
        DetachedFromVisualTree += (_, _) => { attached = false; UpdatePolling(); };

        var controls = new Grid { ColumnDefinitions = new("3*,2*,Auto"), ColumnSpacing = 14 };
        controls.Children.Add(new StackPanel { Spacing = 6, Children = { Label("角色", 12, true, Muted), character } });
        // The UTC+08:00 in this label matches DayOffset, which decides what counts as today.
        var rangePanel = new StackPanel { Spacing = 6, Children = { Label("日期范围 · UTC+08:00", 12, true, Muted), range } };
        Grid.SetColumn(rangePanel, 1);
        controls.Children.Add(rangePanel);
        refresh.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetColumn(refresh, 2);
        controls.Children.Add(refresh);

        var page = new StackPanel { Margin = new Thickness(36, 20, 36, 32), Spacing = 16 };
        page.Children.Add(new StackPanel
        {
            Spacing = 5,
            Children =
            {
                Label("了解你在游戏里做了什么。", 25, true),
                Label("按角色与日期查看游戏行为。存档在本机读取、分析与保存。", 13, false, Muted)
            }
        });
        page.Children.Add(Surface(new StackPanel
        {
            Spacing = 8,
            Children = { controls, loading, status, saved, source }
        }, new Thickness(18)));
        page.Children.Add(metricsHost);
        page.Children.Add(new Border
        {
            Background = Soft,
            CornerRadius = new(9),
            Padding = new(18, 12),
            Child = saveHint
        });
        page.Children.Add(notices);
        page.Children.Add(results);
        page.Children.Add(BuildAiPanel());
        page.Children.Add(Label(
            "采集时长包含插件观察到的战斗与非战斗时间；战斗次数按进入战斗计算。"
            + "施法失败只是事件记录，不代表误操作。",
            12, false, Muted));
        // Disabling horizontal scrolling gives the page a fixed width, so wrapped labels and the
        // card layout adapt to the window instead of growing sideways.
        Content = new ScrollViewer { Content = page, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        // data is still null here, so this shows the waiting empty state and sets the AI panel to
        // its no-statistics state before any load.
        RenderResults();
    }

    /// <summary>
    /// Called when the page is shown or hidden; repeating the same value is ignored so polling is
    /// not restarted and no extra refresh is fired.
    /// </summary>
    public void SetActive(bool value)
    {
        if (disposed || active == value) return;
        active = value;
        UpdatePolling();
    }

    /// <summary>
    /// Cancels the load for the old directory and drops its data so old records never appear under
    /// the new path. If the old load is still winding down, RefreshAsync only sets
    /// refreshRequested, and the old load's finally block starts the new one.
    /// </summary>
    public void SetGameDirectory(string value)
    {
        if (disposed || gameDirectory == value) return;
        gameDirectory = value;
        refreshCancellation?.Cancel();
        data = null;
        RenderResults();
        if (active && attached) _ = RefreshAsync();
    }

    private void UpdatePolling()
    {
        // Stopping first means turning polling back on restarts the 30-second countdown from now.
        timer.Stop();
        if (disposed || !active || !attached)
        {
            // Hiding or detaching also cancels a running load, so no work continues for an
            // invisible page.
            refreshCancellation?.Cancel();
            return;
        }
        timer.Start();
        // Refreshes immediately when polling begins instead of waiting for the first tick.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Loads the dashboard off the UI thread and updates the header texts. Only one load runs at a
    /// time; any number of requests during it collapse into a single rerun afterwards.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (disposed || !active || !attached) return;
        if (refreshing)
        {
            refreshRequested = true;
            return;
        }
        refreshing = true;
        refreshRequested = false;
        // A new source per run, so canceling one run never affects the next.
        var cancellation = new CancellationTokenSource();
        refreshCancellation = cancellation;
        // The directory is captured so the result can be compared with gameDirectory after the
        // await; a result for a directory that has since changed is dropped.
        var directory = gameDirectory;
        refresh.IsEnabled = false;
        loading.IsVisible = true;
        status.Text = "正在读取并分析本机存档…";
        status.Foreground = Muted;
        try
        {
            // Task.Run keeps file reading and analysis off the UI thread; passing the token to
            // Task.Run as well skips the work if cancellation happens before it starts.
            var loaded = await Task.Run(() => service.RefreshAsync(directory, cancellation.Token), cancellation.Token);
            // Turns a late cancellation into the silent catch below even when the service finished
            // anyway, so canceled results are never shown.
            cancellation.Token.ThrowIfCancellationRequested();
            if (disposed || directory != gameDirectory) return;
            data = loaded;
            // Runs before RenderResults so the character options and selection match the new data.
            UpdateCharacters();
            status.Text = $"已刷新 · {loaded.RefreshedAt.ToOffset(DayOffset):MM-dd HH:mm:ss} · 仅本机分析";
            saved.Text = loaded.LatestSavedAt == null
                ? "最近写盘：尚无可读取的记录"
                : $"最近写盘：{loaded.LatestSavedAt.Value.ToOffset(DayOffset):yyyy-MM-dd HH:mm:ss}（UTC+08:00）";
            source.Text = loaded.CollectorInstalled
                ? "玩家行为采集插件：v" + (loaded.CollectorVersion ?? "未知") + " 试用版"
                : "当前目录未检测到玩家行为采集插件。已归档的历史仍可查看。";
            saveHint.Text = loaded.IsGameRunning
                ? "游戏运行中，仅显示最近写盘的记录。脱战后 /reload 或登出，再刷新；页面可见时每 30 秒检查。"
                : "这里展示最近一次写盘的记录。游戏中 /reload 或退出角色后刷新；页面可见时每 30 秒检查。";
            // Renders only after the texts are updated, with the refreshed data and character
            // list.
            RenderResults();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // Clearing the analysis makes GenerateAiAsync return early until the next render; data
            // and the sections already on screen stay as they were.
            currentAnalysis = null;
            currentCharacters = new List<BehaviorCharacter>();
            if (!disposed)
            {
                status.Text = "本机数据暂时无法读取。请检查游戏目录是否可访问，再点击刷新。已显示的历史统计仍然保留。";
                status.Foreground = WarnText;
            }
        }
        finally
        {
            // The field is cleared only if it still refers to this run's source, because the
            // source is disposed on the next line.
            if (ReferenceEquals(refreshCancellation, cancellation)) refreshCancellation = null;
            cancellation.Dispose();
            // Reset before the rerun check, so the rerun is not merged into the run that is
            // ending.
            refreshing = false;
            if (!disposed)
            {
                refresh.IsEnabled = true;
                loading.IsVisible = false;
                // At most one queued rerun, and only while the page is still visible.
                if (refreshRequested && active && attached) _ = RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Rebuilds the character list from data and keeps the earlier choice by Id rather than by
    /// position, since a reload can add, drop or reorder characters. Example: options [A, B] with B
    /// selected (index 2); after a reload giving [C, B], B is found at position 1 and index 2 is
    /// kept; if B is gone, FindIndex gives −1, +1 gives 0, and the all-characters entry is
    /// selected.
    /// </summary>
    private void UpdateCharacters()
    {
        var selectedId = character.SelectedIndex > 0 && character.SelectedIndex <= characterOptions.Count
            ? characterOptions[character.SelectedIndex - 1].Id
            : null;
        characterOptions = data?.Characters ?? new List<BehaviorCharacter>();
        changingFilters = true;
        // Option k lands at combo index k + 1 because index 0 is the all-characters entry.
        character.ItemsSource = new[] { "全部角色" }.Concat(characterOptions.Select(x => x.DisplayName)).ToArray();
        character.SelectedIndex = selectedId == null ? 0
            : Math.Max(0, characterOptions.FindIndex(x => x.Id == selectedId) + 1);
        changingFilters = false;
    }

    /// <summary>
    /// If analysis or section building throws, the page gets one message card instead of half-built
    /// sections. The AI context and state are updated in every case, because the filters or the
    /// analysis may have changed.
    /// </summary>
    private void RenderResults()
    {
        if (disposed) return;
        try { RenderResultsCore(); }
        catch (Exception)
        {
            metricsHost.Children.Clear();
            results.Children.Clear();
            metricsHost.Children.Add(Empty("这份记录暂时无法生成统计", "请刷新重读，或切换角色与日期范围后再试。本机归档的历史不会被清除。"));
        }
        finally
        {
            UpdateAiContext();
            UpdateAiState();
        }
    }

    /// <summary>
    /// Clears every section and the analysis before anything else, so each early return leaves the
    /// AI panel with nothing to send.
    /// </summary>
    private void RenderResultsCore()
    {
        notices.Children.Clear();
        metricsHost.Children.Clear();
        results.Children.Clear();
        currentAnalysis = null;
        currentCharacters = new List<BehaviorCharacter>();
        if (data == null)
        {
            metricsHost.Children.Add(Empty(
                "准备读取你的游戏记录",
                "选择行为统计页后会读取当前游戏目录。首次使用需要先加载采集插件，再 /reload 或退出角色写入存档。"));
            return;
        }

        // A valid single choice gives a one-element array; the all-characters entry gives every
        // option.
        var selected = character.SelectedIndex > 0 && character.SelectedIndex <= characterOptions.Count
            ? new[] { characterOptions[character.SelectedIndex - 1] }
            : characterOptions.ToArray();
        // Today is taken at UTC+08:00, not the viewer's zone: at 20:00 UTC it is already the next
        // day here.
        var today = DateOnly.FromDateTime(DateTimeOffset.UtcNow.ToOffset(DayOffset).DateTime);
        // First included day: today − 6 gives seven days counting today, today − 29 gives thirty,
        // and null means no lower bound.
        DateOnly? first = range.SelectedIndex switch
        {
            0 => today,
            1 => today.AddDays(-6),
            2 => today.AddDays(-29),
            _ => null
        };
        // Days whose Date does not parse as yyyy-MM-dd are dropped, and so are days after today.
        var days = selected.SelectMany(x => x.Days).Where(x =>
            DateOnly.TryParseExact(x.Date, "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            && day <= today && (first == null || day >= first)).ToList();
        // A comparison window of the same length just before the chosen range: yesterday for
        // today, today − 13 … today − 7 for 7 days, today − 59 … today − 30 for 30 days, and none
        // for all dates.
        var window = range.SelectedIndex switch
        {
            0 => (Start: today.AddDays(-1), End: today.AddDays(-1), Label: "昨日"),
            1 => (Start: today.AddDays(-13), End: today.AddDays(-7), Label: "前 7 天"),
            2 => (Start: today.AddDays(-59), End: today.AddDays(-30), Label: "前 30 天"),
            _ => ((DateOnly Start, DateOnly End, string Label)?)null
        };
        // Null for all dates, which has no window; an empty list means a window that has no
        // records.
        var comparisonSource = window == null
            ? null
            : selected.SelectMany(x => x.Days).Where(x =>
                DateOnly.TryParseExact(x.Date, "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                && day >= window.Value.Start && day <= window.Value.End).ToList();
        var rangeLabel = range.SelectedIndex switch { 0 => "今日", 1 => "最近 7 天", 2 => "最近 30 天", _ => "全部日期" };
        // Notices are rendered before the empty-state checks, so warnings still show when the
        // range has no days.
        RenderNotices(days);

        // Tests all stored characters, not the selection, to tell "no records at all" apart from
        // "nothing in this range".
        if (data.Characters.Count == 0)
        {
            metricsHost.Children.Add(Empty(
                "还没有可统计的游戏记录",
                "加载玩家行为采集插件后正常游戏，再输入 /reload 或退出角色。点击“刷新本机数据”即可查看；无需连接网络。"));
            return;
        }
        if (days.Count == 0)
        {
            metricsHost.Children.Add(Empty(
                "这个日期范围还没有记录",
                "可以切换“全部日期”查看已归档的历史；刚完成的行为需要先在游戏中 /reload 或退出角色写盘。"));
            return;
        }

        // Each metric is a plain sum over the filtered days, so several characters on one date add
        // up.
        var counts = days.Select(x => x.Counts).ToList();
        var seconds = counts.Sum(x => x.CollectedSeconds);
        var combat = counts.Sum(x => x.CombatSeconds);
        var nonCombat = counts.Sum(x => x.NonCombatSeconds);
        // Seconds whose combat state is unknown; they are part of CollectedSeconds, so the note
        // below says so rather than adding them again.
        var unknown = counts.Sum(x => x.UnknownCombatSeconds);
        var entries = counts.Sum(x => x.CombatEntries);
        var successes = counts.Sum(x => x.CastSuccesses);
        var failures = counts.Sum(x => x.CastFailures);
        var levels = counts.Sum(x => x.LevelsGained);
        var metrics = new[]
        {
            ("采集时长", Duration(seconds), $"战斗 {Duration(combat)} · 非战斗 {Duration(nonCombat)}"),
            ("战斗次数", Number(entries), $"已脱战 {Number(counts.Sum(x => x.CombatsCompleted))} 次"),
            ("施法成功", Number(successes), $"失败事件 {Number(failures)} 次"),
            ("获得经验", Number(counts.Sum(x => x.XpGained)), $"升级 {Number(levels)} 次"),
            ("完成任务", Number(counts.Sum(x => x.QuestsTurnedIn)), $"接受任务 {Number(counts.Sum(x => x.QuestsAccepted))} 次"),
            ("死亡", Number(counts.Sum(x => x.Deaths)), "已记录的角色死亡事件")
        };
        var metricGrid = new Grid { ColumnSpacing = 14, RowSpacing = 14 };
        foreach (var (title, value, detail) in metrics)
        {
            metricGrid.Children.Add(Surface(new StackPanel
            {
                Spacing = 9,
                Children =
                {
                    Label(title, 13, true, Muted),
                    Label(value, 27, true, Blue),
                    Label(detail, 12, false, Muted)
                }
            }, new Thickness(16)));
        }
        // Two columns when the grid is measured narrower than 820, otherwise three, which includes
        // before the first layout when Width is 0. With six cards, 3 columns give (6 + 2) / 3 = 2
        // rows and 2 columns give (6 + 1) / 2 = 3 rows; card i goes to column i % columns and row
        // i / columns.
        void LayoutCards()
        {
            var columns = metricGrid.Bounds.Width > 0 && metricGrid.Bounds.Width < 820 ? 2 : 3;
            metricGrid.ColumnDefinitions = new(string.Join(",", Enumerable.Repeat("*", columns)));
            metricGrid.RowDefinitions = new(string.Join(",", Enumerable.Repeat("Auto", (metrics.Length + columns - 1) / columns)));
            for (var i = 0; i < metricGrid.Children.Count; i++)
            {
                Grid.SetColumn(metricGrid.Children[i], i % columns);
                Grid.SetRow(metricGrid.Children[i], i / columns);
            }
        }
        // Re-runs the layout whenever the grid is resized, so the column count follows the window
        // width.
        metricGrid.SizeChanged += (_, _) => LayoutCards();
        LayoutCards();
        metricsHost.Children.Add(metricGrid);
        if (unknown > 0)
        {
            metricsHost.Children.Add(Label(
                $"另有 {Duration(unknown)} 的记录无法确定战斗状态，已计入采集时长。",
                12, false, Muted));
        }

        // For all dates there is no window, and the fallback label is passed along with a null
        // comparison.
        var analysis = BehaviorInsights.Analyze(days, comparisonSource, rangeLabel, window?.Label ?? "上一周期");
        currentAnalysis = analysis;
        // Saved with the analysis because BehaviorAiCoach.BuildSummary needs both.
        currentCharacters = selected.ToList();
        // The mixed-character hint appears only when more than one character is merged; all
        // characters with just one stored character does not count as mixed.
        results.Children.Add(BuildInsights(analysis, selected.Length > 1));
        results.Children.Add(BuildEfficiency(analysis));
        results.Children.Add(BuildTrend(days));
        results.Children.Add(BuildSpells(analysis));
        results.Children.Add(BuildZones(analysis));
    }

    /// <summary>
    /// Lists each insight as a colored card with a tone tag, a title marked when the sample is
    /// small, the evidence, and a suggestion when there is one.
    /// </summary>
    private static Control BuildInsights(BehaviorAnalysis analysis, bool mixedCharacters)
    {
        var copy = "根据本机统计自动生成，只在样本足够时给出判断；每条都附上所依据的数字。"
            + (mixedCharacters ? "当前为多个角色合并，选择单个角色可得到更准确的建议。" : "");
        var stack = Section("关键发现", copy);
        if (analysis.Insights.Count == 0)
        {
            stack.Children.Add(Label("当前范围没有明显需要注意的地方。继续游戏积累更多记录后，这里会给出对比与建议。", 13, false, Muted));
        }
        foreach (var insight in analysis.Insights)
        {
            // Attention and Positive get their own tag and colors; any other tone is shown as
            // reference in blue.
            var (tag, color, fill) = insight.Tone switch
            {
                InsightTone.Attention => ("需要注意", WarnText, WarnFill),
                InsightTone.Positive => ("做得好", Positive, PositiveFill),
                _ => ("参考", Blue, Soft)
            };
            var header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new Border
                    {
                        Background = color,
                        CornerRadius = new(5),
                        Padding = new(8, 2),
                        Child = Label(tag, 12, true, OnAccent),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    Label(insight.Title + (insight.LowSample ? "（样本较少）" : ""), 15, true)
                }
            };
            var body = new StackPanel { Spacing = 7, Children = { header, Label(insight.Evidence, 13) } };
            // An empty suggestion adds no line.
            if (insight.Suggestion.Length > 0)
            {
                body.Children.Add(Label("建议：" + insight.Suggestion, 13, false, Muted));
            }
            stack.Children.Add(new Border
            {
                Background = fill,
                BorderBrush = color,
                BorderThickness = new(4, 0, 0, 0),
                CornerRadius = new(6),
                Padding = new(16, 12),
                Child = body
            });
        }
        return Surface(stack);
    }

    /// <summary>
    /// Builds a table of efficiency rates for the current period, and, when a previous period
    /// exists, its values plus a change column scored by Change.
    /// </summary>
    private static Control BuildEfficiency(BehaviorAnalysis analysis)
    {
        var current = analysis.Current;
        var previous = analysis.Previous;
        var stack = Section(
            "效率指标",
            previous == null
                ? "样本不足的指标显示为“—”。选择今日、7 天或 30 天时会与上一个同长度周期对比。"
                : "与" + analysis.PreviousLabel + "对比 · 样本不足的指标显示为“—”");

        (string Name, Func<BehaviorPeriodStats, double?> Value, Func<double, string> Format, int Better, bool Points)[] rows =
        {
            ("每小时经验", x => x.XpPerHour, BehaviorInsights.Number, 1, false),
            ("每小时完成任务", x => x.QuestsPerHour, BehaviorInsights.OneDecimal, 1, false),
            ("平均每级用时", x => x.HoursPerLevel, BehaviorInsights.Hours, -1, false),
            ("战斗时间占比", x => x.CombatShare, BehaviorInsights.Percent, 0, true),
            ("平均每场战斗", x => x.AverageCombatSeconds, BehaviorInsights.Seconds, -1, false),
            ("每百场战斗死亡", x => x.DeathsPer100Combats, BehaviorInsights.OneDecimal, -1, false),
            ("施法失败事件率", x => x.CastFailureRate, BehaviorInsights.Percent, -1, true),
            ("施法中断事件率", x => x.CastInterruptRate, BehaviorInsights.Percent, -1, true)
        };
        var grid = new Grid { ColumnDefinitions = new("2*,*,*,*"), ColumnSpacing = 12 };
        // Without a previous period the last two headers are blank and the rows below add no cells
        // to those columns.
        var headers = new[] { "指标", analysis.PeriodLabel, previous == null ? "" : analysis.PreviousLabel,
            previous == null ? "" : "变化" };
        for (var column = 0; column < headers.Length; column++)
        {
            var text = Label(headers[column], 12, true, Muted);
            if (column > 0) text.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(text, column);
            grid.Children.Add(text);
        }
        stack.Children.Add(grid);
        // For each row, Better is +1 when a rise is good, −1 when a fall is good and 0 when
        // neither; Points marks shares that are compared in percentage points rather than as
        // relative change.
        foreach (var row in rows)
        {
            var value = row.Value(current);
            var previousValue = previous == null ? null : row.Value(previous);
            var rowGrid = new Grid { ColumnDefinitions = new("2*,*,*,*"), ColumnSpacing = 12 };
            rowGrid.Children.Add(Label(row.Name, 13, true));
            // A null rate means the sample was too small and is shown as a dash.
            var cell = Label(value == null ? "—" : row.Format(value.Value), 13, true, Blue);
            cell.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(cell, 1);
            rowGrid.Children.Add(cell);
            if (previous != null)
            {
                var old = Label(previousValue == null ? "—" : row.Format(previousValue.Value), 13, false, Muted);
                old.TextAlignment = TextAlignment.Right;
                Grid.SetColumn(old, 2);
                rowGrid.Children.Add(old);
                var (change, score) = Change(value, previousValue, row.Better, row.Points);
                // Scored changes are bold, green for better and amber for worse; unscored ones
                // stay muted.
                var delta = Label(change, 12, score != 0, score > 0 ? Positive : score < 0 ? WarnText : Muted);
                delta.TextAlignment = TextAlignment.Right;
                Grid.SetColumn(delta, 3);
                rowGrid.Children.Add(delta);
            }
            stack.Children.Add(rowGrid);
        }
        return Surface(stack);
    }

    // A small change is not meaningful and is labelled as unchanged.
    private static (string Text, int Score) Change(double? current, double? previous, int better, bool points)
    {
        // If either side is missing there is a dash and no score.
        if (current is not { } now || previous is not { } before) return ("—", 0);
        // Shares use the difference times 100: 0.42 → 0.35 gives −7 points. Other rates use
        // relative change: 1200 → 1500 gives 1500 / 1200 − 1 = 0.25. A previous value of zero
        // gives NaN, which the next check turns into a dash.
        var moved = points ? (now - before) * 100 : before == 0 ? double.NaN : now / before - 1;
        if (!double.IsFinite(moved)) return ("—", 0);
        // Thresholds are under 1 point for shares and under 5% otherwise; for example 1000 → 1040
        // is 0.04 and shows as unchanged.
        if (points ? Math.Abs(moved) < 1 : Math.Abs(moved) < 0.05) return ("持平", 0);
        var text = points ? $"{(moved > 0 ? "+" : "−")}{Math.Abs(moved):0} 个百分点" : BehaviorInsights.Signed(moved);
        // The score is +1 when the direction matches Better. For hours per level (Better −1), 10 →
        // 8 hours gives −0.2, its sign equals Better, so it is labeled an improvement; neutral
        // rows get score 0 and no suffix.
        var score = better == 0 ? 0 : Math.Sign(moved) == better ? 1 : -1;
        return (text + (score > 0 ? " 改善" : score < 0 ? " 变差" : ""), score);
    }

    /// <summary>
    /// Collects record notes from the service and from the filtered days and shows them in one
    /// warning box, or adds nothing when no message remains.
    /// </summary>
    private void RenderNotices(List<BehaviorDay> days)
    {
        if (data == null) return;
        // Drops blank notes and the service's generic legacy notice, which is replaced by a
        // range-specific one below; the game-running note is also dropped while the game runs,
        // because saveHint already says that.
        var messages = data.Notices.Where(x =>
            !string.IsNullOrWhiteSpace(x) &&
            x != "包含旧版已保存片段，时长为片段估算、次数可能不完整；不代表全部游戏行为。" &&
            (!data.IsGameRunning || x != "游戏运行中：这里显示最近写盘的数据。脱战后输入 /reload 或登出，再刷新可更新统计。")).ToList();
        // Legacy data inside the range gets one combined message, worded by whether any day is
        // also partial.
        if (days.Any(x => x.HasLegacyData))
        {
            messages.Add(days.Any(x => x.IsPartial)
                ? "含旧版片段与不完整记录：时长为估算、次数可能遗漏，不能代表全部游戏行为。"
                : "含旧版已保存片段：时长为估算、次数可能不完整，不能代表全部游戏行为。");
        }
        else
        {
            // The range has no legacy days, but the archive elsewhere does, so a milder note about
            // the history is shown.
            if (data.Notices.Contains("包含旧版已保存片段，时长为片段估算、次数可能不完整；不代表全部游戏行为。"))
            {
                messages.Add("历史归档含旧版片段：时长为估算、次数可能不完整，不能代表全部游戏行为。");
            }
            if (days.Any(x => x.IsPartial))
            {
                messages.Add("当前范围记录不完整，部分行为或时长可能未被采集。");
            }
        }
        if (days.Any(x => x.DetailDropped > 0))
        {
            messages.Add("部分原始事件明细已达容量上限；新版日累计继续统计。");
        }
        // Compares instants, so the fixed display offset does not matter; a save more than 24
        // hours old is flagged.
        if (data.LatestSavedAt is { } saved && DateTimeOffset.UtcNow - saved > TimeSpan.FromDays(1))
        {
            messages.Add("最近写盘已超过 24 小时，当前显示历史记录。请在游戏写盘后刷新。");
        }
        // Distinct stops the same text from appearing twice when the service and the day checks
        // agree.
        var unique = messages.Distinct().ToList();
        if (unique.Count == 0) return;

        var stack = new StackPanel { Spacing = 8, Children = { Label("记录说明", 13, true, WarnText) } };
        foreach (var message in unique)
        {
            stack.Children.Add(Label("• " + message, 12, false, WarnText));
        }
        notices.Children.Add(new Border
        {
            Padding = new Thickness(18, 14),
            CornerRadius = new(9),
            Background = WarnFill,
            Child = stack
        });
    }

    /// <summary>
    /// Groups by the date string, so several characters on one date merge into one row. Newest
    /// dates come first because yyyy-MM-dd strings sort in date order.
    /// </summary>
    private static Control BuildTrend(List<BehaviorDay> days)
    {
        var groups = days.GroupBy(x => x.Date).OrderByDescending(x => x.Key)
            .Select(x => new
            {
                Date = x.Key,
                Seconds = x.Sum(d => d.Counts.CollectedSeconds),
                Combat = x.Sum(d => d.Counts.CombatEntries),
                Casts = x.Sum(d => d.Counts.CastSuccesses)
            }).ToList();
        var stack = Section("每日趋势", $"{groups.Count} 个有记录的日期 · 按采集时长显示条形，数字为实际统计");
        // groups always has an entry here because RenderResultsCore returns earlier when days is
        // empty; Math.Max keeps Maximum at least 1 when all times are zero.
        var maxSeconds = Math.Max(1, groups.Max(x => x.Seconds));
        foreach (var group in groups)
        {
            var grid = new Grid { ColumnDefinitions = new("104,*,2*"), ColumnSpacing = 16 };
            grid.Children.Add(Label(group.Date, 13, true));
            // Negative totals are clamped to 0 so the bar stays within its range.
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = maxSeconds,
                Value = Math.Max(0, group.Seconds),
                Height = 7,
                Foreground = Blue,
                Background = Soft,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Screen readers get the date and duration, since the bar itself carries no text.
            Avalonia.Automation.AutomationProperties.SetName(bar, group.Date + " 采集时长 " + Duration(group.Seconds));
            Grid.SetColumn(bar, 1);
            grid.Children.Add(bar);
            var value = Label($"{Duration(group.Seconds)}  ·  {Number(group.Combat)} 战斗  ·  {Number(group.Casts)} 施法", 12, false, Muted);
            value.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(value, 2);
            grid.Children.Add(value);
            stack.Children.Add(grid);
        }
        return Surface(stack);
    }

    /// <summary>
    /// Takes the first 12 spells in the order BehaviorInsights returned them and shows successes,
    /// failures with a rate when one exists, and interrupts.
    /// </summary>
    private static Control BuildSpells(BehaviorAnalysis analysis)
    {
        var stack = Section("常用技能", "按施法成功次数排序 · 显示前 12 项 · 失败事件含冷却中重复按键等情况");
        var spells = analysis.Spells.Take(12).ToList();
        if (spells.Count == 0)
        {
            stack.Children.Add(Label("当前范围没有技能明细。总施法次数仍以上方累计为准。", 13, false, Muted));
        }
        foreach (var spell in spells)
        {
            var grid = new Grid { ColumnDefinitions = new("*,2*"), ColumnSpacing = 20 };
            grid.Children.Add(Label(spell.DisplayName, 14, true));
            var detail = Label($"成功 {Number(spell.Successes)}  ·  失败 {Number(spell.Failures)}{
                (spell.FailureRate is { } rate ? $"（{BehaviorInsights.Percent(rate)}）" : "")}  ·  中断 {Number(spell.Interrupted)}",
                12, false, Muted);
            detail.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(detail, 1);
            grid.Children.Add(detail);
            stack.Children.Add(grid);
        }
        return Surface(stack);
    }

    /// <summary>
    /// Shows the first 10 zones from the analysis with time, visits and, where detail exists,
    /// experience per hour and deaths, and a bar scaled to the longest of those zones.
    /// </summary>
    private static Control BuildZones(BehaviorAnalysis analysis)
    {
        var stack = Section(
            "区域分布",
            analysis.ZoneDetailDays > 0
                ? "按停留时长排序 · 显示前 10 项 · 经验效率只用采集器 0.2.1 起完整记录的日期，停留不足 15 分钟不计算"
                : "按停留时长排序 · 显示前 10 项 · 将游戏内采集插件更新到 0.2.1 后，可按区域比较每小时经验和死亡");
        var zones = analysis.Zones.Take(10).ToList();
        if (zones.Count == 0)
        {
            stack.Children.Add(Label("当前范围没有区域明细。未识别区域的时长不会被编造为某个地点。", 13, false, Muted));
        }
        // DefaultIfEmpty keeps Max from throwing when there are no zones, and Math.Max keeps the
        // bar maximum at least 1.
        var maxSeconds = Math.Max(1, zones.Select(x => x.Seconds).DefaultIfEmpty().Max());
        foreach (var zone in zones)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new("*,*"),
                ColumnSpacing = 20,
                RowDefinitions = new("Auto,Auto"),
                RowSpacing = 8
            };
            grid.Children.Add(Label(zone.DisplayName, 14, true));
            // Experience per hour appears only when the analysis supplied it; deaths only when the
            // zone has detailed seconds and at least one death.
            var efficiency = zone.XpPerHour is { } perHour ? "  ·  每小时 " + BehaviorInsights.Number(perHour) + " 经验" : "";
            var deathText = zone.DetailSeconds > 0 && zone.Deaths > 0 ? "  ·  死亡 " + Number(zone.Deaths) : "";
            var detail = Label($"{Duration(zone.Seconds)}  ·  进入 {Number(zone.Visits)} 次{efficiency}{deathText}", 12, false, Muted);
            detail.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(detail, 1);
            grid.Children.Add(detail);
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = maxSeconds,
                Value = Math.Max(0, zone.Seconds),
                Height = 5,
                Foreground = Blue,
                Background = Soft
            };
            Avalonia.Automation.AutomationProperties.SetName(bar, zone.DisplayName + " 停留时长 " + Duration(zone.Seconds));
            // The bar sits on the second row and spans both columns under the name and detail.
            Grid.SetRow(bar, 1);
            Grid.SetColumnSpan(bar, 2);
            grid.Children.Add(bar);
            stack.Children.Add(grid);
        }
        return Surface(stack);
    }

    /// <summary>
    /// Copies the stored settings into the fields, wires the handlers, and lays out settings,
    /// question, generate row, status, result and preview. It is called once from the constructor;
    /// each call adds handlers and children.
    /// </summary>
    private Control BuildAiPanel()
    {
        // Guards the provider handler so that setting the saved selection does not clear the saved
        // key.
        changingAi = true;
        aiEnabled.IsChecked = aiSettings.Enabled;
        aiProvider.ItemsSource = BehaviorAiPresets.All.Select(p => p.Label).ToArray();
        // An unknown stored provider gives FindIndex −1, which Math.Max turns into the first
        // preset.
        aiProvider.SelectedIndex = Math.Max(0, BehaviorAiPresets.All.ToList()
            .FindIndex(p => p.Id == aiSettings.Provider));
        aiEndpoint.Text = aiSettings.Endpoint;
        aiModel.Text = aiSettings.Model;
        aiKey.Text = aiSettings.ApiKey;
        aiRemember.IsChecked = aiSettings.RememberKey;
        aiPresetNote.Text = BehaviorAiPresets.Find(aiSettings.Provider).Note;
        changingAi = false;
        Avalonia.Automation.AutomationProperties.SetName(aiEnabled, "启用 AI 复盘");
        Avalonia.Automation.AutomationProperties.SetName(aiProvider, "模型服务");
        Avalonia.Automation.AutomationProperties.SetName(aiEndpoint, "接口地址");
        Avalonia.Automation.AutomationProperties.SetName(aiModel, "模型名称");
        Avalonia.Automation.AutomationProperties.SetName(aiKey, "API Key");
        Avalonia.Automation.AutomationProperties.SetName(aiQuestion, "想重点问的问题");
        Avalonia.Automation.AutomationProperties.SetName(aiGenerate, "生成 AI 复盘");
        // Unchecking cancels a running request; the new state is saved and the panel is shown or
        // hidden at once.
        aiEnabled.Click += (_, _) =>
        {
            if (aiEnabled.IsChecked != true)
            {
                aiCancellation?.Cancel();
            }
            SaveAi();
            UpdateAiState();
        };
        // A provider change clears the key and the remember box, so a key typed for one service is
        // not kept for another; the custom preset keeps the endpoint and model as typed, while the
        // others overwrite them. Nothing is saved here; the next SaveAi or GenerateAiAsync stores
        // the choice.
        aiProvider.SelectionChanged += (_, _) =>
        {
            if (changingAi || aiProvider.SelectedIndex < 0) return;
            // Math.Min keeps the index inside the preset list.
            var preset = BehaviorAiPresets.All[Math.Min(aiProvider.SelectedIndex, BehaviorAiPresets.All.Count - 1)];
            aiKey.Text = "";
            aiRemember.IsChecked = false;
            if (preset.Id != "custom")
            {
                aiEndpoint.Text = preset.Endpoint;
                aiModel.Text = preset.Model;
            }
            aiPresetNote.Text = preset.Note;
        };
        // A new question changes the summary and so the context key, which clears any earlier
        // reply.
        aiQuestion.TextChanged += (_, _) => { UpdateAiContext(); UpdateAiState(); };
        // The remember choice is saved at once, without a status message.
        aiRemember.Click += (_, _) => SaveAi();
        aiGenerate.Click += async (_, _) => await GenerateAiAsync();
        aiCancel.Click += (_, _) => aiCancellation?.Cancel();

        Control Field(string title, Control input) => new StackPanel { Spacing = 5, Children = { Label(title, 12, true, Muted), input } };
        var save = new Button { Content = "保存设置", MinHeight = 38, Padding = new(16, 8), CornerRadius = new(7) };
        // The explicit save button is the only caller that reports success in aiStatus.
        save.Click += (_, _) => SaveAi(true);
        var fields = new Grid
        {
            ColumnDefinitions = new("*,*"),
            RowDefinitions = new("Auto,Auto"),
            ColumnSpacing = 14,
            RowSpacing = 10
        };
        var controls = new Control[]
        {
            Field("模型服务", aiProvider),
            Field("接口地址", aiEndpoint),
            Field("模型名称", aiModel),
            Field("API Key", aiKey)
        };
        // Places the four fields in a 2 × 2 grid: index i goes to column i % 2 and row i / 2.
        for (var i = 0; i < controls.Length; i++)
        {
            Grid.SetColumn(controls[i], i % 2);
            Grid.SetRow(controls[i], i / 2);
            fields.Children.Add(controls[i]);
        }
        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Children = { save, aiRemember }
        };
        aiRemember.VerticalAlignment = VerticalAlignment.Center;
        var generateRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { aiGenerate, aiCancel }
        };
        var preview = new Expander
        {
            Header = "发送前预览：这次会发给模型的全部内容",
            Content = aiPreview,
            IsExpanded = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };

        aiSettingsPanel.Children.Add(fields);
        aiSettingsPanel.Children.Add(aiPresetNote);
        aiSettingsPanel.Children.Add(actionRow);
        aiSettingsPanel.Children.Add(new Border { Height = 1, Background = Line, Margin = new(0, 4) });
        aiSettingsPanel.Children.Add(Field("这次想重点问什么", aiQuestion));
        aiSettingsPanel.Children.Add(generateRow);
        aiSettingsPanel.Children.Add(aiStatus);
        aiSettingsPanel.Children.Add(aiResultHost);
        aiSettingsPanel.Children.Add(preview);
        aiSettingsPanel.Children.Add(Label("AI 内容由你选择的第三方或本机模型生成，可能出错，请以上方统计数字为准；云端模型按服务商规则计费。自动摘要包含汇总数字、职业等级、技能和区域名称，不含角色名、账号、聊天、按键或文件路径。你填写的问题也会发送，请检查预览。", 12, false, Muted));

        var stack = Section("AI 复盘（可选）", "让大模型根据上面的统计像教练一样复盘：指出最值得改进的地方，并给出下次可以怎么做。默认关闭，只在你点击生成时发送。");
        stack.Children.Add(aiEnabled);
        stack.Children.Add(aiSettingsPanel);
        // Sets visibility and button state from the stored Enabled flag before the panel is first
        // shown.
        UpdateAiState();
        return Surface(stack);
    }

    /// <summary>
    /// Reads the fields into a new settings object, trimming text and treating null as empty, and
    /// also stores it in aiSettings.
    /// </summary>
    private BehaviorAiSettings ReadAiFields()
    {
        // Clamp covers the −1 index of an empty selection as well as an index past the end.
        var preset = BehaviorAiPresets.All[Math.Clamp(aiProvider.SelectedIndex, 0, BehaviorAiPresets.All.Count - 1)];
        aiSettings = new BehaviorAiSettings
        {
            Enabled = aiEnabled.IsChecked == true,
            Provider = preset.Id,
            Endpoint = (aiEndpoint.Text ?? "").Trim(),
            Model = (aiModel.Text ?? "").Trim(),
            ApiKey = (aiKey.Text ?? "").Trim(),
            RememberKey = aiRemember.IsChecked == true
        };
        return aiSettings;
    }

    /// <summary>
    /// Saves the current fields; with announce set, it also says whether the key is kept only until
    /// the program closes. Only IO and access errors are caught, and the fields stay in use either
    /// way.
    /// </summary>
    private void SaveAi(bool announce = false)
    {
        try
        {
            aiStore.Save(ReadAiFields());
            if (announce)
            {
                aiStatus.Text = aiSettings.RememberKey || aiSettings.ApiKey.Length == 0
                    ? "设置已保存。"
                    : "设置已保存；密钥只保留到关闭软件。";
                aiStatus.Foreground = Muted;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            aiStatus.Text = "设置未能保存，请检查软件状态目录权限。本次仍可使用当前填写的内容。";
            aiStatus.Foreground = WarnText;
        }
    }

    // The analysis panel recalculates daily rows; only invalidate generated
    // text when the inputs that were sent have actually changed.
    private void UpdateAiContext()
    {
        // The key uses the character Id, not the combo index, so a reload that moves the character
        // to another position does not count as a change.
        var selectedId = character.SelectedIndex > 0 && character.SelectedIndex <= characterOptions.Count
            ? characterOptions[character.SelectedIndex - 1].Id
            : "all";
        // The summary text includes the question, so editing the question also changes the key.
        var context = selectedId + "|" + range.SelectedIndex.ToString(CultureInfo.InvariantCulture)
            + "|" + (currentAnalysis == null ? "" : BehaviorAiCoach.BuildSummary(
                currentAnalysis, currentCharacters, aiQuestion.Text));
        if (context == aiContext) return;
        aiContext = context;
        // A running request is canceled; GenerateAiAsync then sees that its captured context no
        // longer matches and leaves the status alone.
        aiCancellation?.Cancel();
        aiResult.Text = "";
        aiResultHost.IsVisible = false;
        aiStatus.Text = "";
    }

    /// <summary>
    /// Syncs panel visibility, button states and the placeholder status with the enabled flag, the
    /// analysis and whether a request is running, then refreshes the preview.
    /// </summary>
    private void UpdateAiState()
    {
        var enabled = aiEnabled.IsChecked == true;
        aiSettingsPanel.IsVisible = enabled;
        aiGenerate.IsEnabled = enabled && currentAnalysis != null && !aiRunning;
        // Inputs are locked during a request, but aiEnabled is left out so unchecking it can still
        // cancel.
        foreach (var control in new Control[] { aiProvider, aiEndpoint, aiModel, aiKey, aiRemember, aiQuestion })
        {
            control.IsEnabled = !aiRunning;
        }
        aiCancel.IsVisible = aiRunning;
        // The no-statistics message is written only into an empty status, so an error or result
        // line is never replaced, and it is cleared only while it is still that exact message.
        if (enabled && currentAnalysis == null && !aiRunning &&
            string.IsNullOrEmpty(aiStatus.Text))
        {
            aiStatus.Text = "当前范围还没有可复盘的统计。";
        }
        else if (currentAnalysis != null && aiStatus.Text == "当前范围还没有可复盘的统计。")
        {
            aiStatus.Text = "";
        }
        UpdateAiPreview();
    }

    private void UpdateAiPreview()
    {
        if (aiEnabled.IsChecked != true) return;
        // While a request runs, the preview shows the captured text instead of rebuilding it from
        // the edited question.
        if (aiRunning)
        {
            aiPreview.Text = aiSentPreview;
            return;
        }
        aiPreview.Text = currentAnalysis == null
            ? "当前范围没有可发送的统计。"
            : "【固定规则说明】\n" + BehaviorAiCoach.Rules
                + "\n\n【统计摘要】\n" + BehaviorAiCoach.BuildSummary(
                    currentAnalysis, currentCharacters, aiQuestion.Text);
    }

    /// <summary>
    /// Sends one summary to the model and shows the reply, unless the filters or question changed
    /// meanwhile or the request was stopped. The same summary string is shown in the preview and
    /// sent, so the preview matches what left the program.
    /// </summary>
    private async Task GenerateAiAsync()
    {
        if (aiRunning || disposed || currentAnalysis == null || aiEnabled.IsChecked != true) return;
        var settings = ReadAiFields();
        var summary = BehaviorAiCoach.BuildSummary(currentAnalysis, currentCharacters, aiQuestion.Text);
        aiSentPreview = "【固定规则说明】\n" + BehaviorAiCoach.Rules
            + "\n\n【统计摘要】\n" + summary;
        // The context is captured so every outcome can be checked against aiContext after the
        // await; a stale outcome changes no text.
        var context = aiContext;
        var cancellation = new CancellationTokenSource();
        aiCancellation = cancellation;
        aiRunning = true;
        aiStatus.Text = "正在请求模型，通常需要 10～60 秒…";
        aiStatus.Foreground = Muted;
        UpdateAiState();
        try
        {
            // Saving is best effort: a settings file that cannot be written does not stop the
            // request.
            try { aiStore.Save(settings); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            var text = await BehaviorAiCoach.AskAsync(settings, summary, null, cancellation.Token);
            // A reply that arrives after a cancel or a filter change is dropped.
            if (disposed || context != aiContext || cancellation.IsCancellationRequested) return;
            aiResult.Text = text;
            aiResultHost.IsVisible = true;
            aiStatus.Text = $"已生成 · {DateTimeOffset.Now:HH:mm} · {BehaviorAiPresets.Find(settings.Provider).Label} / {settings.Model}。AI 可能出错，请以上方统计数字为准。";
        }
        catch (OperationCanceledException)
        {
            // Any cancellation, whether from the stop button or from a context change, ends up
            // here; only the former still matches the context and shows the stopped message.
            if (!disposed && context == aiContext) aiStatus.Text = "已停止。";
        }
        catch (BehaviorAiException ex)
        {
            if (!disposed && context == aiContext)
            {
                // BehaviorAiException messages are shown as they are; any other error gets a
                // generic line.
                aiStatus.Text = ex.Message;
                aiStatus.Foreground = WarnText;
            }
        }
        catch (Exception)
        {
            if (!disposed && context == aiContext)
            {
                aiStatus.Text = "生成失败，请稍后重试。";
                aiStatus.Foreground = WarnText;
            }
        }
        finally
        {
            // The field is cleared only if it still points to this request's source, which is
            // disposed next.
            if (ReferenceEquals(aiCancellation, cancellation)) aiCancellation = null;
            cancellation.Dispose();
            aiRunning = false;
            if (!disposed) UpdateAiState();
        }
    }

    /// <summary>
    /// Returns the stack so callers can add rows under the title and description.
    /// </summary>
    private static StackPanel Section(string title, string description) => new()
    {
        Spacing = 16,
        Children =
        {
            new StackPanel
            {
                Spacing = 5,
                Children = { Label(title, 19, true), Label(description, 12, false, Muted) }
            }
        }
    };

    private static Control Empty(string title, string description) => Surface(new StackPanel
    {
        Spacing = 12,
        Children = { Label(title, 21, true), Label(description, 14, false, Muted) }
    }, new Thickness(28));

    /// <summary>
    /// Card border used by every section; padding defaults to 22 when none is given.
    /// </summary>
    private static Border Surface(Control content, Thickness? padding = null) => new()
    {
        Background = Card,
        BorderBrush = Line,
        BorderThickness = new(1),
        CornerRadius = new(16),
        Padding = padding ?? new Thickness(22),
        Child = content
    };

    /// <summary>
    /// Wrapping text block; defaults are size 14, normal weight and Ink.
    /// </summary>
    private static TextBlock Label(
        string text,
        double size = 14,
        bool bold = false,
        IBrush color = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        Foreground = color ?? Ink,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Grouped invariant format, e.g. 12345 → "12,345", whatever the system culture.
    /// </summary>
    private static string Number(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Zero, negative and non-finite values all show as zero minutes. Under a minute shows whole
    /// seconds (45.9 → 45). Otherwise minutes are truncated: 5430 seconds is 90 minutes, shown as 1
    /// hour 30 minutes, and 3600 shows as 1 hour.
    /// </summary>
    private static string Duration(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds <= 0) return "0 分钟";
        if (seconds < 60) return $"{(int)seconds} 秒";
        var minutes = (long)(seconds / 60);
        if (minutes >= 60) return minutes % 60 == 0
            ? $"{minutes / 60} 小时"
            : $"{minutes / 60} 小时 {minutes % 60} 分";
        return $"{minutes} 分钟";
    }

    // UTC+08:00. Days are grouped by this fixed offset, not the viewer's
    // local time zone.
    private static readonly TimeSpan DayOffset = TimeSpan.FromHours(8);

    /// <summary>
    /// Stops polling and cancels both operations in flight; the token sources are disposed by the
    /// finally blocks of the methods that own them. Afterwards the refresh, render and AI paths
    /// check disposed and return early.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        refreshCancellation?.Cancel();
        aiCancellation?.Cancel();
    }
}
