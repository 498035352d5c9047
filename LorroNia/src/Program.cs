using LorroNia.Infrastructure;
using LorroNia.Settings;
using Velopack;

namespace LorroNia;

public static class Program
{
    // Velopack's hooks have to run before WPF starts, so Main is written by hand.
    [STAThread]
    public static void Main()
    {
        // Velopack's Run handles install, update and uninstall hooks itself and can exit the
        // process, so it has to come before any WPF object exists.
        VelopackApp.Build()
            .OnFirstRun(_ => EnableStartWithWindows())
            .OnBeforeUninstallFastCallback(_ => StartupRegistration.Set(false))
            .Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    /// On first run after install, turn on start-with-Windows in the saved settings
    /// and register it with the OS.
    private static void EnableStartWithWindows()
    {
        // The settings are saved first, so the stored StartWithWindows flag agrees with the OS
        // registration that follows.
        var store = new SettingsStore(AppPaths.SettingsFile);
        var settings = store.Load();
        settings.StartWithWindows = true;
        store.Save(settings);
        StartupRegistration.Set(true);
    }
}
