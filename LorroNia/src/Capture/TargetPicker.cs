namespace LorroNia.Capture;

/// <summary>
/// Decides what a click would capture at the pointer in each mode; the overlay highlights it while
/// hovering and captures it on a click.
/// </summary>
internal static class TargetPicker
{
    /// <summary>
    /// The endings browsers put after the page title. Edge writes a zero-width space into its
    /// name, so that spelling is listed too.
    /// </summary>
    private static readonly string[] BrowserSuffixes =
        ["Google Chrome", "Microsoft Edge", "Microsoft\u200B Edge", "Brave", "Vivaldi", "Opera", "Chromium"];

    /// <summary>
    /// The target under <paramref name="cursor"/>, or null when there is none. <paramref name="windows"/>
    /// is in Z-order, topmost first, so the first window containing the pointer is the one seen.
    /// <paramref name="browserPage"/> gives a browser window's page once it is known, and null
    /// before. Region mode has no targets: a press there only draws.
    /// </summary>
    public static CaptureTarget? Pick(CaptureMode mode, PixelPoint cursor, IReadOnlyList<WindowInfo> windows,
        IReadOnlyList<MonitorInfo> monitors, PixelRect desktop, Func<nint, BrowserPage?> browserPage, bool shift)
    {
        if (mode is CaptureMode.Region)
            return null;
        if (mode is CaptureMode.Monitor)
        {
            var monitor = Monitors.At(monitors, cursor);
            return Clipped(new CaptureTarget(CaptureTargetKind.Monitor, monitor.Bounds, MonitorLabel(monitor, monitors)), desktop);
        }

        if (windows.FirstOrDefault(w => w.Bounds.Contains(cursor)) is not { } window)
            return null;
        var page = window.IsBrowser ? browserPage(window.Handle) : null;
        var content = page is null ? null
            : new CaptureTarget(CaptureTargetKind.BrowserContent, page.Content, PageTitle(page, window));
        var whole = new CaptureTarget(CaptureTargetKind.Window, window.Bounds, WindowTitle(window));

        var target = mode switch
        {
            // Anywhere over a browser picks its page, since that mode exists for pages.
            CaptureMode.Tab => content,
            // Over the page: the page. Over the tabs or toolbar, or with Shift held: the whole
            // browser, frame and all.
            CaptureMode.Auto when content is not null && !shift && page!.Content.Contains(cursor) => content,
            _ => whole,
        };
        return target is null ? null : Clipped(target, desktop);
    }

    /// <summary>"Display 2" for the second monitor in the order they were listed.</summary>
    public static string MonitorLabel(MonitorInfo monitor, IReadOnlyList<MonitorInfo> monitors)
    {
        for (int i = 0; i < monitors.Count; i++)
            if (monitors[i] == monitor)
                return $"Display {i + 1}";
        return monitor.DeviceName;
    }

    /// <summary>
    /// The page title from a browser's window title: "Inbox - Mail - Google Chrome" gives
    /// "Inbox - Mail". A title without a known ending is returned as it is.
    /// </summary>
    public static string StripBrowserSuffix(string windowTitle)
    {
        foreach (var suffix in BrowserSuffixes)
            if (windowTitle.EndsWith(" - " + suffix, StringComparison.Ordinal))
                return windowTitle[..^(suffix.Length + 3)];
        return windowTitle;
    }

    private static string WindowTitle(WindowInfo window) =>
        string.IsNullOrWhiteSpace(window.Title) ? window.ProcessName : window.Title;

    private static string PageTitle(BrowserPage page, WindowInfo window) =>
        string.IsNullOrWhiteSpace(page.Title) ? StripBrowserSuffix(window.Title) : page.Title;

    /// <summary>
    /// A window half dragged off the screen reaches past the desktop, where there is nothing to
    /// capture, so the highlight stops at the desktop's edge.
    /// </summary>
    private static CaptureTarget? Clipped(CaptureTarget target, PixelRect desktop) =>
        target.Bounds.Intersect(desktop) is { IsEmpty: false } bounds ? target with { Bounds = bounds } : null;
}
