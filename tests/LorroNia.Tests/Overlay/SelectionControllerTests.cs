/*
 * Drives SelectionController with pointer events on a 1920×1080 desktop and checks its phase,
 * rectangle and active handle. A press, move and release draws a rectangle and leaves the
 * controller Adjusting. A later press inside the rectangle moves it, a press on an edge resizes
 * it, and Nudge shifts it.
 */
using LorroNia.Capture;
using LorroNia.Overlay;

namespace LorroNia.Tests;

public class SelectionControllerTests
{
    private static readonly PixelRect Desktop = new(0, 0, 1920, 1080);

    /// <summary>
    /// Builds a controller after one full drag from (x1, y1) to (x2, y2) with Space up, passing the
    /// same 4 to PointerDown as the other tests.
    /// </summary>
    private static SelectionController Drawn(int x1, int y1, int x2, int y2)
    {
        var c = new SelectionController(Desktop);
        c.PointerDown(new(x1, y1), 4);
        c.PointerMove(new(x2, y2), false);
        c.PointerUp(new(x2, y2));
        return c;
    }

    [Fact]
    public void A_drag_draws_a_selection_between_press_and_release()
    {
        var c = Drawn(110, 60, 10, 10);

        Assert.Equal(SelectionPhase.Adjusting, c.Phase);
        // Dragging up and left from (110,60) to (10,10) still gives a rectangle anchored at its
        // top-left corner, with a positive 100×50 size.
        Assert.Equal(new PixelRect(10, 10, 100, 50), c.Selection);
        Assert.False(c.LastPressWasClick);
    }

    [Fact]
    public void A_click_leaves_no_selection_and_is_reported()
    {
        // A 3×2 pixel movement counts as a click rather than a drag, so nothing is selected.
        var c = Drawn(10, 10, 13, 12);

        Assert.Equal(SelectionPhase.Idle, c.Phase);
        Assert.Null(c.Selection);
        Assert.True(c.LastPressWasClick);
    }

    [Fact]
    public void Space_moves_the_rectangle_being_drawn_then_drawing_goes_on_from_there()
    {
        var c = new SelectionController(Desktop);
        c.PointerDown(new(10, 10), 4);
        c.PointerMove(new(110, 60), false);
        // With Space held, the 20,10 move shifts the whole 100×50 rectangle instead of growing it.
        // Once Space is released, the next move resizes from the moved corner at (30,20).
        c.PointerMove(new(130, 70), true);
        Assert.Equal(new PixelRect(30, 20, 100, 50), c.Selection);

        c.PointerMove(new(140, 70), false);
        Assert.Equal(new PixelRect(30, 20, 110, 50), c.Selection);
    }

    [Fact]
    public void A_drag_inside_moves_the_selection()
    {
        var c = Drawn(10, 10, 110, 60);
        // A press inside the selection starts Moving, and dragging it by 20,10 moves it without
        // changing its size.
        c.PointerDown(new(50, 30), 4);
        Assert.Equal(SelectionPhase.Moving, c.Phase);
        c.PointerMove(new(70, 40), false);
        c.PointerUp(new(70, 40));

        Assert.Equal(SelectionPhase.Adjusting, c.Phase);
        Assert.Equal(new PixelRect(30, 20, 100, 50), c.Selection);
    }

    [Fact]
    public void A_resize_past_the_opposite_edge_flips_the_selection_and_the_handle()
    {
        var c = Drawn(100, 100, 200, 200);
        // A press 2 pixels right of the right edge at x=200 grabs the Right handle.
        c.PointerDown(new(202, 150), 4);
        Assert.Equal(SelectionHandle.Right, c.ActiveHandle);

        // The 2-pixel grab offset is kept, so the edge lands at x=50. Having passed the left edge
        // at x=100, the rectangle flips to span 50 to 100 and the handle becomes Left.
        c.PointerMove(new(52, 150), false);
        Assert.Equal(SelectionPhase.Resizing, c.Phase);
        Assert.Equal(SelectionHandle.Left, c.ActiveHandle);
        c.PointerUp(new(52, 150));

        Assert.Equal(new PixelRect(50, 100, 50, 100), c.Selection);
    }

    [Fact]
    public void Nudge_stops_at_the_desktop_edge_and_needs_a_selection()
    {
        // With no selection, Nudge changes nothing and returns false.
        Assert.False(new SelectionController(Desktop).Nudge(1, 0));

        var c = Drawn(1800, 1000, 1900, 1050);
        // The 50,50 nudge is clamped at the right edge (1920) and bottom edge (1080), so the
        // selection moves only 20,30.
        Assert.True(c.Nudge(50, 50));
        Assert.Equal(new PixelRect(1820, 1030, 100, 50), c.Selection);
    }
}
