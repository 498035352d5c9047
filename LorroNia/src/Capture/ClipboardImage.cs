using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Interop;
using LorroNia.Infrastructure;

namespace LorroNia.Capture;

/// <summary>
/// Puts captures and colour codes on the Windows clipboard. Each call answers false, and leaves
/// the clipboard as it was, while another program holds it open. Called on the UI thread.
/// </summary>
internal static class ClipboardImage
{
    /// <summary>Browsers, chat apps and image editors look for a PNG first; older programs paste the DIB.</summary>
    private static readonly uint PngFormat = NativeMethods.RegisterClipboardFormat("PNG");

    /// <summary>
    /// EmptyClipboard makes the window that opened the clipboard its owner, and SetClipboardData
    /// is documented to fail when that owner is none, so a message-only window opens it.
    /// </summary>
    private static readonly Lazy<HwndSource> Owner = new(() => new HwndSource(
        new HwndSourceParameters("LorroNia.Clipboard") { ParentWindow = NativeMethods.HWND_MESSAGE, WindowStyle = 0 }));

    /// <summary>The image as a DIB and as a PNG, so every program finds a format it reads.</summary>
    public static bool Set(CapturedImage image) =>
        Put([(NativeMethods.CF_DIB, image.ToDib()), (PngFormat, image.ToPng())]);

    public static bool SetText(string text) =>
        // CF_UNICODETEXT is UTF-16 with a closing NUL: "#00FF00" takes 16 bytes.
        Put([(NativeMethods.CF_UNICODETEXT, Encoding.Unicode.GetBytes(text + "\0"))]);

    /// <summary>The data is made before the clipboard is opened, so it is held open only briefly.</summary>
    private static bool Put(IReadOnlyList<(uint Format, byte[] Data)> formats)
    {
        if (!Open())
        {
            Log.Warn("The clipboard is held by another program");
            return false;
        }
        try
        {
            NativeMethods.EmptyClipboard();
            // True once the clipboard takes one format: a refused PNG still leaves the DIB to
            // paste, but with none taken the clipboard is empty and "Copied" would be untrue.
            bool taken = false;
            foreach (var (format, data) in formats)
            {
                nint memory = NativeMethods.GlobalAlloc(NativeMethods.GMEM_MOVEABLE, (nuint)data.Length);
                if (memory == 0)
                    return taken;
                Marshal.Copy(data, 0, NativeMethods.GlobalLock(memory), data.Length);
                NativeMethods.GlobalUnlock(memory);
                // Taken, the memory is the clipboard's to free; refused, it is still ours.
                if (NativeMethods.SetClipboardData(format, memory) != 0)
                    taken = true;
                else
                    NativeMethods.GlobalFree(memory);
            }
            return taken;
        }
        finally
        {
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>
    /// Clipboard history tools open the clipboard for a moment after every change, so a few short
    /// tries ride over them; a program that keeps it open still gets a false after 100 ms.
    /// </summary>
    private static bool Open()
    {
        for (int attempt = 1; ; attempt++)
        {
            if (NativeMethods.OpenClipboard(Owner.Value.Handle))
                return true;
            if (attempt == 5)
                return false;
            Thread.Sleep(25);
        }
    }
}
