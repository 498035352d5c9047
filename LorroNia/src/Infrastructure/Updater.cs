using System.Windows;
using LorroNia.Tray;
using Velopack;

namespace LorroNia.Infrastructure;

/// <summary>
/// Checks the release feed through Velopack and, when the user clicks the news, installs the new
/// version and restarts. Only an installed copy can update: one run from the build folder says
/// so when asked and otherwise stays silent.
/// </summary>
public static class Updater
{
    private const string FeedUrl = "https://lorronia.example/releases";

    // Made on first use, which is in App.OnStartup, after Program.Main has run VelopackApp:
    // Velopack refuses to make a manager before that.
    private static readonly UpdateManager Manager = new(FeedUrl);

    /// <summary>The installed version, or the assembly's own when run from the build folder.</summary>
    public static string Version =>
        Manager.CurrentVersion?.ToString() ?? typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    public static bool IsInstalled => Manager.IsInstalled;

    /// <summary>For the menu item: always tells the outcome, up to date or not, or why it failed.</summary>
    public static Task CheckAndReportAsync() => CheckAsync(report: true);

    /// <summary>For the check after startup: tells only of an update and keeps the rest in the log.</summary>
    public static Task CheckQuietlyAsync() => CheckAsync(report: false);

    // Started on the UI thread, so after each await the toasts are shown on it too.
    private static async Task CheckAsync(bool report)
    {
        if (!IsInstalled)
        {
            if (report) Toast.Show("Updates", "Only an installed LorroNia can update itself, and this one runs from its build folder.");
            return;
        }
        UpdateInfo? update;
        try
        {
            update = await Manager.CheckForUpdatesAsync();
        }
        catch (Exception e)
        {
            Log.Warn("Update check failed", e);
            if (report) Toast.Show("Couldn't check for updates", "Details are in the log folder.");
            return;
        }
        if (update == null)
        {
            Log.Info("Update check: up to date");
            if (report) Toast.Show("LorroNia is up to date", $"You have the latest version, {Version}.");
            return;
        }
        var version = update.TargetFullRelease.Version;
        Log.Info($"Update check: {version} is available");
        Toast.Show("LorroNia update available", $"Version {version} is ready. Click here to install it; LorroNia restarts afterwards.",
            onClick: () => _ = InstallAsync(update));
    }

    private static async Task InstallAsync(UpdateInfo update)
    {
        try
        {
            Toast.Show("Downloading the update", "LorroNia restarts when it is ready.");
            await Manager.DownloadUpdatesAsync(update);
        }
        catch (Exception e)
        {
            Log.Error("Downloading the update failed", e);
            Toast.Show("Update failed", "The download didn't finish. Details are in the log folder.");
            return;
        }
        Log.Info($"Installing {update.TargetFullRelease.Version} and restarting");
        // The updater waits for this process to end, and the app ends through Shutdown rather
        // than being killed, so OnExit still removes the tray icon and frees the hotkey before
        // the new version starts.
        Manager.WaitExitThenApplyUpdates(update.TargetFullRelease);
        Application.Current.Shutdown();
    }
}
