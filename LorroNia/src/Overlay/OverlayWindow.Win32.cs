using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;
using LorroNia.Capture;
using LorroNia.Infrastructure;

namespace LorroNia.Overlay;

/// <summary>
/// One overlay window: a raw Win32 popup covering exactly one monitor, which hands its paint,
/// mouse, key and cursor messages to the <see cref="OverlaySession"/>. It is not a WPF window,
/// because WPF's renderer would paint over the GDI drawing.
/// </summary>
internal sealed class OverlayWindow
{
    private const string ClassName = "LorroNia.Overlay";

    /// <summary>Kept in a field: the window class points at it for as long as the process runs.</summary>
    private static readonly Gdi.WndProc Proc = WindowProc;

    /// <summary>The open windows by handle, so the one shared window procedure finds its window.</summary>
    private static readonly Dictionary<nint, OverlayWindow> ByHandle = [];

    /// <summary>The class is registered with the first window, on the UI thread.</summary>
    private static bool _registered;

    private readonly OverlaySession _session;
    private nint _hwnd;

    /// <summary>Creates the window hidden, on the UI thread; Show brings it up.</summary>
    public OverlayWindow(OverlaySession session, MonitorInfo monitor)
    {
        _session = session;
        Monitor = monitor;
        if (!_registered)
        {
            RegisterClass();
            _registered = true;
        }
        PixelRect b = monitor.Bounds;
        // Tool windows stay out of the taskbar and Alt+Tab.
        _hwnd = Gdi.CreateWindowEx(Gdi.WS_EX_TOPMOST | NativeMethods.WS_EX_TOOLWINDOW, ClassName, "LorroNia capture",
            Gdi.WS_POPUP, b.X, b.Y, b.Width, b.Height, 0, 0, NativeMethods.GetModuleHandle(null), 0);
        if (_hwnd == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), $"Creating the overlay window for {monitor.DeviceName} failed");
        ByHandle[_hwnd] = this;
    }

    public MonitorInfo Monitor { get; }

    /// <summary>The open overlay window over <paramref name="monitor"/>, or 0 when there is none.</summary>
    public static nint HandleOver(MonitorInfo monitor) => ByHandle.FirstOrDefault(w => w.Value.Monitor == monitor).Key;

    /// <summary>The monitor's scale, which the painter's fonts are made for.</summary>
    public double Scale => Monitor.Scale;

    /// <summary>
    /// Half the painter's handle size, so a press counts as on a handle exactly where the handle
    /// is drawn: at 150 % the handle is 12 pixels and the radius 6.
    /// </summary>
    public int HandleRadius => (int)Math.Round(8 * Scale) / 2;

    /// <summary>Shows the window over its monitor, above other topmost windows, without activating it.</summary>
    public void Show()
    {
        PixelRect b = Monitor.Bounds;
        Gdi.SetWindowPos(_hwnd, Gdi.HWND_TOPMOST, b.X, b.Y, b.Width, b.Height, Gdi.SWP_SHOWWINDOW | Gdi.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Takes the foreground, so keys reach the overlay. Windows refuses it to a process the user
    /// did not just give input to, as a tray app woken by a keyboard hook may be; joining the
    /// foreground window's input queue for a moment lifts the refusal.
    /// </summary>
    public void ForceForeground()
    {
        if (Gdi.SetForegroundWindow(_hwnd))
            return;
        uint foreground = NativeMethods.GetWindowThreadProcessId(Gdi.GetForegroundWindow(), out _);
        uint own = Gdi.GetCurrentThreadId();
        Gdi.AttachThreadInput(own, foreground, true);
        bool taken = Gdi.SetForegroundWindow(_hwnd);
        Gdi.AttachThreadInput(own, foreground, false);
        if (!taken)
            Log.Warn($"The overlay on {Monitor.DeviceName} could not take the foreground; keys go to the window behind it");
    }

    /// <summary>Repaints an area given in screen coordinates, where it falls on this monitor.</summary>
    public void Invalidate(PixelRect area)
    {
        PixelRect b = Monitor.Bounds;
        PixelRect part = area.Intersect(b);
        if (_hwnd == 0 || part.IsEmpty)
            return;
        var rect = new Gdi.RECT(part.X - b.X, part.Y - b.Y, part.Right - b.X, part.Bottom - b.Y);
        Gdi.InvalidateRect(_hwnd, ref rect, false);
    }

    public void InvalidateAll()
    {
        if (_hwnd != 0)
            Gdi.InvalidateRect(_hwnd, 0, false);
    }

    /// <summary>
    /// Destroys the window. It leaves the table first, so the messages the destruction sends, such
    /// as the loss of the mouse capture, no longer reach the session. A second call does nothing.
    /// </summary>
    public void Close()
    {
        if (_hwnd == 0)
            return;
        nint hwnd = _hwnd;
        _hwnd = 0;
        ByHandle.Remove(hwnd);
        Gdi.DestroyWindow(hwnd);
    }

    private static void RegisterClass()
    {
        var wc = new Gdi.WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<Gdi.WNDCLASSEX>(),
            style = Gdi.CS_DBLCLKS,
            lpfnWndProc = Proc,
            hInstance = NativeMethods.GetModuleHandle(null),
            lpszClassName = ClassName,
        };
        if (Gdi.RegisterClassEx(ref wc) == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Registering the overlay window class failed");
    }

    private static nint WindowProc(nint hwnd, int msg, nint wParam, nint lParam)
    {
        try
        {
            if (ByHandle.TryGetValue(hwnd, out OverlayWindow? window) && window.OnMessage(hwnd, msg, wParam, lParam) is { } result)
                return result;
        }
        catch (Exception ex)
        {
            // An exception must not unwind into the native caller, which would end the process;
            // thrown again on the dispatcher, it meets the app's handler for UI errors.
            var error = ExceptionDispatchInfo.Capture(ex);
            Dispatcher.CurrentDispatcher.BeginInvoke(() => error.Throw());
        }
        return Gdi.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>The result of a message the window handles; null hands it to DefWindowProc.</summary>
    private nint? OnMessage(nint hwnd, int msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case Gdi.WM_PAINT:
                nint hdc = Gdi.BeginPaint(hwnd, out Gdi.PAINTSTRUCT ps);
                try
                {
                    // The update rectangle, not the whole client: the painter buffers a partial
                    // repaint and draws a full one straight to the window.
                    _session.Paint(this, hdc, ps.rcPaint);
                }
                finally
                {
                    Gdi.EndPaint(hwnd, ref ps);
                }
                return 0;

            case Gdi.WM_ERASEBKGND:
                // The paint covers every pixel, so erasing first would only flicker.
                return 1;

            case Gdi.WM_LBUTTONDOWN or Gdi.WM_LBUTTONDBLCLK:
                // Captured so a drag onto another monitor keeps reporting here.
                Gdi.SetCapture(hwnd);
                _session.OnPointerDown(this, msg == Gdi.WM_LBUTTONDBLCLK ? 2 : 1);
                return 0;

            case Gdi.WM_MOUSEMOVE:
                _session.OnPointerMove(this);
                return 0;

            case Gdi.WM_LBUTTONUP:
                _session.OnPointerUp(this);
                // Released after the session has seen the release: ReleaseCapture sends
                // WM_CAPTURECHANGED at once, which must not read as a capture lost mid-drag.
                Gdi.ReleaseCapture();
                return 0;

            case Gdi.WM_CAPTURECHANGED when lParam != hwnd:
                _session.OnPointerCaptureLost(this);
                return 0;

            case Gdi.WM_RBUTTONUP:
                _session.OnRightClick();
                return 0;

            case NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN:
                // Keys the session does not take go on, so Alt+F4 still arrives as WM_CLOSE.
                return _session.OnKeyDown(KeyInterop.KeyFromVirtualKey((int)wParam)) ? 0 : null;

            case NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYUP:
                _session.OnKeyUp(KeyInterop.KeyFromVirtualKey((int)wParam));
                return null;

            case Gdi.WM_SETCURSOR when ((int)lParam & 0xFFFF) == Gdi.HTCLIENT:
                // The low word of lParam is the hit-test code; over the client area the session's
                // cursor is put back, whatever window showed another since.
                Gdi.SetCursor(_session.CursorHandle);
                return 1;

            case Gdi.WM_CLOSE:
                // Alt+F4 cancels as Esc does, rather than destroying the window behind the
                // session's back.
                _session.OnKeyDown(Key.Escape);
                return 0;
        }
        return null;
    }
}
