/*
 * Declares the Win32 structs, callbacks, constants and entry points that the capture code reaches
 * through P/Invoke, with no logic of its own. Each struct is laid out sequentially to match its
 * native counterpart field for field, so reordering, removing or resizing a field corrupts every
 * call that passes it. Callers keep each API's own order: FrozenScreen pairs GetDC with ReleaseDC
 * and calls GdiFlush before reading DIB bits, and ClipboardImage opens, empties, fills and closes
 * the clipboard, handing GlobalAlloc memory over through SetClipboardData.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LorroNia.Capture;

/// <summary>
/// The Win32 calls of the capture side: monitors, top-level windows, the global hotkey, the
/// cursor, the screen grab and the clipboard. Names follow the Windows API. The declarations compile anywhere but only run on Windows.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// Edges, not a size: Right and Bottom are exclusive, so PixelRect.FromEdges takes the four
    /// values as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Screen coordinates, which are negative on a monitor left of or above the primary one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// cbSize must hold the struct's size before GetMonitorInfo is called, or the call fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        /// <summary>
        /// With the Unicode charset this is an inline array of 32 UTF-16 characters, and the
        /// marshaller reads it up to the first NUL.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    /// <summary>
    /// What lParam points at in a low-level keyboard hook; dwExtraInfo is pointer-sized, so it is
    /// nint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// Only the header, with no colour table: CreateSurface leaves biCompression at 0, uncompressed
    /// RGB, which a 32-bit DIB needs no table for.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        /// <summary>Negative for a top-down bitmap, whose first row is the top one.</summary>
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    /// <summary>
    /// Like MONITORINFOEX, cbSize must be set first; FrozenScreen sets it with Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CURSORINFO
    {
        public int cbSize;
        /// <summary>
        /// A bit set; FrozenScreen tests CURSOR_SHOWING with a mask, not with equality.
        /// </summary>
        public int flags;
        public nint hCursor;
        public POINT ptScreenPos;
    }

    /// <summary>GetIconInfo makes both bitmaps for the caller, who deletes them.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ICONINFO
    {
        public int fIcon;
        public int xHotspot;
        public int yHotspot;
        public nint hbmMask;
        /// <summary>
        /// 0 for a monochrome cursor, whose mask then carries both halves.
        /// </summary>
        public nint hbmColor;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        /// <summary>
        /// A pointer, so its width follows the process and the struct's size matches the native one
        /// on 64-bit.
        /// </summary>
        public nint bmBits;
    }

    /// <summary>
    /// A delegate handed to native code must stay referenced for as long as Windows may call it; a
    /// collected one crashes the process.
    /// </summary>
    public delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    /// <summary>
    /// A negative nCode must be passed straight on to CallNextHookEx without handling.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Asks GetDpiForMonitor for the DPI the user's scaling setting gives that monitor.
    /// </summary>
    public const int MDT_EFFECTIVE_DPI = 0;
    public const uint MONITORINFOF_PRIMARY = 1;

    /// <summary>
    /// An index for GetWindowLongPtr and SetWindowLongPtr, not a style bit.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int WS_EX_TRANSPARENT = 0x20;
    public const int WS_EX_TOOLWINDOW = 0x80;
    public const int WS_EX_NOACTIVATE = 0x08000000;
    /// <summary>
    /// The frame as drawn, without the invisible resize border that GetWindowRect includes.
    /// </summary>
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
    /// <summary>
    /// Nonzero when DWM hides a window that still reports itself visible.
    /// </summary>
    public const int DWMWA_CLOAKED = 14;

    /// <summary>The parent that makes a window message-only: never shown, never enumerated.</summary>
    public const nint HWND_MESSAGE = -3;
    /// <summary>
    /// Holding the hotkey down then sends one WM_HOTKEY, not one per key repeat.
    /// </summary>
    public const uint MOD_NOREPEAT = 0x4000;
    public const int WH_KEYBOARD_LL = 13;
    public const int WM_HOTKEY = 0x0312;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;
    public const int VK_SHIFT = 0x10;
    public const int VK_CONTROL = 0x11;
    public const int VK_MENU = 0x12;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;

    /// <summary>A BitBlt flag that takes in layered windows, such as menus, tooltips and shadows.</summary>
    public const int CAPTUREBLT = 0x40000000;
    public const int CURSOR_SHOWING = 1;
    /// <summary>
    /// Draws both the mask and the image, so the cursor inverts or keeps the pixels beneath as on
    /// the screen.
    /// </summary>
    public const uint DI_NORMAL = 3;
    public const uint CF_DIB = 8;
    public const uint CF_UNICODETEXT = 13;
    /// <summary>
    /// The clipboard takes movable memory, a handle rather than an address, so Put calls GlobalLock
    /// to reach the bytes.
    /// </summary>
    public const uint GMEM_MOVEABLE = 2;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumDisplayMonitors(nint hdc, nint lprcClip, MonitorEnumProc lpfnEnum, nint dwData);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFOEX lpmi);

    /// <summary>Returns an HRESULT; 0 is success.</summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(nint hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

    /// <summary>
    /// Visits every descendant, not only direct children.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EnumChildWindows(nint hWndParent, EnumWindowsProc lpEnumFunc, nint lParam);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsIconic(nint hWnd);

    /// <summary>GetWindowLongPtrW exists only in 64-bit user32, the only build this app ships.</summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern nint SetWindowLongPtr(nint hWnd, int nIndex, nint dwNewLong);

    /// <summary>Returns an HRESULT; 0 is success.</summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);

    /// <summary>Returns an HRESULT; 0 is success.</summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

    /// <summary>Waits for the next frame the desktop composes.</summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmFlush();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetWindowRect(nint hWnd, out RECT lpRect);

    /// <summary>
    /// Returns the thread id; the process id comes through the out parameter.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    /// <summary>
    /// nMaxCount counts the closing NUL, and the StringBuilder's capacity must be at least that.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);

    /// <summary>
    /// SetLastError keeps the reason for a refusal, such as a combination another program holds,
    /// for Marshal.GetLastWin32Error right after the call.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// A low-level hook runs on the thread that installed it, which must keep pumping messages.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hmod, uint dwThreadId);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>
    /// With null, the module of the running executable.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? lpModuleName);

    /// <summary>The high bit (0x8000) is set while the key is held.</summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetCursorPos(int x, int y);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorPos(out POINT lpPoint);

    /// <summary>
    /// ppvBits receives the pixel memory, which belongs to the bitmap and is freed with it;
    /// FrozenScreen zeroes its copy of the pointer in Dispose before freeing.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BITMAPINFOHEADER pbmi, uint usage, out nint ppvBits, nint hSection, uint offset);

    /// <summary>With no window, the DC of the whole virtual screen, in screen coordinates.</summary>
    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hWnd);

    /// <summary>
    /// Each GetDC needs one ReleaseDC, as Copy does in its finally.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hWnd, nint hDC);

    /// <summary>GDI batches drawing calls; this runs them before the bits are read.</summary>
    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GdiFlush();

    [DllImport("gdi32.dll", EntryPoint = "GetObjectW")]
    public static extern int GetObject(nint h, int c, out BITMAP pv);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetCursorInfo(ref CURSORINFO pci);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetIconInfo(nint hIcon, out ICONINFO piconinfo);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DrawIconEx(nint hdc, int xLeft, int yTop, nint hIcon, int cxWidth, int cyWidth,
        uint istepIfAniCur, nint hbrFlickerFreeDraw, uint diFlags);

    /// <summary>
    /// Fails while another window has the clipboard open; each success needs a CloseClipboard,
    /// which Put makes in its finally.
    /// </summary>
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EmptyClipboard();

    /// <summary>On success the memory belongs to the clipboard; on failure it is still the caller's.</summary>
    [DllImport("user32.dll")]
    public static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll", EntryPoint = "RegisterClipboardFormatW", CharSet = CharSet.Unicode)]
    public static extern uint RegisterClipboardFormat(string lpszFormat);

    /// <summary>
    /// Returns 0 when there is no memory; Put then stops and answers whether an earlier format was
    /// taken.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    /// <summary>
    /// The address is valid only until GlobalUnlock.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll")]
    public static extern nint GlobalFree(nint hMem);
}
