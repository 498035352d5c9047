using System;
using LorroNia.Capture;

namespace LorroNia.Editor;

/// <summary>
/// Pixelates or blanks a region of a bitmap, working on raw BGRA pixel bytes.
/// Areas are in image pixels, the same coordinate space as
/// <see cref="RedactShape.Box"/>, so nothing else needs converting.
/// </summary>
public static class Redaction
{
    /// <summary>The image pixels a redaction covers: its box, rounded out to whole pixels and kept inside the image.</summary>
    public static PixelRect AreaOf(RedactShape shape, int imageWidth, int imageHeight)
    {
        // Rounding outward covers every pixel the box touches: a box from 1.2 to 3.5 covers pixels
        // 1 to 3.
        PixelRect box = PixelRect.FromEdges(
            (int)Math.Floor(shape.Box.X), (int)Math.Floor(shape.Box.Y),
            (int)Math.Ceiling(shape.Box.Right), (int)Math.Ceiling(shape.Box.Bottom));
        return box.Intersect(new PixelRect(0, 0, imageWidth, imageHeight));
    }

    /// <summary>
    /// Apply a redaction to 32bpp BGRA pixels, row-major: each block collapses
    /// to one average colour, or the whole area is filled opaque black for
    /// <see cref="RedactMode.Solid"/>. The area is clipped to the buffer
    /// before any pixel is touched.
    /// </summary>
    public static void Apply(byte[] pixels, PixelRect bufferArea, PixelRect area, RedactMode mode, int blockSize)
    {
        // Clipping here makes the offset arithmetic below stay inside the buffer.
        area = area.Intersect(bufferArea);
        if (area.IsEmpty)
        {
            return;
        }
        // Offsets are relative to the buffer's own origin, so bufferArea need not start at zero.
        int stride = bufferArea.Width * 4;

        if (mode == RedactMode.Solid)
        {
            for (int y = area.Y; y < area.Bottom; y++)
            {
                int i = (y - bufferArea.Y) * stride + (area.X - bufferArea.X) * 4;
                for (int x = 0; x < area.Width; x++, i += 4)
                {
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = 0;
                    // Alpha is forced opaque so the blanked area cannot be shown through.
                    pixels[i + 3] = 255;
                }
            }
            return;
        }

        // Blocks are at least 2 pixels; a block of 1 would leave the image unchanged.
        int block = Math.Max(2, blockSize);
        for (int by = area.Y; by < area.Bottom; by += block)
        {
            for (int bx = area.X; bx < area.Right; bx += block)
            {
                // Edge cells are cut short at the area's edge: a 10-pixel area with block 4 gives
                // cells of 4, 4 and 2.
                var cell = PixelRect.FromEdges(bx, by, Math.Min(bx + block, area.Right), Math.Min(by + block, area.Bottom));
                long b = 0, g = 0, r = 0;
                VisitCell(cell, i => { b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2]; });
                // Never zero, since each cell holds at least one pixel inside the non-empty area.
                int count = cell.Width * cell.Height;
                // Alpha is not averaged; the painted block is made opaque.
                byte mb = (byte)(b / count), mg = (byte)(g / count), mr = (byte)(r / count);
                VisitCell(cell, i =>
                {
                    pixels[i] = mb;
                    pixels[i + 1] = mg;
                    pixels[i + 2] = mr;
                    pixels[i + 3] = 255;
                });
            }
        }

        // Runs the callback on every pixel offset inside one redaction block,
        // row-major - the shared pattern behind both the averaging pass and
        // the paint pass above.
        void VisitCell(PixelRect cell, Action<int> visit)
        {
            for (int y = cell.Y; y < cell.Bottom; y++)
            {
                int i = (y - bufferArea.Y) * stride + (cell.X - bufferArea.X) * 4;
                for (int x = 0; x < cell.Width; x++, i += 4)
                {
                    visit(i);
                }
            }
        }
    }
}
