using System.Numerics;
using System.Text.Json.Serialization;

namespace LorroNia.Editor;

/// <summary>
/// Geometry in CAPTURE PIXEL SPACE: origin at the top-left of the captured
/// region's image. All capture and annotation coordinates are expressed in
/// this space.
/// </summary>
public readonly record struct Pt(double X, double Y)
{
    public Pt Offset(double dx, double dy) => new(X + dx, Y + dy);

    /// <summary>
    /// Plain Euclidean distance between the two points, in capture pixels.
    /// </summary>
    public double DistanceTo(Pt other) => double.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
}

public readonly record struct Box(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Derived edges are not serialised; only X, Y, Width and Height are stored.
    /// </summary>
    [JsonIgnore] public double Right => X + Width;
    [JsonIgnore] public double Bottom => Y + Height;
    [JsonIgnore] public Pt Centre => new(X + Width / 2, Y + Height / 2);

    /// <summary>
    /// Corners may come in any order; the result always has non-negative width and height.
    /// </summary>
    public static Box FromPoints(Pt a, Pt b)
        => new(double.Min(a.X, b.X), double.Min(a.Y, b.Y), double.Abs(a.X - b.X), double.Abs(a.Y - b.Y));

    public bool Contains(Pt p) => p.X >= X && p.X <= Right && p.Y >= Y && p.Y <= Bottom;

    /// <summary>
    /// Grows by the given amount on every side, so each dimension grows by twice it; a negative
    /// amount shrinks it.
    /// </summary>
    public Box Inflate(double by) => new(X - by, Y - by, Width + 2 * by, Height + 2 * by);

    public Box Offset(double dx, double dy) => this with { X = X + dx, Y = Y + dy };
}
