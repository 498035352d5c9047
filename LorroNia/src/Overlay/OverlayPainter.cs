/*
 * Paints the screen-capture overlay with GDI: LayoutFor turns the session's selection, hover
 * target, pointer, mode and flash message into a Layout record for one monitor, and Paint draws
 * that layout into a window's device context. All rectangles are in global screen pixels, and
 * Paint shifts the viewport origin so Draw can use them unchanged, either straight into the window
 * or through an offscreen bitmap. Draw stacks the dimmed frozen screen, the undimmed clear area,
 * the captured pointer, frame and handles, the size label, the hint and the magnifier. Brushes,
 * per-scale fonts and two one-pixel colour patches belong to the painter and are freed in Dispose.
 */
using System.Runtime.InteropServices;
using LorroNia.Capture;
using static LorroNia.Overlay.Gdi;

namespace LorroNia.Overlay;

/// <summary>
/// GDI drawing of the overlay client. Two layers: the frozen screen everywhere, then (only) the
/// selection region again at full brightness — that is the entire "dim → full colour". The frame,
/// handles, size label, magnifier and hint are drawn on separate layers over that.
/// </summary>
internal sealed class OverlayPainter : IDisposable
{
    /// <summary>
    /// These ints feed CreateSolidBrush and SetTextColor; Accent is repeated as raw components in
    /// _accentPatch, so the two must change together.
    /// </summary>
    private static readonly int Accent = Rgb(0x1E, 0x90, 0xFF);
    private static readonly int Panel = Rgb(0x1C, 0x1C, 0x1E);
    private static readonly int PanelBorder = Rgb(0x78, 0x78, 0x7D);
    private static readonly int White = Rgb(0xFF, 0xFF, 0xFF);
    private static readonly int Black = Rgb(0x00, 0x00, 0x00);
    private static readonly int Secondary = Rgb(0xB0, 0xB0, 0xB0);

    /// <summary>
    /// How dark everything outside the selection is.
    /// </summary>
    internal const byte DimAlpha = 95;

    private readonly OverlaySession _session;
    /// <summary>
    /// Brushes are created once with the painter and deleted only in Dispose; the magnifier's
    /// colour swatch is the one brush made per frame.
    /// </summary>
    private readonly nint _accentBrush = CreateSolidBrush(Accent);
    private readonly nint _panelBrush = CreateSolidBrush(Panel);
    private readonly nint _panelBorderBrush = CreateSolidBrush(PanelBorder);
    private readonly nint _whiteBrush = CreateSolidBrush(White);
    private readonly nint _blackBrush = CreateSolidBrush(Black);

    /// <summary>AlphaBlend needs premultiplied pixels, so each translucent colour stands alone.</summary>
    private readonly ColourPatch _blackPatch = new(0, 0, 0);
    /// <summary>
    /// The accent patch tints the magnifier crosshair, while the black patch does the dim and the
    /// grid lines.
    /// </summary>
    private readonly ColourPatch _accentPatch = new(0x1E, 0x90, 0xFF);

    /// <summary>One set of fonts per scale factor.</summary>
    private readonly Dictionary<double, Fonts> _fonts = new();

    /// <summary>
    /// The session is read on every LayoutFor and Paint call; the painter keeps no copy of its
    /// state.
    /// </summary>
    public OverlayPainter(OverlaySession session) => _session = session;

    /// <summary>
    /// Works out what a frame on the given monitor shows: the clear area, its label, the hint and
    /// the magnifier panel.
    /// </summary>
    public Layout LayoutFor(MonitorInfo monitor)
    {
        var scale = monitor.Scale;
        var fonts = FontsFor(scale);
        var bounds = monitor.Bounds;
        // Frame thickness follows the scale but never drops below one pixel: scale 1.25 gives 1,
        // scale 2.0 gives 2.
        var frame = Math.Max(1, (int)Math.Round(scale));

        var selection = _session.Selection;
        PixelRect? clear = null;
        string? size = null;
        var locked = false;

        // A real selection wins over a hover target; handles appear only outside the Drawing
        // phase, and a hover outline never gets them.
        if (selection.Selection is { } sel)
        {
            clear = sel;
            size = $"{sel.Width} × {sel.Height}";
            locked = selection.Phase != SelectionPhase.Drawing;
        }
        else if (_session.HoverTarget is { } hover)
        {
            clear = hover.Bounds;
            size = $"{hover.Label}   {hover.Bounds.Width} × {hover.Bounds.Height}";
        }

        PixelRect label = default;
        if (clear is { } area && size is not null)
        {
            var wh = Measure(fonts.Label, size);
            var hpx = (int)Math.Round(5 * scale);
            var gap = (int)Math.Round(6 * scale);
            var pillW = wh.cx + (2 * hpx);
            var pillH = wh.cy + hpx;
            // The label is placed against the monitor holding the area's top-left corner, which
            // need not be the monitor being laid out, since all coordinates are global.
            var monitorRect = Monitors.At(_session.Monitors, new PixelPoint(area.X, area.Y)).Bounds;

            // Above the area when the pill fits inside that monitor, otherwise inside it: at scale
            // 1 a 80 × 16 text gives a 90 × 21 pill, so for an area at Y = 10 on a monitor
            // starting at 0, 10 − 6 − 21 = −17 is off screen and the pill goes to (X + 6, 16).
            label = area.Y - gap - pillH >= monitorRect.Y
                ? new PixelRect(area.X, area.Y - gap - pillH, pillW, pillH)
                : new PixelRect(area.X + gap, area.Y + gap, pillW, pillH);
        }

        string? hint = null;
        PixelRect hintBox = default;
        PixelRect? magnifier = null;
        var placement = MagnifierLayout.ForScale(scale);

        // Hint and magnifier are laid out only on the monitor the pointer is on; every other
        // monitor gets neither.
        if (bounds.Contains(_session.Cursor))
        {
            hint = HintText();
            if (hint is not null)
            {
                var hs = Measure(fonts.Hint, hint);
                var hpx = (int)Math.Round(14 * scale);
                var vpx = (int)Math.Round(7 * scale);
                var pillH = hs.cy + (2 * vpx);
                // The pill is centred horizontally on the monitor and sits 70 scaled pixels above
                // its bottom edge.
                hintBox = new PixelRect(
                    bounds.X + ((bounds.Width - hs.cx) / 2) - hpx,
                    bounds.Bottom - pillH - (int)Math.Round(70 * scale),
                    hs.cx + (2 * hpx),
                    pillH);

                // The hint is dropped while the pointer is over its pill; hintBox keeps its value,
                // but Areas and Draw ignore it once the hint is null.
                if (hintBox.Contains(_session.Cursor)) hint = null;
            }

            if (_session.ShowMagnifier)
            {
                var at = placement.Place(_session.Cursor, bounds);
                magnifier = new PixelRect(at.X, at.Y, placement.Width, placement.Height);
            }
        }

        // Handles come from locked, the handle size is 8 scaled pixels, and Flash is included so a
        // changed message makes the layout unequal to the previous one.
        return new Layout(
            clear,
            frame,
            locked,
            (int)Math.Round(8 * scale),
            size,
            label,
            hint,
            hintBox,
            magnifier,
            placement,
            _session.Flash);
    }

    /// <summary>The hint for the current phase and mode, in plain words.</summary>
    private string? HintText()
    {
        // While adjusting, one fixed hint applies whatever the mode; in any other non-idle phase,
        // such as a drag in progress, there is no hint.
        if (_session.Selection.Phase == SelectionPhase.Adjusting)
        {
            return "Enter or double-click to capture   ·   Arrows nudge   ·   Right-click to redo   ·   Esc to cancel";
        }

        if (_session.Selection.Phase != SelectionPhase.Idle) return null;

        // An unlisted mode yields null, which LayoutFor treats as no hint.
        return _session.Mode switch
        {
            CaptureMode.Auto => "Click to capture what's highlighted   ·   Drag for an area   ·   Point at the tabs (or hold Shift) for the whole browser   ·   F full screen   ·   Esc to cancel",
            CaptureMode.Region => "Drag to select an area   ·   F full screen   ·   C copies the colour under the pointer   ·   Esc to cancel",
            CaptureMode.Window => "Click a window to capture it   ·   Esc to cancel",
            CaptureMode.Tab => "Click a browser to capture the page   ·   Esc to cancel",
            CaptureMode.Monitor => "Click a screen to capture it   ·   Esc to cancel",
            _ => null
        };
    }

    /// <summary>Paints into a device context whose origin is the top-left of the client area.</summary>
    public void Paint(OverlayWindow window, nint hdc, RECT client, Layout layout)
    {
        var screen = _session.Screen;
        // Nothing is drawn before a frozen screen exists or while the client area is empty.
        if (screen is null || client.Width <= 0 || client.Height <= 0) return;

        var monitor = window.Monitor.Bounds;

        // When the client covers only part of the monitor, paint into a memory DC and blit once.
        var area = new PixelRect(monitor.X + client.Left, monitor.Y + client.Top, client.Width, client.Height);
        // A client covering the whole monitor is drawn straight into the window DC; shifting its
        // viewport by the monitor origin lets Draw use global screen coordinates.
        if (area == monitor)
        {
            SetViewportOrgEx(hdc, -area.X, -area.Y, nint.Zero);
            Draw(hdc, screen, area, layout, window.Scale);
            // The origin is put back so later GDI calls on this DC see client coordinates again.
            SetViewportOrgEx(hdc, 0, 0, nint.Zero);
            return;
        }

        // The buffer is only as large as the client; after the viewport shift, global pixel area.X
        // lands on buffer column 0, and the finished buffer is copied to the client's offset in
        // the window.
        var buffer = CreateCompatibleDC(hdc);
        var bitmap = CreateCompatibleBitmap(hdc, area.Width, area.Height);
        var old = SelectObject(buffer, bitmap);
        try
        {
            // The viewport origin moves DC coordinates by a constant, so area.Location stays exact.
            SetViewportOrgEx(buffer, -area.X, -area.Y, nint.Zero);
            Draw(buffer, screen, area, layout, window.Scale);
            SetViewportOrgEx(buffer, 0, 0, nint.Zero);
            BitBlt(hdc, client.Left, client.Top, area.Width, area.Height, buffer, 0, 0, Gdi.SRCCOPY);
        }
        finally
        {
            // The original bitmap is selected back first, because GDI will not delete a bitmap
            // that is still selected into a DC.
            SelectObject(buffer, old);
            DeleteObject(bitmap);
            DeleteDC(buffer);
        }
    }

    private void Draw(nint hdc, FrozenScreen screen, PixelRect area, Layout layout, double scale)
    {
        // The clear area is cut to this client so the undimmed copy never writes outside it.
        var clear = layout.Clear?.Intersect(area) ?? default;

        // Layer 1: the whole screen, pre-dimmed. Layer 2: the selection region at full brightness.
        // Without a dimmed copy, the dim is blended over the full screen instead.
        if (screen.DimmedDc != 0)
        {
            // Source coordinates are relative to screen.Bounds because both frozen images start at
            // the top-left of the captured desktop.
            BitBlt(hdc, area.X, area.Y, area.Width, area.Height,
                screen.DimmedDc, area.X - screen.Bounds.X, area.Y - screen.Bounds.Y, Gdi.SRCCOPY);

            if (!clear.IsEmpty)
            {
                BitBlt(hdc, clear.X, clear.Y, clear.Width, clear.Height,
                    screen.MemoryDc, clear.X - screen.Bounds.X, clear.Y - screen.Bounds.Y, Gdi.SRCCOPY);
            }
        }
        else
        {
            BitBlt(hdc, area.X, area.Y, area.Width, area.Height,
                screen.MemoryDc, area.X - screen.Bounds.X, area.Y - screen.Bounds.Y, Gdi.SRCCOPY);
            // DrawDim receives the uncut selection and intersects it with the area itself.
            DrawDim(hdc, area, layout.Clear, DimAlpha);
        }

        // The captured pointer image is drawn over the already dimmed background at full
        // brightness, so it is dimmed again outside the selection to match its surroundings.
        if (_session.IncludeCursor && screen.Cursor is { } cursor)
        {
            var patch = cursor.Area.Intersect(area);
            if (!patch.IsEmpty)
            {
                DrawCursor(hdc, cursor);
                DrawDim(hdc, cursor.Area.Intersect(area), layout.Clear, DimAlpha);
            }
        }

        if (layout.Clear is { } sel)
        {
            // Handle size 0 tells DrawFrame to draw the outline only, as for a hover target or a
            // drag in progress.
            DrawFrame(hdc, sel, layout.Frame, layout.Handles ? layout.HandleSize : 0);
        }

        // Fonts take the raw factor: they are 'pixels of device resolution', not logical points.
        var fonts = FontsFor(scale);
        if (layout.Label is not null)
        {
            DrawPill(hdc, layout.LabelBox, layout.Label, fonts.Label, (int)Math.Round(3 * scale), White);
        }

        if (layout.Hint is not null)
        {
            // A radius equal to the pill's height gives the hint fully rounded ends.
            DrawPill(hdc, layout.HintBox, layout.Hint, fonts.Hint, layout.HintBox.Height, White);
        }

        if (layout.Magnifier is { } panel)
        {
            // The frame thickness doubles as the width of the magnifier's border and centre
            // marker.
            DrawMagnifier(hdc, screen, panel, layout.MagnifierCells, layout.Frame, fonts, scale);
        }
    }

    private static void DrawCursor(nint hdc, CursorPatch cursor)
    {
        // A negative height marks the rows as top-down; the 32-bit rows are copied to the device
        // as they are, with no blending.
        var info = new NativeMethods.BITMAPINFOHEADER
        {
            biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
            biWidth = cursor.Area.Width,
            biHeight = -cursor.Area.Height, // top-down
            biPlanes = 1,
            biBitCount = 32
        };

        SetDIBitsToDevice(hdc, cursor.Area.X, cursor.Area.Y, cursor.Area.Width, cursor.Area.Height,
            0, 0, 0, (uint)cursor.Area.Height, cursor.Bgrx, ref info, 0);
    }

    /// <summary>The dim over the part of a patch that is not the selection.</summary>
    private void DrawDim(nint hdc, PixelRect area, PixelRect? clear, byte alpha)
    {
        // Without a selection, or with one that misses this area, the whole area is dimmed in one
        // blend.
        if (clear is not { } keep || keep.Intersect(area).IsEmpty)
        {
            _blackPatch.Blend(hdc, area, alpha);
            return;
        }

        // Four bands surround the kept part: for area (0,0)–(100,100) and kept (20,30)–(70,70)
        // they are top (0,0)–(100,30), bottom (0,70)–(100,100), left (0,30)–(20,70) and right
        // (70,30)–(100,70); bands that come out empty are skipped by Blend.
        var x = keep.Intersect(area);
        _blackPatch.Blend(hdc, PixelRect.FromEdges(area.X, area.Y, area.Right, x.Y), alpha);
        _blackPatch.Blend(hdc, PixelRect.FromEdges(area.X, x.Bottom, area.Right, area.Bottom), alpha);
        _blackPatch.Blend(hdc, PixelRect.FromEdges(area.X, x.Y, x.X, x.Bottom), alpha);
        _blackPatch.Blend(hdc, PixelRect.FromEdges(x.Right, x.Y, area.Right, x.Bottom), alpha);
    }

    /// <summary>Four rectangles around the selection, then square handles at its corners and edge midpoints.</summary>
    private void DrawFrame(nint hdc, PixelRect sel, int t, int handleSize)
    {
        // The frame lies just outside the selection, t pixels thick, so the selected pixels stay
        // uncovered; the top and bottom bars also span the corners.
        Fill(hdc, PixelRect.FromEdges(sel.X - t, sel.Y - t, sel.Right + t, sel.Y), _accentBrush);
        Fill(hdc, PixelRect.FromEdges(sel.X - t, sel.Bottom, sel.Right + t, sel.Bottom + t), _accentBrush);
        Fill(hdc, PixelRect.FromEdges(sel.X - t, sel.Y, sel.X, sel.Bottom), _accentBrush);
        Fill(hdc, PixelRect.FromEdges(sel.Right, sel.Y, sel.Right + t, sel.Bottom), _accentBrush);

        if (handleSize == 0) return;

        // Handles sit at the corners and edge midpoints, clockwise from top-left; each is centred
        // on its point, so about half of it lies outside the selection.
        var midX = sel.X + (sel.Width / 2);
        var midY = sel.Y + (sel.Height / 2);
        (int x, int y)[] positions =
        [
            (sel.X, sel.Y), (midX, sel.Y), (sel.Right, sel.Y), (sel.Right, midY), (sel.Right, sel.Bottom),
            (midX, sel.Bottom), (sel.X, sel.Bottom), (sel.X, midY)
        ];

        foreach (var (x, y) in positions)
        {
            var handle = new PixelRect(x - (handleSize / 2), y - (handleSize / 2), handleSize, handleSize);
            Fill(hdc, handle, _accentBrush);
            // A white square inset by t leaves an accent border t wide; when the handle is no more
            // than 2t wide the inset is empty and Fill skips it.
            Fill(hdc, PixelRect.FromEdges(handle.X + t, handle.Y + t, handle.Right - t, handle.Bottom - t), _whiteBrush);
        }
    }

    private void DrawPill(nint hdc, PixelRect box, string text, nint font, int radius, int colour)
    {
        // With the stock null pen RoundRect only fills, and then leaves out the right and bottom
        // pixel rows, which the extra pixel on each edge restores.
        var oldBrush = SelectObject(hdc, _panelBrush);
        var oldPen = SelectObject(hdc, GetStockObject(Gdi.NULL_PEN));
        RoundRect(hdc, box.X, box.Y, box.Right + 1, box.Bottom + 1, radius, radius);
        SelectObject(hdc, oldPen);
        SelectObject(hdc, oldBrush);

        // The text is centred in the pill both ways, using the flags in DrawTextAt.
        DrawTextAt(hdc, text, font, colour, box, centred: true);
    }

    /// <summary>
    /// Zoomed pixels with a crosshair at the pixel under the pointer, then the coordinates, the
    /// selection size and the colour on a panel with a thin border.
    /// </summary>
    private void DrawMagnifier(nint hdc, FrozenScreen screen, PixelRect panel, MagnifierLayout layout, int t, Fonts fonts, double s)
    {
        // The border is the panel grown by t on each side, then the panel brush fills its inside.
        Fill(hdc, PixelRect.FromEdges(panel.X - t, panel.Y - t, panel.Right + t, panel.Bottom + t), _panelBorderBrush);
        Fill(hdc, panel, _panelBrush);

        var point = _session.Cursor;
        var cell = layout.CellSize;
        var cells = new PixelRect(panel.X + layout.Padding, panel.Y + layout.Padding, layout.ZoomSize, layout.ZoomSize);

        // The zoom comes from the undimmed image, on black where the screen ends.
        Fill(hdc, cells, _blackBrush);
        // The zoom shows a 15 × 15 pixel window with the pointer's pixel at index 7, the middle of
        // both axes.
        var around = new PixelRect(point.X - 7, point.Y - 7, 15, 15);
        var usable = around.Intersect(screen.Bounds);
        // Near a screen edge only the part inside the captured screen is copied, shifted by the
        // cells it lost: with the pointer 2 pixels from the left edge, usable starts 5 pixels
        // right of around, so drawing starts 5 cells in and those 5 cells stay black.
        if (!usable.IsEmpty)
        {
            // COLORONCOLOR drops source pixels instead of mixing them, and with an integer zoom
            // each source pixel becomes a solid cell × cell block.
            SetStretchBltMode(hdc, Gdi.COLORONCOLOR);
            StretchBlt(
                hdc,
                cells.X + ((usable.X - (point.X - 7)) * cell),
                cells.Y + ((usable.Y - (point.Y - 7)) * cell),
                usable.Width * cell,
                usable.Height * cell,
                screen.MemoryDc,
                usable.X - screen.Bounds.X,
                usable.Y - screen.Bounds.Y,
                usable.Width,
                usable.Height,
                Gdi.SRCCOPY);
        }

        // Grid lines, once the cells are large enough.
        if (cell >= 6)
        {
            // Lines sit on the inner cell boundaries 1 to 14 only; the panel itself forms the
            // outer edge.
            for (var i = 1; i < 15; i++)
            {
                _blackPatch.Blend(hdc, new PixelRect(cells.X + (i * cell), cells.Y, 1, cells.Height), 45);
                _blackPatch.Blend(hdc, new PixelRect(cells.X, cells.Y + (i * cell), cells.Width, 1), 45);
            }
        }

        // Four arms of 7 cells each run from the zoom edges towards the centre and stop short of
        // it, so the pointer's own cell stays untinted.
        foreach (var cross in new[]
        {
            new PixelRect(cells.X, cells.Y + (7 * cell), 7 * cell, cell),
            new PixelRect(cells.X + (8 * cell), cells.Y + (7 * cell), 7 * cell, cell),
            new PixelRect(cells.X + (7 * cell), cells.Y, cell, 7 * cell),
            new PixelRect(cells.X + (7 * cell), cells.Y + (8 * cell), cell, 7 * cell)
        })
        {
            _accentPatch.Blend(hdc, cross, 28);
        }

        // A black and a white border around the centre pixel.
        var originBox = new PixelRect(cells.X + (7 * cell) - t, cells.Y + (7 * cell) - t, cell + (2 * t), cell + (2 * t));
        // The black ring lies t pixels outside the centre cell and the white ring just inside it,
        // each t thick, so the marked pixel stands out on both light and dark content.
        DrawBorder(hdc, originBox, t, _blackBrush);
        DrawBorder(hdc, PixelRect.FromEdges(originBox.X + t, originBox.Y + t, originBox.Right - t, originBox.Bottom - t), t, _whiteBrush);

        // The info area below the zoom is split into three equal rows: pointer position, selection
        // size and colour.
        var rowH = layout.InfoHeight / 3;
        var textX = cells.X + (int)Math.Round(2 * s);
        var textY = cells.Bottom + (int)Math.Round(2 * s);
        var textW = panel.Right - textX;

        DrawTextAt(hdc, $"{point.X}, {point.Y}", fonts.Mono, White, new PixelRect(textX, textY, textW, rowH));
        var selText = _session.Selection.Selection is { } sel ? $"{sel.Width} × {sel.Height}" : "–";
        DrawTextAt(hdc, selText, fonts.Mono, Secondary, new PixelRect(textX, textY + rowH, textW, rowH));

        // When GetRgb returns nothing, the swatch is skipped and the colour row stays empty unless
        // a flash message is shown.
        var rgb = screen.GetRgb(point);
        var swatch = (int)Math.Round(rowH * 0.65);
        if (rgb is { } pixel)
        {
            var swatchBox = new PixelRect(textX, textY + (2 * rowH) + ((rowH - swatch) / 2), swatch, swatch);
            Fill(hdc, swatchBox, _panelBorderBrush);

            // The pixel is packed as 0xRRGGBB, so the shifts pick red, green and blue; this brush
            // lives only for the one fill.
            var brush = CreateSolidBrush(Gdi.Rgb((byte)(pixel >> 16), (byte)(pixel >> 8), (byte)pixel));
            Fill(hdc, PixelRect.FromEdges(swatchBox.X + t, swatchBox.Y + t, swatchBox.Right - t, swatchBox.Bottom - t), brush);
            DeleteObject(brush);
        }

        // A flash message replaces the hex value and is drawn in the accent colour; otherwise the
        // value is shown as six uppercase digits, e.g. 0x1E90FF becomes #1E90FF.
        var colourText = _session.Flash ?? (rgb is { } value ? $"#{value:X6}  (C)" : "");
        var colourX = textX + swatch + (int)Math.Round(6 * s);
        DrawTextAt(hdc, colourText, fonts.Mono, _session.Flash is not null ? Accent : White,
            new PixelRect(colourX, textY + (2 * rowH), panel.Right - colourX, rowH));
    }

    private static void DrawBorder(nint hdc, PixelRect r, int t, nint brush)
    {
        // Top and bottom bars run the full width and the sides fill only the rows between them, so
        // each corner is painted once.
        Fill(hdc, PixelRect.FromEdges(r.X, r.Y, r.Right, r.Y + t), brush);
        Fill(hdc, PixelRect.FromEdges(r.X, r.Bottom - t, r.Right, r.Bottom), brush);
        Fill(hdc, PixelRect.FromEdges(r.X, r.Y + t, r.X + t, r.Bottom - t), brush);
        Fill(hdc, PixelRect.FromEdges(r.Right - t, r.Y + t, r.Right, r.Bottom - t), brush);
    }

    private static void Fill(nint hdc, PixelRect r, nint brush)
    {
        // Empty rectangles are skipped, which lets callers pass bands or insets that shrink to
        // nothing.
        if (r.IsEmpty) return;
        var rect = new RECT(r.X, r.Y, r.Right, r.Bottom);
        FillRect(hdc, ref rect, brush);
    }

    private static void DrawTextAt(nint hdc, string text, nint font, int colour, PixelRect box, bool centred = false)
    {
        // The previous font is selected back afterwards; the transparent background mode and text
        // colour are left set on the DC.
        var old = SelectObject(hdc, font);
        SetBkMode(hdc, Gdi.TRANSPARENT);
        SetTextColor(hdc, colour);

        var rect = new RECT(box.X, box.Y, box.Right, box.Bottom);
        // Single line, vertically centred, no prefix; centred horizontally on request.
        DrawText(hdc, text, text.Length, ref rect, 0x0824u | (centred ? 1u : 0u));
        SelectObject(hdc, old);
    }

    /// <summary>Size of the text in the given font, in device pixels.</summary>
    private static SIZE Measure(nint font, string text)
    {
        // A memory DC with no window is enough for measuring, since only the selected font affects
        // the result.
        var dc = CreateCompatibleDC(nint.Zero);
        var old = SelectObject(dc, font);
        var rect = new RECT(0, 0, 0, 0);
        // Single line, no prefix, calculate the rectangle only.
        DrawText(dc, text, text.Length, ref rect, 0x0C20u);
        SelectObject(dc, old);
        DeleteDC(dc);

        return new SIZE { cx = rect.Width, cy = rect.Height };
    }

    private Fonts FontsFor(double scale)
    {
        // Fonts are cached by exact scale value and kept until Dispose, so each new scale adds one
        // more set.
        if (!_fonts.TryGetValue(scale, out var fonts)) _fonts[scale] = fonts = new Fonts(scale);
        return fonts;
    }

    /// <summary>Frees the brushes, colour patches and fonts.</summary>
    public void Dispose()
    {
        // Everything the painter created is freed here, so it must not paint again after Dispose.
        foreach (var brush in new[] { _accentBrush, _panelBrush, _panelBorderBrush, _whiteBrush, _blackBrush })
        {
            DeleteObject(brush);
        }

        _blackPatch.Dispose();
        _accentPatch.Dispose();
        foreach (var fonts in _fonts.Values) fonts.Dispose();
    }

    /// <summary>Everything a frame depends on. Equal layouts mean nothing worth a frame has changed.</summary>
    public sealed record Layout(
        PixelRect? Clear,
        int Frame,
        bool Handles,
        int HandleSize,
        string? Label,
        PixelRect LabelBox,
        string? Hint,
        PixelRect HintBox,
        PixelRect? Magnifier,
        MagnifierLayout MagnifierCells,
        string? Flash)
    {
        /// <summary>Every rectangle this frame can put pixels in.</summary>
        public IEnumerable<PixelRect> Areas()
        {
            if (Clear is { } c)
            {
                // The outset covers the frame plus a whole handle size, which is more than the
                // half of each handle that reaches outside.
                var outset = Frame + HandleSize;
                yield return PixelRect.FromEdges(c.X - outset, c.Y - outset, c.Right + outset, c.Bottom + outset);
            }

            if (Label is not null) yield return LabelBox;
            if (Hint is not null) yield return HintBox;
            // The magnifier grows by Frame to take in the border drawn around its panel.
            if (Magnifier is { } m) yield return PixelRect.FromEdges(m.X - Frame, m.Y - Frame, m.Right + Frame, m.Bottom + Frame);
        }
    }

    private sealed class Fonts : IDisposable
    {
        public Fonts(double s)
        {
            // A negative height asks GDI for a character height in pixels rather than a cell
            // height; weight and ClearType quality are fixed for every font.
            static nint Create(string face, double pixels, int weight) =>
                Gdi.CreateFont(-(int)Math.Round(pixels), 0, 0, 0, weight, 0, 0, 0, Gdi.DEFAULT_CHARSET, 0, 0, Gdi.CLEARTYPE_QUALITY, 0, face);

            Label = Create("Segoe UI", 12 * s, Gdi.FW_NORMAL);
            Hint = Create("Segoe UI", 13 * s, Gdi.FW_NORMAL);
            Mono = Create("Consolas", 11 * s, Gdi.FW_NORMAL);
        }

        public nint Label { get; }
        public nint Hint { get; }
        public nint Mono { get; }

        public void Dispose()
        {
            DeleteObject(Label);
            DeleteObject(Hint);
            DeleteObject(Mono);
        }
    }

    /// <summary>
    /// One 32bpp pixel in a memory DC, stretched over a rectangle by AlphaBlend at a constant alpha.
    /// </summary>
    private sealed class ColourPatch : IDisposable
    {
        private readonly nint _dc;
        private readonly nint _bitmap;
        private readonly nint _old;

        public ColourPatch(byte r, byte g, byte b)
        {
            // A memory DC compatible with the screen holds the one-pixel bitmap for as long as the
            // patch lives.
            _dc = CreateCompatibleDC(nint.Zero);
            var info = new NativeMethods.BITMAPINFOHEADER
            {
                biSize = (uint)Marshal.SizeOf<NativeMethods.BITMAPINFOHEADER>(),
                biWidth = 1,
                biHeight = 1,
                biPlanes = 1,
                biBitCount = 32
            };

            _bitmap = NativeMethods.CreateDIBSection(_dc, ref info, 0, out var bits, nint.Zero, 0);
            // The 32-bit pixel is written as blue, green and red in the low bytes with a zero top
            // byte.
            Marshal.WriteInt32(bits, b | (g << 8) | (r << 16));

            // The DC's original bitmap is kept so Dispose can select it back before deleting this
            // one.
            _old = SelectObject(_dc, _bitmap);
        }

        public void Blend(nint hdc, PixelRect r, byte alpha)
        {
            if (r.IsEmpty) return;

            // Only the constant alpha is set, so the pixel's own top byte is ignored and the
            // single pixel covers r at alpha/255: the dim value 95 lays roughly 37 % black over
            // the screen.
            AlphaBlend(hdc, r.X, r.Y, r.Width, r.Height,
                _dc, 0, 0, 1, 1, new Gdi.BLENDFUNCTION { SourceConstantAlpha = alpha });
        }

        public void Dispose()
        {
            // The original bitmap goes back into the DC before the patch bitmap and the DC are
            // deleted.
            SelectObject(_dc, _old);
            DeleteObject(_bitmap);
            DeleteDC(_dc);
        }
    }
}
