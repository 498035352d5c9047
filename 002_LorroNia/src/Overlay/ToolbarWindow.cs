using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using LorroNia.Capture;

namespace LorroNia.Overlay;

/// <summary>
/// Floats the overlay's <see cref="OverlayToolbar"/> at the top centre of one monitor, above the
/// overlay windows. It never takes the focus, so Esc, Enter and the arrows keep reaching the
/// overlay while the toolbar is used.
/// </summary>
internal sealed class ToolbarWindow : Window
{
    private readonly MonitorInfo _monitor;

    public ToolbarWindow(MonitorInfo monitor)
    {
        _monitor = monitor;
        Toolbar = new OverlayToolbar();
        Content = Toolbar;
        // Transparent around the toolbar's rounded, translucent border.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        ShowActivated = false;
        // Shown after the overlay windows, so it is the topmost of them.
        Topmost = true;
        // A click on a button would focus it, and focusing a window activates it.
        foreach (Type button in new[] { typeof(Button), typeof(ToggleButton) })
            Resources[button] = new Style(button) { Setters = { new Setter(FocusableProperty, false) } };
        SourceInitialized += (_, _) =>
        {
            nint hwnd = new WindowInteropHelper(this).Handle;
            nint style = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE,
                style | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
            Place();
        };
        // Sized by its content, which is known only after layout, and again when moving to a
        // monitor of another scale resizes it.
        SizeChanged += (_, _) => Place();
    }

    public OverlayToolbar Toolbar { get; }

    /// <summary>
    /// Places the window in raw pixels, which are the monitor's own, rather than in WPF's units:
    /// a 600-pixel-wide toolbar on a 1920-pixel monitor at x 0 goes to x 660, 16 × scale down.
    /// </summary>
    private void Place()
    {
        nint hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == 0 || !NativeMethods.GetWindowRect(hwnd, out NativeMethods.RECT r))
            return;
        PixelRect b = _monitor.Bounds;
        Gdi.SetWindowPos(hwnd, 0, b.X + (b.Width - (r.Right - r.Left)) / 2, b.Y + (int)Math.Round(16 * _monitor.Scale), 0, 0,
            Gdi.SWP_NOSIZE | Gdi.SWP_NOZORDER | Gdi.SWP_NOACTIVATE);
    }
}
