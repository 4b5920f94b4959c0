// Hosts the behaviour statistics page (BehaviorStatisticsView), which this version's main window
// has no place for, in a window of its own.
// Usage: dotnet run --project examples/BehaviorStatistics -- [game folder] [state folder]
// The game folder defaults to the sample beside this file; the state folder, where the page keeps
// its history and AI settings, defaults to a new temporary folder.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using MiteTec.Core;
using MiteTec.Desktop;

AppBuilder.Configure<StatisticsApp>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);

internal sealed class StatisticsApp : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            var game = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-game");
            var state = args.Length > 1 ? args[1] : Directory.CreateTempSubdirectory("mitetec-statistics-").FullName;
            var view = new BehaviorStatisticsView(new BehaviorDataService(state), game, new BehaviorAiSettingsStore(state));
            var window = new Window
            {
                Title = "行为统计",
                Width = 1100,
                Height = 900,
                Background = Brush.Parse("#0A0E19"),
                FontFamily = new FontFamily("PingFang SC, Microsoft YaHei, Noto Sans CJK SC, sans-serif"),
                Content = view
            };
            window.Opened += (_, _) => view.SetActive(true);
            window.Closed += (_, _) => view.Dispose();
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
