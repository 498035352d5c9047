using LorroNia.Capture;

namespace LorroNia.Overlay;

/// <summary>
/// The region selection, free of windows and drawing: pointer presses, moves and releases in
/// screen pixels go in, the phase and the rectangle come out. One controller spans the whole
/// virtual desktop, so a selection can cross displays, and nothing it makes leaves the desktop.
/// </summary>
/// <remarks>
/// Idle, press → Drawing; release after a drag → Adjusting, after a click → Idle. In Adjusting a
/// press on a handle resizes, one inside moves, one outside draws a new selection; the release
/// goes back to Adjusting.
/// </remarks>
internal sealed class SelectionController(PixelRect bounds)
{
    /// <summary>
    /// A press that moves less than this on both axes before its release is a click, as with
    /// Windows' own drag threshold: a release 3 pixels away is a click, 4 pixels away a drag.
    /// </summary>
    private const int DragThreshold = 4;

    private PixelPoint _press;
    private PixelPoint _last;
    private bool _dragged;
    /// <summary>The corner a drawing stretches from; the pointer holds the opposite one.</summary>
    private PixelPoint _anchor;
    /// <summary>The selection and handle as they were at the press of a move or resize.</summary>
    private PixelRect _start;
    private SelectionHandle _grabbed;

    public SelectionPhase Phase { get; private set; }

    /// <summary>Null until a drawing passes the drag threshold, so a click never makes one.</summary>
    public PixelRect? Selection { get; private set; }

    public bool IsPointerDown { get; private set; }

    /// <summary>Whether the last press was released without passing the drag threshold.</summary>
    public bool LastPressWasClick { get; private set; }

    /// <summary>The handle being dragged while Resizing, flipped once the drag crosses the opposite edge.</summary>
    public SelectionHandle ActiveHandle { get; private set; }

    public void PointerDown(PixelPoint p, int handleRadius)
    {
        IsPointerDown = true;
        _press = _last = p;
        _dragged = false;
        var handle = Phase == SelectionPhase.Adjusting ? HitTest(p, handleRadius) : SelectionHandle.None;
        if (handle != SelectionHandle.None && Selection is { } sel)
        {
            _start = sel;
            _grabbed = ActiveHandle = handle;
            Phase = handle == SelectionHandle.Inside ? SelectionPhase.Moving : SelectionPhase.Resizing;
            return;
        }
        // A press outside an adjusted selection starts over.
        Selection = null;
        _anchor = HoldOnDesktop(p);
        Phase = SelectionPhase.Drawing;
    }

    /// <summary>
    /// Follows the pointer while it is down. While drawing, holding Space moves the rectangle
    /// being drawn instead of stretching it; letting go stretches it again from where it went.
    /// </summary>
    public void PointerMove(PixelPoint p, bool spaceHeld)
    {
        if (!IsPointerDown)
            return;
        int stepX = p.X - _last.X, stepY = p.Y - _last.Y;
        _last = p;
        _dragged |= Math.Abs(p.X - _press.X) >= DragThreshold || Math.Abs(p.Y - _press.Y) >= DragThreshold;
        int dx = p.X - _press.X, dy = p.Y - _press.Y;

        switch (Phase)
        {
            case SelectionPhase.Drawing when !_dragged:
                break;
            case SelectionPhase.Drawing when spaceHeld && Selection is { } drawn:
                var moved = SlideOnDesktop(drawn.Offset(stepX, stepY));
                // The anchor shifts by what the rectangle actually moved, which is less than the
                // pointer's step where the desktop's edge stops it.
                _anchor = new(_anchor.X + moved.X - drawn.X, _anchor.Y + moved.Y - drawn.Y);
                Selection = moved;
                break;
            case SelectionPhase.Drawing:
                Selection = Between(_anchor, HoldOnDesktop(p));
                break;
            case SelectionPhase.Moving:
                Selection = SlideOnDesktop(_start.Offset(dx, dy));
                break;
            case SelectionPhase.Resizing:
                Resize(dx, dy);
                break;
        }
    }

    public void PointerUp(PixelPoint p)
    {
        if (!IsPointerDown)
            return;
        PointerMove(p, spaceHeld: false);
        IsPointerDown = false;
        LastPressWasClick = !_dragged;
        ActiveHandle = SelectionHandle.None;
        // A click draws nothing, and a drag that ends where it began, or a resize that squashes
        // the selection flat, leaves nothing worth keeping.
        if (Phase == SelectionPhase.Drawing && !_dragged || Selection is not { IsEmpty: false })
            Clear();
        else
            Phase = SelectionPhase.Adjusting;
    }

    /// <summary>
    /// Moves an adjusted selection by arrow-key steps, stopping at the desktop's edge. False when
    /// there is none to move, so the caller can move the pointer instead.
    /// </summary>
    public bool Nudge(int dx, int dy)
    {
        if (Phase != SelectionPhase.Adjusting || Selection is not { } sel)
            return false;
        Selection = SlideOnDesktop(sel.Offset(dx, dy));
        return true;
    }

    /// <summary>
    /// The handle at <paramref name="p"/>: corners first, then edge midpoints, each within
    /// <paramref name="handleRadius"/> on both axes, then the inside. On a small selection the
    /// handles overlap, and the corners win so it can still be grown in both directions.
    /// </summary>
    public SelectionHandle HitTest(PixelPoint p, int handleRadius)
    {
        if (Selection is not { } s)
            return SelectionHandle.None;
        int midX = s.X + s.Width / 2, midY = s.Y + s.Height / 2;
        (int X, int Y, SelectionHandle Handle)[] handles =
        [
            (s.X, s.Y, SelectionHandle.TopLeft), (s.Right, s.Y, SelectionHandle.TopRight),
            (s.Right, s.Bottom, SelectionHandle.BottomRight), (s.X, s.Bottom, SelectionHandle.BottomLeft),
            (midX, s.Y, SelectionHandle.Top), (s.Right, midY, SelectionHandle.Right),
            (midX, s.Bottom, SelectionHandle.Bottom), (s.X, midY, SelectionHandle.Left),
        ];
        foreach (var (x, y, handle) in handles)
            if (Math.Abs(p.X - x) <= handleRadius && Math.Abs(p.Y - y) <= handleRadius)
                return handle;
        return s.Contains(p) ? SelectionHandle.Inside : SelectionHandle.None;
    }

    public void Clear()
    {
        Phase = SelectionPhase.Idle;
        Selection = null;
        IsPointerDown = false;
        ActiveHandle = SelectionHandle.None;
    }

    /// <summary>
    /// Moves the edges the grabbed handle holds. Dragging the right edge of (100, 100, 100 × 100)
    /// to x 50 crosses the left edge: the selection becomes (50, 100, 50 × 100), and the handle
    /// being dragged is now the left one.
    /// </summary>
    private void Resize(int dx, int dy)
    {
        int left = _start.X, top = _start.Y, right = _start.Right, bottom = _start.Bottom;
        if (_grabbed is SelectionHandle.Left or SelectionHandle.TopLeft or SelectionHandle.BottomLeft) left += dx;
        if (_grabbed is SelectionHandle.Right or SelectionHandle.TopRight or SelectionHandle.BottomRight) right += dx;
        if (_grabbed is SelectionHandle.Top or SelectionHandle.TopLeft or SelectionHandle.TopRight) top += dy;
        if (_grabbed is SelectionHandle.Bottom or SelectionHandle.BottomLeft or SelectionHandle.BottomRight) bottom += dy;
        bool flipX = right < left, flipY = bottom < top;
        Selection = Between(HoldOnDesktop(new(left, top)), HoldOnDesktop(new(right, bottom)));
        ActiveHandle = Flipped(_grabbed, flipX, flipY);
    }

    private static SelectionHandle Flipped(SelectionHandle h, bool flipX, bool flipY)
    {
        if (flipX)
            h = h switch
            {
                SelectionHandle.Left => SelectionHandle.Right,
                SelectionHandle.Right => SelectionHandle.Left,
                SelectionHandle.TopLeft => SelectionHandle.TopRight,
                SelectionHandle.TopRight => SelectionHandle.TopLeft,
                SelectionHandle.BottomLeft => SelectionHandle.BottomRight,
                SelectionHandle.BottomRight => SelectionHandle.BottomLeft,
                _ => h,
            };
        if (flipY)
            h = h switch
            {
                SelectionHandle.Top => SelectionHandle.Bottom,
                SelectionHandle.Bottom => SelectionHandle.Top,
                SelectionHandle.TopLeft => SelectionHandle.BottomLeft,
                SelectionHandle.BottomLeft => SelectionHandle.TopLeft,
                SelectionHandle.TopRight => SelectionHandle.BottomRight,
                SelectionHandle.BottomRight => SelectionHandle.TopRight,
                _ => h,
            };
        return h;
    }

    /// <summary>
    /// The rectangle with these two points as opposite corners, in either order. The points are
    /// edges, so a drag from (10, 10) to (110, 60) selects 100 × 50.
    /// </summary>
    private static PixelRect Between(PixelPoint a, PixelPoint b) =>
        PixelRect.FromEdges(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));

    /// <summary>The point held to the desktop; as an edge it may lie on Right or Bottom.</summary>
    private PixelPoint HoldOnDesktop(PixelPoint p) =>
        new(Math.Clamp(p.X, bounds.X, bounds.Right), Math.Clamp(p.Y, bounds.Y, bounds.Bottom));

    /// <summary>The rectangle slid back onto the desktop, keeping its size.</summary>
    private PixelRect SlideOnDesktop(PixelRect r) =>
        r with { X = Math.Max(bounds.X, Math.Min(r.X, bounds.Right - r.Width)), Y = Math.Max(bounds.Y, Math.Min(r.Y, bounds.Bottom - r.Height)) };
}
