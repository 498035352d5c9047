using LorroNia.Capture;
using LorroNia.Editor;

namespace LorroNia.Tests;

public class RedactionTests
{
    // BGRA pixels whose colour channels all hold the given grey and whose alpha is 0.
    static byte[] Greys(params byte[] greys) => [.. greys.SelectMany(g => new byte[] { g, g, g, 0 })];

    [Fact]
    public void Pixelate_averages_each_block_cutting_the_last_short()
    {
        var pixels = Greys(10, 20, 60);
        Redaction.Apply(pixels, new(0, 0, 3, 1), new(0, 0, 3, 1), RedactMode.Pixelate, 2);
        Assert.Equal([15, 15, 15, 255, 15, 15, 15, 255, 60, 60, 60, 255], pixels);
    }

    [Fact]
    public void Solid_blanks_the_area_opaque_black()
    {
        var pixels = Greys(10, 20, 60);
        Redaction.Apply(pixels, new(0, 0, 3, 1), new(1, 0, 2, 1), RedactMode.Solid, 2);
        Assert.Equal([10, 10, 10, 0, 0, 0, 0, 255, 0, 0, 0, 255], pixels);
    }

    [Theory]
    [InlineData(RedactMode.Pixelate, 15)]
    [InlineData(RedactMode.Solid, 0)]
    public void Both_modes_are_clipped_to_a_buffer_that_does_not_start_at_zero(RedactMode mode, byte inside)
    {
        // A 3 x 1 buffer at (10, 10); the area reaches from far outside to its second pixel.
        var pixels = Greys(10, 20, 60);
        Redaction.Apply(pixels, new(10, 10, 3, 1), PixelRect.FromEdges(0, 0, 12, 20), mode, 4);
        Assert.Equal([inside, inside, inside, 255, inside, inside, inside, 255, 60, 60, 60, 0], pixels);
    }
}
