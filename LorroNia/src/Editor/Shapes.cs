using System.Text.Json.Serialization;

namespace LorroNia.Editor;

/// <summary>
/// One annotation, in capture pixels. Shapes are values: every edit makes a new one. Each kind
/// travels in JSON under its own name in "kind", which must come first in the element.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(RectShape), "rect")]
[JsonDerivedType(typeof(ArrowShape), "arrow")]
[JsonDerivedType(typeof(TextShape), "text")]
[JsonDerivedType(typeof(StepShape), "step")]
[JsonDerivedType(typeof(RedactShape), "redact")]
public abstract record Shape
{
    public int Id { get; init; }

    /// <summary>A hex colour such as #FF3B30.</summary>
    public string Color { get; init; } = "#FF3B30";

    /// <summary>
    /// The footprint, derived, so never stored. A box shape's is its box, with no room for the
    /// stroke, so a click never counts as big enough to make a shape. The JSON serialiser reads
    /// attributes from each override, not from here, so every override repeats the JsonIgnore.
    /// </summary>
    [JsonIgnore] public abstract Box Bounds { get; }

    public abstract Shape Move(double dx, double dy);
}

/// <summary>An outline, a highlight or a spotlight, by its style.</summary>
public sealed record RectShape : Shape, IBoxShape
{
    public RectStyle Style { get; init; }
    public Box Box { get; init; }
    public double Thickness { get; init; }
    public double Opacity { get; init; }
    public double CornerRadius { get; init; }

    [JsonIgnore] public override Box Bounds => Box;
    public override Shape Move(double dx, double dy) => this with { Box = Box.Offset(dx, dy) };
    public Shape WithBox(Box box) => this with { Box = box };
}

public sealed record ArrowShape : Shape
{
    public Pt Start { get; init; }
    public Pt End { get; init; }
    public double Thickness { get; init; }
    public double HeadSize { get; init; }

    /// <summary>
    /// The shaft's box widened by half its thickness, joined with the head's: the head runs back
    /// from End by the drawn head (HeadSize, or the length when shorter) and is as wide as it is
    /// long. Only the head end needs half the head, so a tail 3 pixels inside an edge stays inside.
    /// </summary>
    [JsonIgnore] public override Box Bounds
    {
        get
        {
            var shaft = Box.FromPoints(Start, End).Inflate(Thickness / 2);
            var length = Start.DistanceTo(End);
            if (length < 1e-6) return shaft;
            var head = Math.Min(HeadSize, length);
            var baseCentre = new Pt(End.X - (End.X - Start.X) / length * head, End.Y - (End.Y - Start.Y) / length * head);
            var tip = Box.FromPoints(baseCentre, End).Inflate(head / 2);
            return Box.FromPoints(new(Math.Min(shaft.X, tip.X), Math.Min(shaft.Y, tip.Y)),
                                  new(Math.Max(shaft.Right, tip.Right), Math.Max(shaft.Bottom, tip.Bottom)));
        }
    }
    public override Shape Move(double dx, double dy) => this with { Start = Start.Offset(dx, dy), End = End.Offset(dx, dy) };
}

/// <summary>Text whose Position is its top-left corner.</summary>
public sealed record TextShape : Shape
{
    /// <summary>A line is about 1.3 font sizes high and a character about 0.6 wide.</summary>
    const double LineHeight = 1.3, CharWidth = 0.6, Padding = 4;

    public Pt Position { get; init; }
    public string Text { get; init; } = "";
    public double FontSize { get; init; }
    public bool Bold { get; init; }

    /// <summary>A hex colour behind the text, or null for none.</summary>
    public string? Background { get; init; }

    /// <summary>
    /// An estimate from the font size, so the model needs no text layout: "Hi" at size 20 is
    /// 24 wide and 26 high, and a background adds a margin on every side.
    /// </summary>
    [JsonIgnore] public override Box Bounds
    {
        get
        {
            var lines = Text.Split('\n');
            var box = new Box(Position.X, Position.Y,
                Math.Max(1, lines.Max(l => l.TrimEnd('\r').Length)) * CharWidth * FontSize, lines.Length * LineHeight * FontSize);
            return Background is null ? box : box.Inflate(Padding);
        }
    }

    public override Shape Move(double dx, double dy) => this with { Position = Position.Offset(dx, dy) };
}

/// <summary>A numbered circle. The number is not stored: steps count in the order they are drawn.</summary>
public sealed record StepShape : Shape
{
    public Pt Centre { get; init; }

    /// <summary>The circle's diameter.</summary>
    public double Size { get; init; }

    [JsonIgnore] public override Box Bounds => new(Centre.X - Size / 2, Centre.Y - Size / 2, Size, Size);
    public override Shape Move(double dx, double dy) => this with { Centre = Centre.Offset(dx, dy) };
}

/// <summary>A region that is pixelated or blanked in the capture's own pixels.</summary>
public sealed record RedactShape : Shape, IBoxShape
{
    public Box Box { get; init; }
    public RedactMode Mode { get; init; }
    public int BlockSize { get; init; }

    [JsonIgnore] public override Box Bounds => Box;
    public override Shape Move(double dx, double dy) => this with { Box = Box.Offset(dx, dy) };
    public Shape WithBox(Box box) => this with { Box = box };
}
