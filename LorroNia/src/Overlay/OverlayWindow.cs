using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LorroNia.Capture;
using LorroNia.Infrastructure;
using LorroNia.Library;
using CaptureMode = LorroNia.Capture.CaptureMode;

namespace LorroNia.Overlay;

/// <summary>
/// Area is null when nothing is captured yet: a cancel or a delayed capture. Source is then null
/// too, despite the non-nullable declaration, since Finish only describes a source when an area
/// exists.
/// </summary>
internal sealed record OverlayResult(PixelRect? Area, CaptureSource Source, bool IncludeCursor, int DelaySeconds = 0);

// Owns one overlay window per monitor and the state they share: one selection, so dragging onto a second
// display extends the region rather than starting a new one, and one mode, so the toolbar drives all of
// them. Kept separate from the windows themselves so a window only has to describe the monitor it covers.
internal sealed class OverlaySession
{
    // Standard cursor ids for LoadCursor.
    private const int IdcArrow = 32512;
    private const int IdcCross = 32515;
    private const int IdcSizeNwse = 32642;
    private const int IdcSizeNesw = 32643;
    private const int IdcSizeWe = 32644;
    private const int IdcSizeNs = 32645;
    private const int IdcSizeAll = 32646;
    private const int IdcHand = 32649;

    private readonly List<OverlayWindow> _windows = [];
    private readonly DispatcherTimer _flashTimer;
    private readonly bool _initialIncludeCursor;
    private IReadOnlyList<WindowInfo> _topLevelWindows = [];
    private BrowserContentFinder? _browsers;
    private ToolbarWindow? _toolbar;
    private OverlayPainter? _painter;
    // Dimensions per window, invalidated wholesale when the mode or selection changes what is drawn.
    private readonly Dictionary<OverlayWindow, OverlayPainter.Layout> _layouts = [];

    /// <summary>
    /// The virtual desktop spans every monitor, so the selection controller can take a region that
    /// crosses displays in one piece.
    /// </summary>
    public OverlaySession(IReadOnlyList<MonitorInfo> monitors, bool includeCursor)
    {
        Monitors = monitors;
        Desktop = Capture.Monitors.VirtualBounds(monitors);
        Selection = new SelectionController(Desktop);
        IncludeCursor = _initialIncludeCursor = includeCursor;
        // Shared by every "Copy" press; the tick clears the label and repaints only once 1.5 s
        // pass with no restart.
        _flashTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _flashTimer.Tick += (_, _) => { _flashTimer.Stop(); Flash = null; Refresh(); };
    }

    public event Action<OverlayResult>? Finished;

    public IReadOnlyList<MonitorInfo> Monitors { get; }

    public PixelRect Desktop { get; }

    public FrozenScreen? Screen { get; private set; }

    public SelectionController Selection { get; }

    public CaptureMode Mode { get; private set; }

    public bool IncludeCursor { get; private set; }

    // What a click would capture at the current cursor position. Repicked on every mouse move.
    public CaptureTarget? HoverTarget { get; private set; }

    public PixelPoint Cursor { get; private set; }

    /// <summary>The toolbar is a separate window floated over the capture surface rather than a child of it,
    /// so moving the cursor onto it still goes to the toolbar window and never reaches our raw `WM_MOUSEMOVE`
    /// handler - which therefore never gets the chance to clear the hover highlight on its own. Without this
    /// flag, moving the cursor from the window's body up onto the toolbar left the last `HoverTarget`
    /// outlining in place the whole time it was there, since nothing else re-evaluated the hover that late.</summary>
    public bool CursorOverToolbar { get; private set; }

    public string? Flash { get; private set; }

    // The monitor under the cursor, which is where the magnifier and the toolbar belong.
    public MonitorInfo CursorMonitor => Capture.Monitors.At(Monitors, Cursor);

    // Where the cursor is currently expected to grip the session's selection, mirrored onto the Win32
    // cursor itself - not WPF's `Cursor`/`ForceCursor` - so `WM_SETCURSOR` can keep putting it back after
    // the mouse leaves any one window's client area. WPF's equivalents only ever touch the window the
    // cursor is actually over, which left the last shape stuck by whichever one saw it last.
    public nint CursorHandle { get; private set; } = Gdi.LoadCursor(0, IdcCross);

    /// <summary>
    /// Shown in Region while nothing is settled; a pending Flash keeps it up after
    /// settling so the copied-colour label stays visible.
    /// </summary>
    public bool ShowMagnifier =>
        Mode is CaptureMode.Region
        && !CursorOverToolbar
        && (Selection.Phase is SelectionPhase.Idle or SelectionPhase.Drawing or SelectionPhase.Resizing || Flash is not null);

    // Called once the monitors are known but before anything spends time on capture, so the windows exist
    // and WM_PAINT and mouse messages can already be routed; Show then has both the frozen surface and
    // the enumerated windows in one step.
    public void Prepare()
    {
        foreach (MonitorInfo monitor in Monitors)
        {
            var window = new OverlayWindow(this, monitor);
            _windows.Add(window);
        }
    }

    // Brings every window up with the same frozen surface and window list. The cursor is read before
    // anything is raised, so the first draw starts from where it was when the overlay was asked for.
    public void Show(FrozenScreen screen, IReadOnlyList<WindowInfo> windows, Stopwatch? sinceHotkey = null)
    {
        // Show works without an earlier Prepare, but calling Prepare twice would add a second set
        // of windows.
        if (_windows.Count == 0)
            Prepare();
        Screen = screen;
        _topLevelWindows = windows;
        Cursor = ReadCursor();
        _browsers = new BrowserContentFinder();
        // Browser content arrives in the background; the hover has to be repicked and repainted from
        // here rather than from anything the overlay itself does.
        _browsers.Updated += _ => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // Browser updates can arrive after Finish or Abandon; repicking then would act on
            // closed windows.
            if (_finished) return;
            UpdateHover();
            Refresh();
        });
        _browsers.Start(windows);
        _painter = new OverlayPainter(this);
        UpdateHover();

        // First, not FirstOrDefault: every monitor has a window, so a cursor monitor with none
        // means Monitors and the windows disagree, and this throws.
        OverlayWindow cursorWindow = _windows.First(w => w.Monitor == CursorMonitor);
        foreach (OverlayWindow window in _windows)
            window.Show();
        Log.Info($"Overlay shown {sinceHotkey?.ElapsedMilliseconds}ms after hotkey on {_windows.Count} monitor(s), {windows.Count} windows");
        // Foreground goes to the cursor's monitor so keys reach the window the user is looking at.
        cursorWindow.ForceForeground();
        // The toolbar belongs to the cursor's monitor only - it is operated before selecting, which is
        // always on that monitor, so a copy on each would just be clutter to dismiss.
        _toolbar = new ToolbarWindow(cursorWindow.Monitor);
        OverlayToolbar toolbar = _toolbar.Toolbar;
        toolbar.Show(Mode, IncludeCursor);
        toolbar.ModeChosen += SetMode;
        toolbar.CursorToggled += on => { IncludeCursor = on; RefreshAll(); };
        toolbar.DelayChosen += seconds => Finish(null, delaySeconds: seconds);
        toolbar.Cancelled += () => Finish(null);
        toolbar.MouseEnter += (_, _) => SetOverToolbar(true);
        toolbar.MouseLeave += (_, _) => SetOverToolbar(false);
        _toolbar.Show();
    }

    // Mouse leaving the window's body into the toolbar's own window (or back out) is the only event that
    // ever happens here - moving within one window's client area goes straight through this class's own
    // WM_MOUSEMOVE handling, which already covers updating the hover highlight. Suppressed while a button
    // is held: an in-progress drag caught crossing over the toolbar must not have its hover highlight
    // torn down partway through it.
    private void SetOverToolbar(bool over)
    {
        // Over the toolbar with a button held counts as not over it, so a drag in progress keeps
        // its hover and grip.
        CursorOverToolbar = over && !Selection.IsPointerDown;
        UpdateHover();
        Refresh();
    }

    // Looks up the layout, computing and caching it on a miss, then paints from it.
    public void Paint(OverlayWindow window, nint hdc, Gdi.RECT client)
    {
        if (_painter is null)
            return; // a window can paint once more after the overlay has begun closing.
        // Hit: reuses the layout Refresh last stored. Miss: computes and stores it, so the next
        // Refresh compares against what was actually painted.
        OverlayPainter.Layout layout = _layouts.TryGetValue(window, out OverlayPainter.Layout cached)
            ? cached
            : _layouts[window] = _painter.LayoutFor(window.Monitor);
        _painter.Paint(window, hdc, client, layout);
    }

    public void Abandon()
    {
        // Set before the windows close so background browser updates stop touching the session;
        // Finished is never raised on this path.
        _finished = true;
        // The toolbar goes first, as in Finish, so it never outlives the windows it belongs to.
        _toolbar?.Close();
        foreach (OverlayWindow window in _windows)
            window.Close();
        _windows.Clear();
    }

    // Selection gestures arrive as raw mouse messages on the active window - WM_LBUTTONDOWN, WM_MOUSEMOVE
    // and WM_LBUTTONUP - so only one event path drives the overlay.
    public void OnPointerDown(OverlayWindow window, int clickCount)
    {
        Cursor = ReadCursor();
        // A double-click inside an adjusted selection captures it.
        if (clickCount == 2 && Selection.Phase == SelectionPhase.Adjusting && Selection.Selection is { } sel && sel.Contains(Cursor))
        {
            Finish(sel);
            return;
        }
        UpdateHover();
        // The target is fixed at press time, so a click still chooses what was highlighted when
        // the button went down.
        _pressTarget = HoverTarget;
        // Target modes never start a selection: the press only records the target, and release
        // finishes with it.
        _pressStartedInTargetMode = Mode is CaptureMode.Window or CaptureMode.Tab or CaptureMode.Monitor;
        if (_pressStartedInTargetMode)
            return;

        Selection.PointerDown(Cursor, window.HandleRadius);
        UpdateHover();
        UpdateCursorShape(window);
        Refresh();
    }

    public void OnPointerMove(OverlayWindow window)
    {
        Cursor = ReadCursor();
        // Holding space is handed to the selection controller with each move.
        Selection.PointerMove(Cursor, IsKeyDown(0x20)); // space
        UpdateHover();
        UpdateCursorShape(window);
        Refresh();
    }

    public void OnPointerUp(OverlayWindow window)
    {
        // The release point can differ from the last move: a slow press can release before the mouse has
        // moved far enough to report anywhere new, and it is where a finished release is judged.
        Cursor = ReadCursor();

        // Cleared before Finish so a later release cannot reuse a stale target-mode press.
        if (_pressStartedInTargetMode)
        {
            _pressStartedInTargetMode = false;
            if (_pressTarget is not null)
                Finish(_pressTarget.Bounds, _pressTarget.Kind.ToString());
            return;
        }
        if (!Selection.IsPointerDown)
            return;

        // A click on a target chooses it; a drag makes a custom region.
        Selection.PointerUp(Cursor);
        UpdateHover();
        // A click with no target under it falls through and leaves the selection as the controller
        // left it.
        if (Selection.LastPressWasClick && _pressTarget is not null)
            Finish(_pressTarget.Bounds, _pressTarget.Kind.ToString());
        else
        {
            UpdateHover();
            UpdateCursorShape(window);
            Refresh();
        }
    }

    // The capture moved to another window - Alt+Tab, or anything else that raises one - and we stopped
    // getting move and up messages. Treat that as a release where the cursor is: leaving a region in
    // progress waiting on a release that is never coming is a worse outcome.
    public void OnPointerCaptureLost(OverlayWindow window)
    {
        if (Selection.IsPointerDown)
        {
            Log.Info($"Mouse capture lost mid-drag on {window.Monitor.DeviceName} at {ReadCursor()}");
            // Reuses the release path so target-mode presses and drags end the same way as a real
            // button-up.
            OnPointerUp(window);
        }
    }

    // With a selection made, secondary click puts the capture area back to its default rather than
    // cancelling outright, so an accidental selection can be started over without reaching for Esc.
    public void OnRightClick()
    {
        if (Selection.Phase == SelectionPhase.Adjusting)
        {
            Selection.Clear();
            UpdateHover();
            SetCursorShape(IdcCross);
            Refresh();
            return;
        }
        // Mid-drag, a right click is ignored rather than cancelling a gesture in progress.
        if (!Selection.IsPointerDown)
            Finish(null);
    }

    public bool OnKeyDown(Key key)
    {
        // Shift makes each arrow step 10 px instead of 1, e.g. Shift+Left moves by (-10, 0).
        int step = IsKeyDown(NativeMethods.VK_SHIFT) ? 10 : 1;

        switch (key)
        {
            case Key.Escape:
                Finish(null);
                return true;

            case Key.Enter when Selection.Phase == SelectionPhase.Adjusting && Selection.Selection is { } selection:
                Finish(selection);
                return true;

            case Key.F:
                Finish(CursorMonitor.Bounds, "Monitor");
                return true;

            case Key.C:
                CopyColour();
                return true;

            // Toggling a modifier changes which element would be picked, and the mouse has not moved.
            case Key.LeftShift or Key.RightShift:
                UpdateHover();
                Refresh();
                // Returns false so the Shift press is not reported as consumed.
                return false;

            // Arrows nudge the adjusting selection; with nothing to nudge they move the cursor instead.
            case Key.Left or Key.Up or Key.Right or Key.Down:
                int dx = key == Key.Left ? -step : key == Key.Right ? step : 0;
                int dy = key == Key.Up ? -step : key == Key.Down ? step : 0;
                if (!Selection.Nudge(dx, dy))
                    NativeMethods.SetCursorPos(Cursor.X + dx, Cursor.Y + dy);
                Refresh();
                return true;
        }
        return false;
    }

    public void OnKeyUp(Key key)
    {
        if (key is Key.LeftShift or Key.RightShift)
        {
            UpdateHover();
            Refresh();
        }
    }

    private void SetMode(CaptureMode mode)
    {
        Mode = mode;
        // Changing mode discards any selection, because what a press means depends on the mode.
        Selection.Clear();
        _toolbar?.Toolbar.Show(mode, IncludeCursor);
        Log.Info($"Overlay mode: {mode}");
        UpdateHover();
        Refresh();
    }

    private void UpdateHover()
    {
        // Drawing with no rectangle yet still hovers, so a press that never became a drag can pick
        // a target.
        bool drawing = Selection.Phase == SelectionPhase.Drawing && !Selection.Selection.HasValue;
        if (Selection.Phase != SelectionPhase.Idle && !drawing || CursorOverToolbar || _browsers == null)
        {
            HoverTarget = null;
            return;
        }
        HoverTarget = TargetPicker.Pick(Mode, Cursor, _topLevelWindows, Monitors, Desktop,
            hwnd => _browsers.TryGet(hwnd, out _), IsKeyDown(NativeMethods.VK_SHIFT));
    }

    private void CopyColour()
    {
        if (Screen?.GetRgb(Cursor) is not { } rgb)
            return;
        // X6 pads to six hex digits, e.g. 0x00FF00 gives "#00FF00".
        string hex = $"#{rgb:X6}";
        if (ClipboardImage.SetText(hex))
        {
            Flash = "Copied " + hex;
            // Restarted, not just started: a second press inside the window should keep the label up for
            // its full time rather than clearing when the first press would have expired.
            _flashTimer.Stop();
            _flashTimer.Start();
            Refresh();
        }
    }

    // Where a drag would grip the selection, so the cursor can announce what it will do.
    private void UpdateCursorShape(OverlayWindow window)
    {
        // Stepping onto the toolbar ends whatever grip the selection had, whether a drag was still in
        // progress or the selection had already settled - the arrow reads as "click here to use the
        // toolbar" rather than predicting a resize/move of a region whose adjustment stopped counting.
        if (CursorOverToolbar)
        {
            SetCursorShape(IdcArrow);
            return;
        }
        SelectionHandle grip = Selection.Phase switch
        {
            SelectionPhase.Resizing => Selection.ActiveHandle,
            SelectionPhase.Moving => SelectionHandle.Inside,
            SelectionPhase.Adjusting => Selection.HitTest(Cursor, window.HandleRadius),
            _ => SelectionHandle.None,
        };
        int id = grip switch
        {
            SelectionHandle.TopLeft or SelectionHandle.BottomRight => IdcSizeNwse,
            SelectionHandle.TopRight or SelectionHandle.BottomLeft => IdcSizeNesw,
            SelectionHandle.Right or SelectionHandle.Left => IdcSizeWe,
            SelectionHandle.Top or SelectionHandle.Bottom => IdcSizeNs,
            SelectionHandle.Inside => IdcSizeAll,
            _ => Mode is CaptureMode.Window or CaptureMode.Tab or CaptureMode.Monitor
                ? IdcHand
                : IdcCross,
        };
        SetCursorShape(id);
    }

    // Only takes effect for whichever window's client area actually contains the cursor - `WM_SETCURSOR`
    // reassigns it the moment that's not the case, so there's no need to resolve which window should
    // carry the cursor when this is called.
    private void SetCursorShape(int id)
    {
        CursorHandle = Gdi.LoadCursor(0, id);
        Gdi.SetCursor(CursorHandle);
    }

    private void Refresh()
    {
        if (_painter is null)
            return;
        foreach (OverlayWindow window in _windows)
        {
            OverlayPainter.Layout current = _painter.LayoutFor(window.Monitor);
            if (_layouts.TryGetValue(window, out OverlayPainter.Layout previous))
            {
                // Layouts compare by value; equal ones mean nothing on this monitor changed.
                if (previous == current)
                    continue;
                // Only the changed areas are repainted: the previous layout's, because what the old
                // frame drew has to go, as well as the new one's.
                foreach (var area in previous.Areas())
                    window.Invalidate(area);
            }
            else
                window.InvalidateAll();

            foreach (var area in current.Areas())
                window.Invalidate(area);
            _layouts[window] = current;
        }
    }

    private void RefreshAll()
    {
        // Cursor inclusion changes the whole drawing, not only layout areas, so every cache goes
        // and every window repaints.
        _layouts.Clear();
        foreach (OverlayWindow window in _windows)
            window.InvalidateAll();
    }

    private bool _finished;
    private bool _pressStartedInTargetMode;
    private CaptureTarget? _pressTarget;

    private void Finish(PixelRect? area, string kind = "Region", int delaySeconds = 0)
    {
        // Escape, a toolbar event and a mouse release can all land here; only the first result is
        // reported.
        if (_finished)
            return;
        _finished = true;
        _flashTimer.Stop();

        _toolbar?.Close();
        foreach (OverlayWindow window in _windows)
            window.Close();
        _windows.Clear();
        _layouts.Clear();

        _painter?.Dispose();
        // Described before _painter is cleared, though DescribeSource itself only reads windows
        // and monitors.
        CaptureSource? source = area is { } p ? DescribeSource(p, kind) : null;
        _painter = null;

        var result = new OverlayResult(area, source, IncludeCursor, delaySeconds);
        Log.Info(area is { } made ? $"Captured {made} ({kind})" : delaySeconds > 0 ? $"Delayed capture: {delaySeconds}s" : "Capture cancelled");
        if (IncludeCursor != _initialIncludeCursor)
            Log.Info($"Cursor option changed to {IncludeCursor}");
        // Raised last, after every window is closed, so a handler can capture the screen with no
        // overlay on it.
        Finished?.Invoke(result);
    }

    /// <summary>What the shot shows, for the caption and the metadata - measured at the centre of the
    /// capture.</summary>
    private CaptureSource? DescribeSource(PixelRect area, string kind)
    {
        // Integer halves: a 101×51 area at (0,0) has its centre at (50,25).
        var centre = new PixelPoint(area.X + area.Width / 2, area.Y + area.Height / 2);
        if (kind == "Monitor")
            return new CaptureSource(kind, TargetPicker.MonitorLabel(Capture.Monitors.At(Monitors, centre), Monitors));

        // The first window containing the centre is used, so list order decides between
        // overlapping windows.
        WindowInfo? window = _topLevelWindows.FirstOrDefault(w => w.Bounds.Contains(centre));
        if (window == null)
            return new CaptureSource(kind, null); // the custom area had no window to speak of

        if (window.IsBrowser)
        {
            BrowserPage? page = _browsers?.TryGet(window.Handle, out _);
            // The page title is preferred; an empty one falls back to the window title without the
            // browser suffix.
            string title = string.IsNullOrWhiteSpace(page?.Title) ? TargetPicker.StripBrowserSuffix(window.Title) : page!.Title;
            return new CaptureSource(kind, title, page?.Host);
        }
        return new CaptureSource(kind, string.IsNullOrWhiteSpace(window.Title) ? window.ProcessName : window.Title);
    }

    // GetAsyncKeyState's high bit is the live state; the low bit is "pressed since last call", which is
    // not what is wanted for a key the user is holding.
    private static bool IsKeyDown(int vk) =>
        (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0;

    private static PixelPoint ReadCursor()
    {
        // If the position cannot be read, (0,0) is used.
        return NativeMethods.GetCursorPos(out NativeMethods.POINT p) ? new PixelPoint(p.X, p.Y) : default;
    }
}
