using System.Collections.Immutable;
using LorroNia.Capture;

namespace LorroNia.Editor;

/// <summary>
/// One version of an edited capture: the annotations in draw order (the last is on top), the crop
/// in canvas pixels (null for none), and the output scale applied after the crop.
/// </summary>
public sealed record EditorState(ImmutableList<Shape> Shapes, PixelRect? Crop = null, double Scale = 1)
{
    /// <summary>Derived from the shapes, so a state rebuilt from a sidecar goes on numbering where it left off.</summary>
    public int NextId => Shapes.IsEmpty ? 1 : Shapes.Max(s => s.Id) + 1;

    public EditorState Add(Shape shape) => this with { Shapes = Shapes.Add(shape) };

    public EditorState Replace(Shape shape) =>
        Shapes.FindIndex(s => s.Id == shape.Id) is var i and >= 0 ? this with { Shapes = Shapes.SetItem(i, shape) } : this;

    public EditorState Remove(int id) => this with { Shapes = Shapes.RemoveAll(s => s.Id == id) };

    public Shape? Find(int? id) => id is null ? null : Shapes.Find(s => s.Id == id);

    /// <summary>
    /// The capture grown by whatever the annotations reach beyond it, rounded out to whole pixels,
    /// so an arrow reaching to x -20 on a 100-wide capture gives a canvas from -20 to 100.
    /// Redactions are left out: they only ever act on the capture's own pixels.
    /// </summary>
    public PixelRect CanvasBounds(int imageWidth, int imageHeight)
    {
        var canvas = new PixelRect(0, 0, imageWidth, imageHeight);
        foreach (var shape in Shapes)
        {
            if (shape is RedactShape) continue;
            var b = shape.Bounds;
            canvas = canvas.Union(PixelRect.FromEdges(
                (int)Math.Floor(b.X), (int)Math.Floor(b.Y), (int)Math.Ceiling(b.Right), (int)Math.Ceiling(b.Bottom)));
        }
        return canvas;
    }

    /// <summary>
    /// The crop kept inside the canvas. A crop that then covers the whole canvas, or nothing of it,
    /// is stored as no crop. A state that needs no change is returned as it is.
    /// </summary>
    public EditorState KeepCanvas(int imageWidth, int imageHeight)
    {
        if (Crop is not { } crop) return this;
        var canvas = CanvasBounds(imageWidth, imageHeight);
        var kept = crop.Intersect(canvas);
        PixelRect? fitted = kept.IsEmpty || kept == canvas ? null : kept;
        return fitted == Crop ? this : this with { Crop = fitted };
    }

    /// <summary>
    /// By content: every edit builds a new list, so comparing lists by reference would make an
    /// unchanged state look new and push an empty undo step.
    /// </summary>
    public bool Equals(EditorState? other) =>
        other is not null && Crop == other.Crop && Scale == other.Scale && Shapes.SequenceEqual(other.Shapes);

    public override int GetHashCode() => HashCode.Combine(Crop, Scale, Shapes.Count);
}

/// <summary>The mouse cursor the editor canvas shows.</summary>
public enum EditorCursor
{
    Arrow,
    Cross,
    Move,
    /// <summary>
    /// Diagonal cursor for the top-left and bottom-right corners; SizeNESW serves the other two
    /// corners.
    /// </summary>
    SizeNWSE,
    SizeNESW,
    SizeWE,
    SizeNS,
    IBeam,
}

/// <summary>The tool in hand in the editor.</summary>
public enum EditorTool
{
    Select,
    Outline,
    Highlight,
    Spotlight,
    Arrow,
    Text,
    Step,
    Redact,
    Crop,
}

/// <summary>How a rectangle annotation is drawn.</summary>
public enum RectStyle
{
    Outline,
    Highlight,
    Spotlight,
}

/// <summary>How a redaction hides what is under it.</summary>
public enum RedactMode
{
    Pixelate,
    Solid,
}

/// <summary>Which handle of a shape the pointer is over.</summary>
public enum ShapeHandle
{
    /// <summary>
    /// Handles run clockwise from TopLeft; ArrowStart and ArrowEnd apply only to arrows.
    /// </summary>
    None,
    TopLeft,
    Top,
    TopRight,
    Right,
    BottomRight,
    Bottom,
    BottomLeft,
    Left,
    ArrowStart,
    ArrowEnd,
}
