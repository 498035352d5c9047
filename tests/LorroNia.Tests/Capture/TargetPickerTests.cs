using LorroNia.Capture;

namespace LorroNia.Tests;

public class TargetPickerTests
{
    private static readonly MonitorInfo[] Monitors =
    [
        new(@"\\.\DISPLAY1", new(0, 0, 1920, 1080), 96, true),
        new(@"\\.\DISPLAY2", new(1920, 0, 1920, 1080), 96, false),
    ];
    private static readonly PixelRect Desktop = new(0, 0, 3840, 1080);

    private static readonly WindowInfo Notepad = new(1, new(100, 100, 400, 300), "notes.txt - Notepad", "notepad", "Notepad");
    private static readonly WindowInfo Browser = new(2, new(0, 0, 1920, 1040), "Inbox - Mail - Google Chrome", "chrome", "Chrome_WidgetWin_1");
    // Electron apps share Chromium's window class but are no browsers.
    private static readonly WindowInfo Editor = new(3, new(1920, 0, 1920, 1040), "main.cs - Code", "Code", "Chrome_WidgetWin_1");
    private static readonly BrowserPage Page = new(new(0, 120, 1920, 920), "Inbox", "mail.lorronia.example");

    private static CaptureTarget? Pick(CaptureMode mode, int x, int y, bool shift = false) =>
        TargetPicker.Pick(mode, new(x, y), [Notepad, Browser, Editor], Monitors, Desktop,
            hwnd => hwnd == Browser.Handle || hwnd == Editor.Handle ? Page : null, shift);

    [Fact]
    public void The_topmost_window_under_the_pointer_wins()
    {
        Assert.Equal(new CaptureTarget(CaptureTargetKind.Window, Notepad.Bounds, Notepad.Title), Pick(CaptureMode.Window, 200, 200));
    }

    [Fact]
    public void Auto_picks_a_browsers_page_but_the_whole_browser_over_its_tabs_or_with_shift()
    {
        Assert.Equal(new CaptureTarget(CaptureTargetKind.BrowserContent, Page.Content, "Inbox"), Pick(CaptureMode.Auto, 1000, 500));
        Assert.Equal(CaptureTargetKind.Window, Pick(CaptureMode.Auto, 1000, 500, shift: true)?.Kind);
        Assert.Equal(new CaptureTarget(CaptureTargetKind.Window, Browser.Bounds, Browser.Title), Pick(CaptureMode.Auto, 1000, 50));
        Assert.Equal(CaptureTargetKind.Window, Pick(CaptureMode.Auto, 2500, 500)?.Kind);
    }

    [Fact]
    public void Tab_picks_only_page_content()
    {
        Assert.Equal(new CaptureTarget(CaptureTargetKind.BrowserContent, Page.Content, "Inbox"), Pick(CaptureMode.Tab, 1000, 50));
        Assert.Null(Pick(CaptureMode.Tab, 200, 200));
        Assert.Null(Pick(CaptureMode.Tab, 2500, 500));
    }

    [Fact]
    public void Monitor_picks_the_monitor_under_the_pointer_with_its_label()
    {
        Assert.Equal(new CaptureTarget(CaptureTargetKind.Monitor, Monitors[1].Bounds, "Display 2"), Pick(CaptureMode.Monitor, 2500, 500));
    }

    [Fact]
    public void Region_has_no_targets()
    {
        Assert.Null(Pick(CaptureMode.Region, 200, 200));
    }

    [Theory]
    [InlineData("Inbox - Mail - Google Chrome", "Inbox - Mail")]
    [InlineData("Inbox - Personal - Microsoft\u200B Edge", "Inbox - Personal")]
    [InlineData("Chrome - Features", "Chrome - Features")]
    public void StripBrowserSuffix_drops_only_a_browser_name_at_the_end(string title, string expected)
    {
        Assert.Equal(expected, TargetPicker.StripBrowserSuffix(title));
    }
}
