using LorroNia.Capture;

namespace LorroNia.Tests;

public class MonitorsTests
{
    private static readonly MonitorInfo Left = new(@"\\.\DISPLAY1", new(0, 0, 1920, 1080), 96, true);
    private static readonly MonitorInfo Right = new(@"\\.\DISPLAY2", new(1920, 0, 2560, 1440), 144, false);

    [Theory]
    [InlineData(1920, 500, 2)]
    [InlineData(1919, 500, 1)]
    public void A_point_on_the_border_belongs_to_one_monitor(int x, int y, int display)
    {
        Assert.Equal(display == 1 ? Left : Right, Monitors.At([Left, Right], new(x, y)));
    }

    [Fact]
    public void An_off_screen_point_takes_the_closest_monitor()
    {
        // Below the left monitor but level with the taller right one.
        Assert.Equal(Right, Monitors.At([Left, Right], new(1800, 1300)));
        Assert.Equal(Left, Monitors.At([Left, Right], new(-500, 200)));
    }

    [Fact]
    public void Virtual_bounds_of_monitors_away_from_the_origin_do_not_reach_it()
    {
        MonitorInfo[] monitors =
        [
            Left with { Bounds = new(-1920, 200, 1920, 1080) },
            Right with { Bounds = new(-4480, -300, 2560, 1440) },
        ];

        Assert.Equal(PixelRect.FromEdges(-4480, -300, 0, 1280), Monitors.VirtualBounds(monitors));
    }
}
