/*
 * Runs a tray-resident screenshot app with no main window. Startup keeps one instance, loads
 * settings, asks for the licence agreement and wires the tray menu, the global hotkey and the
 * instance channel to the handlers below. A capture goes from StartCapture through an optional
 * countdown and a parallel screen grab into an OverlaySession, whose Finished event reaches
 * OnCaptureFinished; that copies the crop to the clipboard and hands it to SaveToLibrary on a
 * worker, which may open an editor. One mutable _settings object is shared by every handler and
 * the settings window through ISettingsHost, saved through _settingsStore, and replaced wholesale
 * when settings.json is edited outside the app.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LorroNia.Capture;
using LorroNia.Editor;
using LorroNia.Infrastructure;
using LorroNia.Library;
using LorroNia.Licensing;
using LorroNia.Overlay;
using LorroNia.Tray;

namespace LorroNia;

public partial class App : Application, LorroNia.Settings.ISettingsHost
{
    /// <summary>
    /// Created with the App but loaded only after the licence agreement is accepted.
    /// </summary>
    private readonly LicenseManager _license = new();
    private SingleInstance? _singleInstance;
    /// <summary>
    /// These null! fields are assigned in OnStartup; a second instance shuts down before that, so
    /// code reading them must only run after startup completes.
    /// </summary>
    private Settings.SettingsStore _settingsStore = null!;
    private Settings.AppSettings _settings = null!;
    private TrayIcon? _tray;
    private HotkeyService? _hotkey;
    private string _hotkeyText = "";
    private HistoryWindow? _history;
    private LibraryStore _library = null!;
    private FileSystemWatcher? _settingsWatcher;
    private OverlaySession? _overlay;
    /// <summary>
    /// True only while a countdown is awaited, when _overlay is still null, so StartCapture can
    /// also refuse a press during that gap.
    /// </summary>
    private bool _captureDelayPending;
    private ActivationWindow? _activation;
    /// <summary>
    /// At most one editor per library item Id; each entry is removed when its window closes.
    /// </summary>
    private readonly Dictionary<string, EditorWindow> _editors = [];
    /// <summary>
    /// Written by the worker in SaveToLibrary and read by the clipboard toast's click handler on
    /// the UI thread.
    /// </summary>
    private LibraryItem? _lastCapture;
    private Settings.SettingsWindow? _settingsWindow;
    private DispatcherTimer _styleSaveTimer = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        // A second launch only signals the first instance, forwarding whether --settings was
        // passed, then exits; _singleInstance is nulled so OnExit skips the exit log.
        _singleInstance = new SingleInstance("LorroNia");
        if (!_singleInstance.IsFirstInstance)
        {
            _singleInstance.SignalFirstInstance(e.Args.Contains("--settings", StringComparer.OrdinalIgnoreCase));
            _singleInstance.Dispose();
            _singleInstance = null;
            Shutdown();
            return;
        }

        base.OnStartup(e);
        HookUnhandledExceptions();
        Log.Cleanup();
        Log.Info($"LorroNia {Updater.Version} starting on Windows {Environment.OSVersion.Version}, {(Updater.IsInstalled ? "installed" : "not installed (build folder)")}");
        // NamePattern is a lambda, so it may be set before _settings loads and always reads the
        // current pattern, even after a reload replaces _settings.
        _library = new LibraryStore(AppPaths.LibraryFolder) { NamePattern = () => _settings.FileNamePattern };
        EmptyDragOutFolder();
        _settingsStore = new Settings.SettingsStore(AppPaths.SettingsFile);
        _settings = _settingsStore.Load();
        // Applied before the agreement dialog so that dialog already uses the chosen theme.
        ApplyTheme();
        // Declining exits before the watcher, tray and hotkey exist; OnExit's null-conditional
        // disposals allow for that.
        if (!AskForLicenceAgreement())
        {
            Shutdown();
            return;
        }
        WatchSettingsFile();
        _license.Load();
        // The editor calls this for every drag tick while you're dragging a
        // style slider. Saving json each time would write it 60 times a second.
        _styleSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _styleSaveTimer.Tick += (_, _) =>
        {
            // Stopping first makes each burst of changes produce a single save.
            _styleSaveTimer.Stop();
            _settingsStore.Save(_settings);
        };

        _tray = new TrayIcon();
        _tray.Capture += StartCapture;
        _tray.OpenHistory += ShowHistory;
        _tray.OpenSaveFolder += OpenSaveFolder;
        _tray.OpenSettings += OpenSettings;
        _tray.ChooseFileNames += ChooseFileNames;
        _tray.ActivateLicense += ShowActivation;
        // The update check runs fire-and-forget; its task is discarded.
        _tray.CheckForUpdates += () => _ = Updater.CheckAndReportAsync();
        _tray.OpenGuide += Support.OpenGuide;
        _tray.GetHelp += GetHelp;
        _tray.Exit += Shutdown;

        _license.Changed += UpdateLicenseUi;

        _hotkey = new HotkeyService();
        // The default delay is read at press time, so changes to it apply without re-registering.
        _hotkey.Pressed += (_, _) => StartCapture(_settings.DefaultDelaySeconds);
        RegisterHotkey();
        // Both callbacks go through BeginInvoke so the windows they open are created on the UI
        // thread.
        _singleInstance.Listen(
            onActivate: () => Dispatcher.BeginInvoke(ShowHistory),
            onOpenSettings: () => Dispatcher.BeginInvoke(OpenSettings));
        // Once the loop is running, so the check is behind the first paint.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, CheckSnippingTool);
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, RemindAboutTrial);

        // Passing --background skips the startup toast; everything else starts the same.
        if (!e.Args.Contains("--background", StringComparer.OrdinalIgnoreCase))
        {
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                Toast.Show("LorroNia is running",
                    $"Press {_hotkey.Gesture} to take a screenshot. The LorroNia icon by the clock has everything else."));
        }

        // Re-register the autostart entry so an update keeps pointing it at
        // this exe. Only if it's already on; never turn it on behind the
        // user's back.
        if (_settings.StartWithWindows) Settings.StartupRegistration.Set(true);
        // The continuation runs on a pool thread, so it hops back to the dispatcher before the
        // quiet update check, 20 seconds after startup.
        _ = Task.Delay(TimeSpan.FromSeconds(20)).ContinueWith(_ =>
            Dispatcher.BeginInvoke(() => Updater.CheckQuietlyAsync()));
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Logged only by the instance that actually started.
        if (_singleInstance != null) Log.Info("LorroNia exiting");
        _settingsWatcher?.Dispose();
        _hotkey?.Dispose();
        _tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    private void RegisterHotkey()
    {
        // ParseOrDefault falls back when the setting is invalid; TryParse is used only to detect
        // that case for the warning.
        var wanted = HotkeyGesture.ParseOrDefault(_settings.Hotkey);
        if (!HotkeyGesture.TryParse(_settings.Hotkey, out _))
            Log.Warn($"Hotkey \"{_settings.Hotkey}\" in settings is not valid; using {wanted}");
        var mode = _hotkey!.Register(wanted);
        // Mode None means registration failed; this text becomes the tooltip's first line through
        // UpdateLicenseUi.
        _hotkeyText = mode == HotkeyMode.None ? $"LorroNia: {wanted} unavailable" : $"LorroNia: press {wanted} to capture";
        UpdateLicenseUi();
        _history?.SetHotkeyHint(wanted.ToString());
        if (mode == HotkeyMode.None) _tray!.ShowToast("Hotkey unavailable", $"LorroNia couldn't listen for {wanted}. Use the tray icon to capture.");
    }

    private bool AskForLicenceAgreement()
    {
        // A non-null stored version means an earlier agreement was accepted, which the window uses
        // to show what changed.
        if (LicenceAgreement.IsAccepted(_settings.AcceptedLicenceAgreement)) return true;
        // Everyone who updates shouldn't get a demand, only someone who agreed
        // to an older version: say what changed, and leave if they don't want it.
        var window = new LicenceAgreementWindow(_settings.AcceptedLicenceAgreement != null);
        window.ShowDialog();
        Log.Info($"Licence agreement {LicenceAgreement.Version}: " + (window.Agreed ? "agreed" : "declined, exiting"));
        if (!window.Agreed) return false;
        // Storing the current version makes later starts pass IsAccepted without showing the
        // dialog.
        _settings.AcceptedLicenceAgreement = LicenceAgreement.Version;
        _settingsStore.Save(_settings);
        return true;
    }

    // One time, until they've answered: the out of the box binding is Print
    // Screen, which the pinned Snipping Tool owns in Windows 11. Checked here
    // rather than at install time so the prompt already knows what key
    // LorroNia registered.
    private void CheckSnippingTool()
    {
        if (_settings.SnippingToolPromptShown) return;
        if (!_hotkey!.Gesture.IsPlainPrintScreen) return;
        if (!Settings.SnippingToolCheck.IsPrintScreenTakenBySnippingTool()) return;
        // Saved before the dialog opens, so the prompt cannot reappear even if the app closes
        // while it is showing.
        _settings.SnippingToolPromptShown = true;
        _settingsStore.Save(_settings);
        var prompt = new Settings.SnippingToolPrompt();
        prompt.ShowDialog();
        Log.Info($"Snipping Tool prompt answered: {prompt.Choice}");
        // Re-registering lets the app claim Print Screen once the other binding is turned off.
        if (prompt.Choice == Settings.SnippingToolChoice.TurnedOff) RegisterHotkey();
    }

    private async void StartCapture(int delaySeconds)
    {
        // Busy while one capture is in flight. A second hotkey press mid grab
        // used to stack up an invisible Countdown and a second overlay, and the
        // leftover countdown window then floated over the new overlay and stole
        // every click.
        if (_overlay != null || _captureDelayPending) return;
        // When capture is blocked, the tray tooltip is refreshed and the activation window opened
        // instead.
        if (!_license.State.CanCapture)
        {
            Log.Info("Capture blocked: " + _license.State.Summary);
            UpdateLicenseUi();
            ShowActivation();
            return;
        }
        if (delaySeconds > 0)
        {
            _captureDelayPending = true;
            // The finally clears the flag even if the countdown throws, so capture is never stuck
            // as busy.
            try { await Countdown.RunAsync(delaySeconds); }
            finally { _captureDelayPending = false; }
        }
        // Started after the countdown, so timings in the logs measure from the real start of the
        // grab.
        var sinceHotkey = System.Diagnostics.Stopwatch.StartNew();
        // Cheap, and both pictures are offsets into this list. Everything after
        // it runs in parallel.
        var monitors = Monitors.GetAll();
        // The grab and window enumeration run on a worker and come back as one tuple.
        var capture = Task.Run(() =>
        {
            var frozen = FrozenScreen.Grab(monitors);
            var grabbed = sinceHotkey.ElapsedMilliseconds;
            var windows = WindowFinder.GetVisibleWindows();
            Log.Info($"Grabbed {frozen.Bounds} in {grabbed}ms, {windows.Count} windows by {sinceHotkey.ElapsedMilliseconds}ms: {string.Join("; ", monitors)}");
            return (frozen, windows);
        });
        // Built and prepared on the UI thread while the grab and the enumeration
        // run, so the overlay's setup is off the critical path.
        var session = _overlay = new OverlaySession(monitors, _settings.IncludeCursor);
        session.Prepare();
        FrozenScreen frozen;
        IReadOnlyList<WindowInfo> windows;
        try { (frozen, windows) = await capture; }
        catch (Exception ex)
        {
            Log.Error("Screen grab failed", ex);
            // The prepared overlay is abandoned and _overlay cleared so the next capture can
            // start.
            session.Abandon();
            _overlay = null;
            _tray?.ShowToast("Capture failed", "LorroNia couldn't read the screen. Details are in the log folder.");
            return;
        }
        // Attached only after a successful grab; the closure passes frozen so OnCaptureFinished
        // can dispose it.
        session.Finished += result => OnCaptureFinished(frozen, result);
        session.Show(frozen, windows, sinceHotkey);
    }

    private void OnCaptureFinished(FrozenScreen screen, OverlayResult result)
    {
        // Cleared first so a new capture, including the delayed retake queued below, passes the
        // busy check.
        _overlay = null;
        // The frozen screen is disposed when this block ends, so cropping has to happen inside it.
        using (screen)
        {
            // The overlay's cursor toggle becomes the saved default for the next capture.
            if (result.IncludeCursor != _settings.IncludeCursor)
            {
                _settings.IncludeCursor = result.IncludeCursor;
                _settingsStore.Save(_settings);
            }

            // A positive DelaySeconds asks for a delayed retake; it is queued so it runs after
            // this handler has returned and the screen has been disposed.
            if (result.DelaySeconds > 0)
                Dispatcher.BeginInvoke(() => StartCapture(result.DelaySeconds));

            // A null or empty area means nothing was selected, so nothing is copied or saved.
            if (result.Area is { IsEmpty: false } area)
            {
                var cropped = screen.Crop(area, result.IncludeCursor);
                if (ClipboardImage.Set(cropped))
                {
                    var image = cropped.ToBitmap();
                    Toast.Show("Copied to clipboard", $"{cropped.Width} × {cropped.Height}",
                        SmallThumbnail(image),
                        () => { if (_lastCapture != null) OpenCapture(_lastCapture); else ShowHistory(); });
                }
                else _tray?.ShowToast("Clipboard busy", "Another app is holding the clipboard. It's still saved in History.");
                // Saved even when the clipboard was busy; a missing source is recorded as Region.
                SaveToLibrary(cropped, result.Source ?? new CaptureSource("Region"), DateTimeOffset.Now);
            }
            // Queued at idle priority so the forced collections run after the toast and other UI
            // work.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, ReleaseCaptureMemory);
        }
        // The capture buffers are large objects. Gen2 does not shrink on its
        // own, so without this the footprint would stay until the app exits.
        static void ReleaseCaptureMemory()
        {
            // CompactOnce applies to the next blocking full collection only; the second Collect
            // reclaims objects freed by the finalizers run in between.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            // Shifting by 20 converts bytes to MB, e.g. 52,428,800 >> 20 = 50.
            Log.Info($"Memory after capture: {process.PrivateMemorySize64 >> 20} MB private, {GC.GetTotalMemory(forceFullCollection: false) >> 20} MB managed");
        }
    }

    private void SaveToLibrary(CapturedImage image, CaptureSource source, DateTimeOffset time)
    {
        // The open editor path hands this bitmap to the editor instead of
        // having it load the saved file back from the library.
        var autoSaveFolder = _settings.AutoSave ? _settings.SaveFolder : null;
        var openEditor = _settings.OpenEditorAfterCapture;
        _ = Task.Run(() =>
        {
            try
            {
                var item = _library.Add(image, source, time);
                _lastCapture = item;
                if (autoSaveFolder != null)
                    Log.Info("Auto-saved to " + _library.Export(item, autoSaveFolder));
                if (openEditor)
                {
                    // The bitmap comes from the in-memory capture, so the editor does not have to
                    // reload the file it was just saved to.
                    var bitmap = image.ToBitmap();
                    Dispatcher.BeginInvoke(() => OpenCapture(item, bitmap));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Saving the capture to the library failed", ex);
                // The toast is raised through the dispatcher because this catch runs on the
                // worker.
                Dispatcher.BeginInvoke(() => _tray?.ShowToast("Couldn't save to History", "The capture is on the clipboard. Details are in the log folder."));
            }
        });
    }

    private void UpdateLicenseUi()
    {
        var state = _license.State;
        // The second argument tells the tray whether the app is fully licensed.
        _tray?.SetLicense(state.Summary, state.Mode == LicenseMode.Licensed);
        // The tooltip has two lines: the hotkey status and the licence summary.
        if (_tray != null) _tray.ToolTip = _hotkeyText + Environment.NewLine + state.Summary;
    }

    private void ShowActivation()
    {
        // Only one activation window exists; a repeat request brings it forward, and Closed clears
        // the field so the next one is new.
        if (_activation != null)
        {
            _activation.Activate();
            return;
        }
        _activation = new ActivationWindow(_license);
        _activation.Closed += (_, _) => _activation = null;
        _activation.Show();
        _activation.Activate();
    }

    private static void GetHelp()
    {
        Support.OpenHelpPage();
        Toast.Show("Get help", "Use the help form, or email support@lorronia.example", onClick: Support.OpenEmail);
    }

    private void RemindAboutTrial()
    {
        var state = _license.State;
        if (state.Mode == LicenseMode.Locked)
            _tray?.ShowToast("LorroNia trial ended", "Right-click the LorroNia icon and choose Activate to keep taking screenshots.");
        else if (state.Mode == LicenseMode.Trial && state.DaysLeft is <= 3 or 14)
            _tray?.ShowToast("LorroNia free trial", state.Summary + ". Right-click the LorroNia icon to activate.");
    }

    private void ShowHistory()
    {
        if (_history == null)
        {
            // Passing lambdas lets the history window read the current save folder and open items
            // through the shared editor map.
            _history = new HistoryWindow(_library, () => _settings.SaveFolder, item => OpenCapture(item));
            _history.SetHotkeyHint(_hotkey!.Gesture.ToString());
            _history.Closed += (_, _) => _history = null;
        }
        _history.BringToFront();
    }

    private void OpenCapture(LibraryItem item, BitmapSource? image = null)
    {
        // Opening an item that already has an editor brings that window forward instead of
        // creating another.
        if (_editors.TryGetValue(item.Id, out var existing))
        {
            existing.BringToFront();
            return;
        }
        try
        {
            // Refresh gives the editor the item's current record; the passed-in bitmap, when
            // present, replaces a disk load from ImagePath.
            var fresh = _library.Refresh(item);
            var bitmap = image ?? LibraryStore.LoadBitmap(item.ImagePath)!;
            var editor = new EditorWindow(fresh, bitmap, _library,
                tool => _settings.StyleFor(tool), SaveToolStyle, () => _settings.SaveFolder);
            _editors[item.Id] = editor;
            editor.Closed += (_, _) => _editors.Remove(item.Id);
            editor.BringToFront();
        }
        catch (Exception e)
        {
            Log.Error("Could not open " + item.Id + " in the editor", e);
            _tray?.ShowToast("Couldn't open the editor", "Details are in the log folder.");
        }
    }

    private void SaveToolStyle(EditorTool tool, ToolStyle style)
    {
        // Styles are keyed by the tool's name as text.
        _settings.ToolStyles[tool.ToString()] = style;
        // Stop then Start restarts the 600 ms interval, so the save happens 600 ms after the last
        // change of a drag.
        _styleSaveTimer.Stop();
        _styleSaveTimer.Start();
    }

    /// <summary>Empties the temp folder that dragged-out files are written to.
    /// Runs at launch, before any window of this run can be dragging one.</summary>
    private static void EmptyDragOutFolder()
    {
        // Only IO and access errors are caught, such as a file another program holds open;
        // anything else propagates.
        try
        {
            if (Directory.Exists(AppPaths.DragOutFolder))
                Directory.Delete(AppPaths.DragOutFolder, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("Could not empty the drag-out folder", e);
        }
    }

    private void OpenSaveFolder()
    {
        try
        {
            // Created first so the folder opens even before anything has been saved; the path is
            // quoted for spaces.
            Directory.CreateDirectory(_settings.SaveFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + _settings.SaveFolder + "\"") { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Error("Could not open save folder " + _settings.SaveFolder, e);
            _tray?.ShowToast("Can't open folder", _settings.SaveFolder);
        }
    }

    // ISettingsHost, for the window in LorroNia.Settings.

    Settings.AppSettings Settings.ISettingsHost.Settings => _settings;

    LibraryStore Settings.ISettingsHost.Library => _library;

    LicenseState Settings.ISettingsHost.License => _license.State;

    /// <summary>
    /// Reports None if the hotkey service has not been created yet.
    /// </summary>
    HotkeyMode Settings.ISettingsHost.HotkeyMode => _hotkey?.Mode ?? HotkeyMode.None;

    void Settings.ISettingsHost.SettingsChanged()
    {
        // Normalized before saving, so the file and the hotkey comparison below see the corrected
        // values.
        _settings.Normalize();
        _settingsStore.Save(_settings);
        ApplyTheme();
        // Re register whenever the hotkey is off: a gesture that was claimed
        // elsewhere last time can be free now.
        if (HotkeyGesture.ParseOrDefault(_settings.Hotkey) != _hotkey!.Gesture || _hotkey.Mode == HotkeyMode.None)
            RegisterHotkey();
        // The startup entry is written only when it differs from the setting.
        if (_settings.StartWithWindows != Settings.StartupRegistration.IsEnabled())
            Settings.StartupRegistration.Set(_settings.StartWithWindows);
    }

    void Settings.ISettingsHost.SuspendHotkey(bool suspend)
    {
        // Resuming goes through RegisterHotkey, which also refreshes the tooltip and the history
        // hint.
        if (suspend) _hotkey!.Unregister();
        else RegisterHotkey();
    }

    void Settings.ISettingsHost.ShowActivation() => ShowActivation();

    /// <summary>
    /// The returned task is not awaited.
    /// </summary>
    void Settings.ISettingsHost.CheckForUpdates() => Updater.CheckAndReportAsync();

    private void OpenSettings()
    {
        if (_settingsWindow == null)
        {
            _settingsWindow = new Settings.SettingsWindow(this);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    private void ChooseFileNames()
    {
        var dialog = new Settings.NamingDialog(_settings.FileNamePattern, _settings.SaveFolder);
        // ShowDialog returns bool?; cancelling or closing (false or null) leaves the pattern
        // unchanged.
        if (dialog.ShowDialog() != true) return;
        _settings.FileNamePattern = dialog.Pattern;
        _settingsStore.Save(_settings);
        // An open settings window is refreshed so it shows the new pattern.
        _settingsWindow?.Refresh();
        Toast.Show("File names", "Next save: " +
            FileNaming.Preview(_settings.SaveFolder, _settings.FileNamePattern, DateTimeOffset.Now));
    }

    private static BitmapSource SmallThumbnail(BitmapSource source)
    {
        // Fits the image within 192×128 and never enlarges it: 1920×1080 gives min(0.1, 0.1185) =
        // 0.1, so 192×108; 100×50 stays at scale 1.
        var scale = Math.Min(1.0, Math.Min(192.0 / source.PixelWidth, 128.0 / source.PixelHeight));
        // Copying into a WriteableBitmap and freezing it gives a small bitmap independent of the
        // full-size source.
        var small = new WriteableBitmap(
            new TransformedBitmap(source, new ScaleTransform(scale, scale)));
        small.Freeze();
        return small;
    }

    // Watching the folder instead of the file catches saves that write a temp
    // file and rename it over settings.json, which some editors do.
    private void WatchSettingsFile()
    {
        // The watcher covers the settings folder, filtered to the settings file's name.
        _settingsWatcher = new FileSystemWatcher(Path.GetDirectoryName(_settingsStore.FilePath)!, Path.GetFileName(_settingsStore.FilePath))
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        debounce.Tick += (_, _) => { debounce.Stop(); ReloadSettings(); };
        // Watcher events come from pool threads; each one restarts the 300 ms timer on the UI
        // thread, so a burst of events causes one reload.
        void Restart(object _, FileSystemEventArgs _e) => Dispatcher.BeginInvoke(() => { debounce.Stop(); debounce.Start(); });
        _settingsWatcher.Changed += Restart;
        _settingsWatcher.Created += Restart;
        // Renamed passes RenamedEventArgs, so a lambda adapts it to the shared handler.
        _settingsWatcher.Renamed += (s, a) => Restart(s, a);
        _settingsWatcher.EnableRaisingEvents = true;
    }

    private void ReloadSettings()
    {
        // The watcher also reports the app's own saves. Reloading one would swap in the file's
        // copy and lose what was changed in _settings since it was written.
        if (File.GetLastWriteTimeUtc(_settingsStore.FilePath) == _settingsStore.LastSavedUtc) return;
        // A file that fails to load leaves the current settings in place and says so.
        if (!_settingsStore.TryReload(out var fresh, out var problem))
        {
            Log.Warn("settings.json not reloaded: " + problem);
            _tray?.ShowToast("Settings not applied", "settings.json has a mistake in it. Your previous settings are still in use.");
            return;
        }
        var oldHotkey = _settings.Hotkey;
        // Everything that reads the field, including editor and history lambdas and the settings
        // host, picks up the new object.
        _settings = fresh;
        ApplyTheme();
        // The hotkey is re-registered only when its text changed, not on every reload.
        if (_settings.Hotkey != oldHotkey)
        {
            Log.Info("Hotkey changed in settings: " + oldHotkey + " -> " + _settings.Hotkey);
            RegisterHotkey();
        }
    }

    /// <summary>
    /// Any theme value other than Light or Dark follows the system theme.
    /// </summary>
    private void ApplyTheme() => ThemeMode = _settings.Theme switch
    {
        Settings.AppTheme.Light => ThemeMode.Light,
        Settings.AppTheme.Dark => ThemeMode.Dark,
        _ => ThemeMode.System,
    };

    // Last resort handlers. The app has no main window and runs from the
    // tray, so without these a bug anywhere just looks like LorroNia died.
    private void HookUnhandledExceptions()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("Unhandled UI exception", args.Exception);
            // Marking it handled keeps the tray app running after a UI exception.
            args.Handled = true;
            _tray?.ShowToast("Something went wrong", "LorroNia hit an error. Details are in the log folder.");
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Error("Unhandled exception (terminating)", args.ExceptionObject as Exception);
            // The message box is best effort; the empty catch keeps a failure to show it from
            // throwing inside this handler.
            try
            {
                MessageBox.Show("LorroNia hit a problem it couldn't recover from and has to close." + Environment.NewLine + Environment.NewLine +
                    "Details are saved in:" + Environment.NewLine + Log.Folder,
                    "LorroNia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch
            {
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Unobserved task exception", args.Exception);
            // Marked observed after logging, so it is handled here.
            args.SetObserved();
        };
    }
}
