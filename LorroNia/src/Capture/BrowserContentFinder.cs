using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using LorroNia.Infrastructure;

namespace LorroNia.Capture;

/// <summary>
/// Finds, in the background, what each browser window shows: where its page is drawn, the page
/// title and the site's host. The overlay is up before this is done, so it asks again on every
/// <see cref="Updated"/>.
/// </summary>
internal sealed class BrowserContentFinder
{
    /// <summary>
    /// Written by the background task and read on the UI thread. A browser window is in it once
    /// its page is found.
    /// </summary>
    private readonly ConcurrentDictionary<nint, BrowserPage> _pages = new();

    /// <summary>Raised on a pool thread with the window whose page changed.</summary>
    public event Action<nint>? Updated;

    /// <summary>
    /// Looks once at every browser among <paramref name="windows"/>. Nothing stops the search when
    /// the overlay closes; the overlay ignores what arrives after that.
    /// </summary>
    public void Start(IReadOnlyList<WindowInfo> windows)
    {
        List<WindowInfo> browsers = [.. windows.Where(w => w.IsBrowser)];
        if (browsers.Count > 0)
            Task.Run(() => Find(browsers));
    }

    /// <summary>
    /// The page of a browser window once its content is found; null before, and for any other
    /// window. <paramref name="content"/> is the page's content, empty while there is none.
    /// </summary>
    public BrowserPage? TryGet(nint hwnd, out PixelRect content)
    {
        BrowserPage? page = _pages.GetValueOrDefault(hwnd);
        content = page?.Content ?? default;
        return page;
    }

    private void Find(List<WindowInfo> browsers)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            // Content first for all of them: a walk over child windows takes milliseconds, while
            // the host needs UI Automation, which can take a second a browser.
            foreach (WindowInfo browser in browsers)
            {
                if (WindowFinder.FindChromiumContent(browser.Handle) is { } content)
                    Publish(browser.Handle, new BrowserPage(content, TargetPicker.StripBrowserSuffix(browser.Title), null));
            }
            foreach (WindowInfo browser in browsers)
            {
                if (_pages.TryGetValue(browser.Handle, out BrowserPage? page))
                    Publish(browser.Handle, page with { Host = ReadHost(browser.Handle) });
            }
            Log.Info($"Browser pages: {_pages.Count} of {browsers.Count} found in {watch.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            Log.Warn("Looking for browser pages failed", ex);
        }
    }

    private void Publish(nint hwnd, BrowserPage page)
    {
        _pages[hwnd] = page;
        Updated?.Invoke(hwnd);
    }

    /// <summary>
    /// The host in the address bar. Chromium shows addresses without their scheme, so
    /// "lorronia.example/help" is read as https://lorronia.example/help, whose host is
    /// "lorronia.example".
    /// </summary>
    private static string? ReadHost(nint hwnd)
    {
        try
        {
            // The address bar is the first edit box in the window: the tabs and the toolbar come
            // before the page in the automation tree.
            AutomationElement? bar = AutomationElement.FromHandle(hwnd).FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
            if (bar?.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern) != true)
                return null;
            string address = ((ValuePattern)pattern).Current.Value.Trim();
            return address.Length > 0
                && Uri.TryCreate(address.Contains("://") ? address : "https://" + address, UriKind.Absolute, out Uri? uri)
                && uri.Host.Length > 0 ? uri.Host : null;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            // The window closed or stopped answering; the page is still known, without its host.
            Log.Warn($"Reading the address of browser window {hwnd} failed", ex);
            return null;
        }
    }
}
