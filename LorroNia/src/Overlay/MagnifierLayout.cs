using LorroNia.Capture;

namespace LorroNia.Overlay;

/// <summary>
/// The sizes of the magnifier panel in device pixels: a zoom of 15 × 15 screen pixels, then three
/// rows of text under it. A record, so the overlay's layouts holding one compare by value and an
/// unchanged frame is not repainted.
/// </summary>
/// <param name="CellSize">Device pixels per zoomed screen pixel.</param>
/// <param name="Padding">The panel's inset around the zoom, and between the zoom and the text.</param>
/// <param name="InfoHeight">The three text rows together.</param>
/// <param name="Gap">How far the panel keeps from the pointer.</param>
/// <param name="Border">The frame drawn around the outside of the panel.</param>
internal sealed record MagnifierLayout(int CellSize, int Padding, int InfoHeight, int Gap, int Border)
{
    /// <summary>Zoomed pixels on each side; the pointer's pixel is the middle one, index 7.</summary>
    public const int Cells = 15;

    public int ZoomSize => Cells * CellSize;
    public int Width => ZoomSize + 2 * Padding;
    public int Height => ZoomSize + InfoHeight + 3 * Padding;

    /// <summary>
    /// At 100% a cell is 8 pixels, so the zoom is 120 and the panel 132 × 186; at 150% it is 12,
    /// 180 and 198 × 279. The border matches the painter's frame, one device pixel per 100%.
    /// </summary>
    public static MagnifierLayout ForScale(double scale)
    {
        static int Scaled(double value, double scale) => Math.Max(1, (int)Math.Round(value * scale));
        return new(Scaled(8, scale), Scaled(6, scale), 3 * Scaled(16, scale), Scaled(20, scale), Scaled(1, scale));
    }

    /// <summary>
    /// The panel's top-left: below and right of the pointer, flipped to the other side of it where
    /// that would run off the monitor, then held on the monitor with its border.
    /// </summary>
    public PixelPoint Place(PixelPoint cursor, PixelRect monitorBounds)
    {
        int x = cursor.X + Gap, y = cursor.Y + Gap;
        if (x + Width + Border > monitorBounds.Right)
            x = cursor.X - Gap - Width;
        if (y + Height + Border > monitorBounds.Bottom)
            y = cursor.Y - Gap - Height;
        // This changes nothing unless the monitor is too small for the panel on either side of the
        // pointer; the panel then stays on it, even over the pointer.
        x = Math.Max(monitorBounds.X + Border, Math.Min(x, monitorBounds.Right - Border - Width));
        y = Math.Max(monitorBounds.Y + Border, Math.Min(y, monitorBounds.Bottom - Border - Height));
        return new(x, y);
    }
}
