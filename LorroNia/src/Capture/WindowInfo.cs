namespace LorroNia.Capture;

/// <summary>A visible top-level window, as WindowFinder lists them: topmost first.</summary>
internal sealed record WindowInfo(nint Handle, PixelRect Bounds, string Title, string ProcessName, string ClassName)
{
    /// <summary>
    /// Processes whose Chromium windows are browsers. Electron apps such as Slack or VS Code use
    /// the same window class, so the class alone would take them for browsers too.
    /// </summary>
    private static readonly HashSet<string> BrowserProcesses =
        new(["chrome", "msedge", "brave", "vivaldi", "opera", "chromium"], StringComparer.OrdinalIgnoreCase);

    /// <summary>A Chromium browser, whose page content can be told apart from its tabs and toolbar.</summary>
    public bool IsBrowser => ClassName == "Chrome_WidgetWin_1" && BrowserProcesses.Contains(ProcessName);
}
