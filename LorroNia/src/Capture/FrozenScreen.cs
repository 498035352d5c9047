using System.Runtime.InteropServices;
using LorroNia.Infrastructure;
using LorroNia.Overlay;

namespace LorroNia.Capture;

/// <summary>
/// The whole virtual desktop as it was when the capture began, held while the overlay is up: the
/// overlay paints from it, the magnifier reads its pixels, and the chosen area is cut from it, so
/// what is captured is exactly what was frozen on the screen.
/// </summary>
/// <remarks>
/// The pixels live in 32-bit top-down DIB sections: each row is Bounds.Width × 4 bytes, B, G, R
/// and an unused byte, and pixel (x, y) of the screen is at row y - Bounds.Y, column x - Bounds.X.
/// </remarks>
internal sealed class FrozenScreen : IDisposable
{
    private readonly int _stride;
    private nint _bits;
    private nint _bitmap;
    private nint _oldBitmap;
    private nint _dimmedBitmap;
    private nint _oldDimmedBitmap;

    private FrozenScreen(PixelRect bounds)
    {
        Bounds = bounds;
        _stride = bounds.Width * 4;
    }

    /// <summary>Where the image's top-left pixel is on the screen: the union of the monitors.</summary>
    public PixelRect Bounds { get; }

    /// <summary>A memory DC holding the image as it was grabbed, without the cursor.</summary>
    public nint MemoryDc { get; private set; }

    /// <summary>
    /// The same image under black at the painter's DimAlpha, so the overlay copies the dim instead
    /// of blending it on every frame; 0 when there was no memory for it.
    /// </summary>
    public nint DimmedDc { get; private set; }

    /// <summary>The cursor over the screen beneath it; null when it was hidden.</summary>
    public CursorPatch? Cursor { get; private set; }

    /// <summary>
    /// Copies every monitor at once. It runs on a pool thread, and throws when the screen cannot
    /// be read.
    /// </summary>
    public static FrozenScreen Grab(IReadOnlyList<MonitorInfo> monitors)
    {
        var screen = new FrozenScreen(Monitors.VirtualBounds(monitors));
        try
        {
            screen.Copy();
            return screen;
        }
        catch
        {
            screen.Dispose();
            throw;
        }
    }

    /// <summary>The colour at a screen point, packed as 0xRRGGBB; null outside the image.</summary>
    public int? GetRgb(PixelPoint p)
    {
        if (_bits == 0 || !Bounds.Contains(p))
            return null;
        // The bytes B, G, R, X read as one little-endian int give 0xXXRRGGBB.
        return Marshal.ReadInt32(_bits, (p.Y - Bounds.Y) * _stride + (p.X - Bounds.X) * 4) & 0xFFFFFF;
    }

    /// <summary>
    /// The area, in screen coordinates, as Bgr24 rows padded to 4 bytes. Parts outside the image
    /// stay black.
    /// </summary>
    public CapturedImage Crop(PixelRect area, bool includeCursor)
    {
        int stride = (area.Width * 3 + 3) & ~3;
        var pixels = new byte[stride * area.Height];
        var inside = area.Intersect(Bounds);
        var row = new byte[inside.Width * 4];
        for (int y = inside.Y; y < inside.Bottom; y++)
        {
            Marshal.Copy(_bits + (y - Bounds.Y) * _stride + (inside.X - Bounds.X) * 4, row, 0, row.Length);
            ToBgr(row, pixels.AsSpan((y - area.Y) * stride + (inside.X - area.X) * 3), inside.Width);
        }

        if (includeCursor && Cursor is { } cursor)
        {
            // The patch already holds the screen beneath the cursor, so it is copied over the
            // image as it is.
            var patch = cursor.Area.Intersect(area);
            for (int y = patch.Y; y < patch.Bottom; y++)
            {
                int from = ((y - cursor.Area.Y) * cursor.Area.Width + patch.X - cursor.Area.X) * 4;
                ToBgr(cursor.Bgrx.AsSpan(from), pixels.AsSpan((y - area.Y) * stride + (patch.X - area.X) * 3), patch.Width);
            }
        }
        return new CapturedImage(area.Width, area.Height, stride, pixels);
    }

    /// <summary>Frees the DCs and the image memory. A second call does nothing.</summary>
    public void Dispose()
    {
        _bits = 0;
        Free(MemoryDc, _bitmap, _oldBitmap);
        Free(DimmedDc, _dimmedBitmap, _oldDimmedBitmap);
        MemoryDc = DimmedDc = 0;
    }

    private void Copy()
    {
        if (Bounds.IsEmpty)
            throw new InvalidOperationException("There is no monitor to capture.");
        (MemoryDc, _bitmap, _oldBitmap, _bits) = CreateSurface(Bounds.Width, Bounds.Height);
        if (MemoryDc == 0)
            throw new InvalidOperationException($"No memory for a {Bounds} image of the screen.");

        nint desktop = NativeMethods.GetDC(0);
        try
        {
            // The screen DC spans the virtual desktop, whose origin is the primary monitor's
            // top-left, so a monitor to its left starts at a negative x.
            if (!Gdi.BitBlt(MemoryDc, 0, 0, Bounds.Width, Bounds.Height, desktop, Bounds.X, Bounds.Y,
                    Gdi.SRCCOPY | NativeMethods.CAPTUREBLT))
                throw new InvalidOperationException("Copying the screen failed.");
        }
        finally
        {
            NativeMethods.ReleaseDC(0, desktop);
        }

        Cursor = ReadCursor();
        Dim();
        // The copies are batched by GDI; they must land before GetRgb or Crop read the bits.
        NativeMethods.GdiFlush();
    }

    private void Dim()
    {
        var (dc, bitmap, old, _) = CreateSurface(Bounds.Width, Bounds.Height);
        if (dc == 0)
        {
            Log.Warn($"No memory for a dimmed copy of {Bounds}; the overlay dims each frame instead");
            return;
        }
        (DimmedDc, _dimmedBitmap, _oldDimmedBitmap) = (dc, bitmap, old);
        Gdi.BitBlt(DimmedDc, 0, 0, Bounds.Width, Bounds.Height, MemoryDc, 0, 0, Gdi.SRCCOPY);

        // One black pixel stretched over the copy at the painter's alpha, as the painter itself
        // would blend it, so both ways give the same picture.
        var (black, blackBitmap, blackOld, blackBits) = CreateSurface(1, 1);
        Marshal.WriteInt32(blackBits, 0);
        Gdi.AlphaBlend(DimmedDc, 0, 0, Bounds.Width, Bounds.Height, black, 0, 0, 1, 1,
            new Gdi.BLENDFUNCTION { SourceConstantAlpha = OverlayPainter.DimAlpha });
        Free(black, blackBitmap, blackOld);
    }

    /// <summary>
    /// The cursor drawn over a copy of the screen beneath it, cut to the image. The screen copy
    /// is needed because a cursor's mask inverts or keeps the pixels under it.
    /// </summary>
    private CursorPatch? ReadCursor()
    {
        var info = new NativeMethods.CURSORINFO { cbSize = Marshal.SizeOf<NativeMethods.CURSORINFO>() };
        if (!NativeMethods.GetCursorInfo(ref info) || (info.flags & NativeMethods.CURSOR_SHOWING) == 0 || info.hCursor == 0)
            return null;
        if (!NativeMethods.GetIconInfo(info.hCursor, out NativeMethods.ICONINFO icon))
            return null;

        // A monochrome cursor has no colour bitmap; its mask holds the AND and XOR halves one
        // above the other, so it is twice the cursor's height.
        NativeMethods.GetObject(icon.hbmColor != 0 ? icon.hbmColor : icon.hbmMask,
            Marshal.SizeOf<NativeMethods.BITMAP>(), out NativeMethods.BITMAP size);
        int width = size.bmWidth, height = icon.hbmColor != 0 ? size.bmHeight : size.bmHeight / 2;
        Gdi.DeleteObject(icon.hbmMask);
        if (icon.hbmColor != 0)
            Gdi.DeleteObject(icon.hbmColor);

        // The hot spot is the pixel the pointer points at: for the arrow that is its tip at
        // (0, 0), for the text beam its middle.
        var whole = new PixelRect(info.ptScreenPos.X - icon.xHotspot, info.ptScreenPos.Y - icon.yHotspot, width, height);
        var area = whole.Intersect(Bounds);
        if (area.IsEmpty)
            return null;

        var (dc, bitmap, old, bits) = CreateSurface(area.Width, area.Height);
        if (dc == 0)
            return null;
        try
        {
            Gdi.BitBlt(dc, 0, 0, area.Width, area.Height, MemoryDc, area.X - Bounds.X, area.Y - Bounds.Y, Gdi.SRCCOPY);
            NativeMethods.DrawIconEx(dc, whole.X - area.X, whole.Y - area.Y, info.hCursor, width, height, 0, 0, NativeMethods.DI_NORMAL);
            NativeMethods.GdiFlush();
            var bgrx = new byte[area.Width * area.Height * 4];
            Marshal.Copy(bits, bgrx, 0, bgrx.Length);
            return new CursorPatch(area, bgrx);
        }
        finally
        {
            Free(dc, bitmap, old);
        }
    }

    /// <summary>A memory DC with a 32-bit top-down DIB section in it; all 0 when it cannot be made.</summary>
    private static (nint Dc, nint Bitmap, nint Old, nint Bits) CreateSurface(int width, int height)
    {
        var header = new NativeMethods.BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
            biWidth = width,
            biHeight = -height,
            biPlanes = 1,
            biBitCount = 32,
        };
        nint dc = Gdi.CreateCompatibleDC(0);
        nint bitmap = NativeMethods.CreateDIBSection(dc, ref header, 0, out nint bits, 0, 0);
        if (bitmap == 0)
        {
            Gdi.DeleteDC(dc);
            return default;
        }
        return (dc, bitmap, Gdi.SelectObject(dc, bitmap), bits);
    }

    private static void Free(nint dc, nint bitmap, nint old)
    {
        if (dc == 0)
            return;
        // GDI does not delete a bitmap that is still selected into a DC.
        Gdi.SelectObject(dc, old);
        Gdi.DeleteObject(bitmap);
        Gdi.DeleteDC(dc);
    }

    /// <summary>Drops the unused fourth byte of each pixel: B, G, R, X becomes B, G, R.</summary>
    private static void ToBgr(ReadOnlySpan<byte> bgrx, Span<byte> bgr, int pixels)
    {
        for (int i = 0; i < pixels; i++)
        {
            bgr[i * 3] = bgrx[i * 4];
            bgr[i * 3 + 1] = bgrx[i * 4 + 1];
            bgr[i * 3 + 2] = bgrx[i * 4 + 2];
        }
    }
}

/// <summary>
/// The cursor as the screen showed it: its box on the screen and its pixels already drawn over
/// what was beneath, 32-bit top-down, Area.Width × Area.Height × 4 bytes.
/// </summary>
internal sealed record CursorPatch(PixelRect Area, byte[] Bgrx);
