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
    public ToolbarWindow(MonitorInfo monitor)
    {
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
        Topmost = true;
        // Owned by its monitor's overlay, so it stays above it even when a press activates that
        // overlay; being shown after the overlays is not enough.
        new WindowInteropHelper(this).Owner = OverlayWindow.HandleOver(monitor);
        // A click on a button would focus it, and focusing a window activates it.
        foreach (Type button in new[] { typeof(Button), typeof(ToggleButton) })
            Resources[button] = new Style(button) { Setters = { new Setter(FocusableProperty, false) } };
        FloatOver(this, monitor, 0, _ => (int)Math.Round(16 * monitor.Scale));
    }

    public OverlayToolbar Toolbar { get; }

    /// <summary>
    /// Makes <paramref name="window"/> a tool window that never takes the focus (plus
    /// <paramref name="exStyle"/>), and keeps it centred across the monitor, as far below the
    /// monitor's top as <paramref name="top"/> gives for the window's height. It is placed in raw
    /// pixels, which are the monitor's own, rather than in WPF's units: a 600-pixel-wide toolbar
    /// on a 1920-pixel monitor at x 0 goes to x 660. The countdown badge is floated the same way.
    /// </summary>
    internal static void FloatOver(Window window, MonitorInfo monitor, int exStyle, Func<int, int> top)
    {
        window.SourceInitialized += (_, _) =>
        {
            nint hwnd = new WindowInteropHelper(window).Handle;
            nint style = NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLongPtr(hwnd, NativeMethods.GWL_EXSTYLE,
                style | exStyle | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW);
            Place();
        };
        // Sized by its content, which is known only after layout, and again when moving to a
        // monitor of another scale resizes it.
        window.SizeChanged += (_, _) => Place();

        void Place()
        {
            nint hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == 0 || !NativeMethods.GetWindowRect(hwnd, out NativeMethods.RECT r))
                return;
            PixelRect b = monitor.Bounds;
            Gdi.SetWindowPos(hwnd, 0, b.X + (b.Width - (r.Right - r.Left)) / 2, b.Y + top(r.Bottom - r.Top), 0, 0,
                Gdi.SWP_NOSIZE | Gdi.SWP_NOZORDER | Gdi.SWP_NOACTIVATE);
        }
    }
}
