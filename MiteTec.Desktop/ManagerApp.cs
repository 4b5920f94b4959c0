/*
 * Sets up the Avalonia application with a dark Fluent theme and a custom accent color. Under a
 * classic desktop lifetime it then opens the main window, and closing that window ends the app.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace MiteTec.Desktop;

public sealed class ManagerApp : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        Resources["SystemAccentColor"] = Color.Parse("#7C93FF");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // Program.Main assigns these statics before it starts Avalonia, so they are already
            // set when this runs.
            desktop.MainWindow = new MainWindow(Program.Store, Program.StartupMessage, Program.AlreadyRunning);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
