using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace LorroNia.Capture;

/// <summary>
/// Enumerates capturable windows along with everything the picker needs to display and filter them:
/// bounds, title, owning process and window class.
/// </summary>
/// <remarks>
/// Windows are returned in Z-order, topmost first.
/// </remarks>
internal static class WindowFinder
{
    /// <summary>
    /// Progman and WorkerW host the desktop and wallpaper, so they are never offered as capture
    /// targets.
    /// </summary>
    private static readonly HashSet<string> SkippedClasses = ["Progman", "WorkerW"];

    /// <summary>
    /// Context menus carry WS_EX_TOOLWINDOW and often no title; this class is exempted from both
    /// filters so open menus stay capturable.
    /// </summary>
    private const string MenuClass = "#32768";
    /// <summary>
    /// Untitled windows whose shorter side is under 32 pixels are dropped as invisible helpers; a
    /// 31 by 400 untitled strip is skipped, a 32 by 32 one is kept.
    /// </summary>
    private const int MinUntitledSize = 32;

    public static IReadOnlyList<WindowInfo> GetVisibleWindows()
    {
        List<WindowInfo> windows = [];
        // Cache of process names by pid, so a process owning many windows is opened only once per
        // enumeration.
        Dictionary<uint, string> processNames = [];
        uint ownProcess = (uint)Environment.ProcessId;

        NativeMethods.EnumWindows(
            (hwnd, _) =>
            {
                // Minimized windows report off-screen bounds, so they are skipped with hidden
                // ones.
                if (!NativeMethods.IsWindowVisible(hwnd)
                    || NativeMethods.IsIconic(hwnd))
                {
                    return true;
                }

                string className = GetClassName(hwnd);
                if (SkippedClasses.Contains(className))
                {
                    return true;
                }

                long exStyle = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
                // Click-through windows and tool windows other than menus are overlays or palettes
                // rather than targets.
                if ((exStyle & NativeMethods.WS_EX_TRANSPARENT) != 0
                    || ((exStyle & NativeMethods.WS_EX_TOOLWINDOW) != 0 && className != MenuClass))
                {
                    return true;
                }

                // Cloaked windows, such as those on other virtual desktops, report visible yet
                // draw nothing. A failed query leaves them in.
                if (NativeMethods.DwmGetWindowAttribute(
                        hwnd, NativeMethods.DWMWA_CLOAKED, out int cloaked, sizeof(int)) == 0
                    && cloaked != 0)
                {
                    return true;
                }

                PixelRect bounds = GetBounds(hwnd);
                // Anything under 2 pixels on either side cannot yield a useful capture.
                if (bounds.Width < 2 || bounds.Height < 2)
                {
                    return true;
                }

                string title = GetTitle(hwnd);
                if (title.Length == 0 && Math.Min(bounds.Width, bounds.Height) < MinUntitledSize
                    && className != MenuClass)
                {
                    return true;
                }

                NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
                // Skips the app's own windows, so its overlay and editor never appear as targets.
                if (pid == ownProcess)
                {
                    return true;
                }

                if (!processNames.TryGetValue(pid, out string? processName))
                {
                    // An empty name is cached too, so a process that cannot be opened is not
                    // retried.
                    processNames[pid] = processName = GetProcessName(pid);
                }

                windows.Add(new WindowInfo(hwnd, bounds, title, processName, className));
                return true;
            },
            nint.Zero);

        return windows;
    }

    /// <summary>Finds the largest visible web-content surface within a Chromium browser window.</summary>
    public static PixelRect? FindChromiumContent(nint browser)
    {
        // Stays null when no render widget is found, which the caller must handle.
        PixelRect? best = null;

        NativeMethods.EnumChildWindows(
            browser,
            (child, _) =>
            {
                // Chromium draws page content in child windows of this class; the largest visible
                // one is taken as the page.
                if (NativeMethods.IsWindowVisible(child)
                    && GetClassName(child) == "Chrome_RenderWidgetHostHWND"
                    && NativeMethods.GetWindowRect(child, out NativeMethods.RECT rect))
                {
                    PixelRect bounds = PixelRect.FromEdges(rect.Left, rect.Top, rect.Right, rect.Bottom);
                    if (!bounds.IsEmpty && (best is null || Area(bounds) > Area(best.Value)))
                    {
                        best = bounds;
                    }
                }

                return true;
            },
            nint.Zero);

        return best;
    }

    private static PixelRect GetBounds(nint hwnd)
    {
        // The DWM frame bounds exclude the invisible resize border and drop shadow; GetWindowRect
        // is the fallback when the query fails.
        if (NativeMethods.DwmGetWindowAttribute(
                hwnd, NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS, out NativeMethods.RECT rect,
                Marshal.SizeOf<NativeMethods.RECT>()) != 0)
        {
            NativeMethods.GetWindowRect(hwnd, out rect);
        }

        return PixelRect.FromEdges(rect.Left, rect.Top, rect.Right, rect.Bottom);
    }

    private static string GetClassName(nint hwnd)
    {
        StringBuilder builder = new(256);
        // A zero return means the call failed, which yields an empty string rather than stale
        // buffer text.
        return NativeMethods.GetClassName(hwnd, builder, builder.Capacity) > 0 ? builder.ToString() : "";
    }

    private static string GetTitle(nint hwnd)
    {
        StringBuilder builder = new(512);
        return NativeMethods.GetWindowText(hwnd, builder, builder.Capacity) > 0 ? builder.ToString() : "";
    }

    private static string GetProcessName(uint pid)
    {
        try
        {
            using Process process = Process.GetProcessById((int)pid);
            return process.ProcessName;
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Widened to long so large areas cannot overflow int; 50000 by 50000 is 2.5 billion.
    /// </summary>
    private static long Area(PixelRect r) => (long)r.Width * r.Height;
}
