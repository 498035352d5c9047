/*
 * Tests that MagnifierLayout.Place keeps the whole panel, border included, on the cursor's monitor
 * without covering the cursor. The cursor sits 10 pixels from the bottom-right corner of a second
 * monitor, and equal scales must give equal layouts.
 */
using LorroNia.Capture;
using LorroNia.Overlay;

namespace LorroNia.Tests;

public class MagnifierLayoutTests
{
    [Fact]
    public void Near_the_right_and_bottom_edges_the_panel_stays_on_its_monitor()
    {
        const double scale = 1.0;
        var monitor = new PixelRect(1920, 0, 1920, 1080);
        var layout = MagnifierLayout.ForScale(scale);
        var cursor = new PixelPoint(3830, 1070);

        var at = layout.Place(cursor, monitor);
        var panel = PixelRect.FromEdges(at.X - layout.Border, at.Y - layout.Border,
            at.X + layout.Width + layout.Border, at.Y + layout.Height + layout.Border);

        Assert.Equal(panel, panel.Intersect(monitor));
        Assert.False(panel.Contains(cursor));
        Assert.Equal(layout, MagnifierLayout.ForScale(scale));
    }
}
