using System.Text.Json;
using LorroNia.Editor;

namespace LorroNia.Tests;

public class AnnotationJsonTests
{
    static readonly Shape[] EveryKind =
    [
        new RectShape { Id = 1, Style = RectStyle.Spotlight, Box = new(1, 2, 3, 4), Thickness = 5, Opacity = 0.5, CornerRadius = 6, Color = "#112233" },
        new ArrowShape { Id = 2, Start = new(1, 2), End = new(30, 40), Thickness = 3, HeadSize = 12 },
        new TextShape { Id = 3, Position = new(5, 6), Text = "Hi\nthere", FontSize = 18, Bold = true, Background = "#FFFFFF" },
        new StepShape { Id = 4, Centre = new(7, 8), Size = 30 },
        new RedactShape { Id = 5, Box = new(9, 10, 11, 12), Mode = RedactMode.Solid, BlockSize = 8, Color = "#000000" },
    ];

    [Fact]
    public void Every_shape_kind_round_trips_without_its_derived_bounds()
    {
        var elements = AnnotationJson.ToElements(EveryKind);
        Assert.Equal(EveryKind, AnnotationJson.FromElements(elements));
        Assert.All(elements, e => Assert.False(e.TryGetProperty("bounds", out _)));
    }

    [Fact]
    public void An_unreadable_element_is_skipped_and_the_rest_load()
    {
        var good = AnnotationJson.ToElements([EveryKind[0], EveryKind[3]]);
        JsonElement[] elements =
        [
            good[0],
            JsonDocument.Parse("""{"kind":"cloud","id":9}""").RootElement,
            JsonDocument.Parse("""{"id":9}""").RootElement,
            JsonDocument.Parse("""{"kind":"step","centre":"here"}""").RootElement,
            JsonDocument.Parse("null").RootElement,
            good[1],
        ];
        Assert.Equal([EveryKind[0], EveryKind[3]], AnnotationJson.FromElements(elements));
    }
}
