using System.Text.Json.Serialization;

namespace LorroNia.Capture;

/// <summary>A point in raw screen pixels, on the virtual desktop or in a capture.</summary>
public readonly record struct PixelPoint(int X, int Y)
{
    public override string ToString() => $"({X}, {Y})";
}

/// <summary>
/// A rectangle in raw pixels. Right and Bottom are exclusive, as in a Win32 RECT: a rectangle at
/// x 10 with a width of 5 covers the columns 10 to 14, and its Right is 15.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    [JsonIgnore] public int Right => X + Width;
    [JsonIgnore] public int Bottom => Y + Height;
    [JsonIgnore] public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// A right edge left of the left edge gives a negative width, which reads as empty.
    /// </summary>
    public static PixelRect FromEdges(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);

    /// <summary>
    /// Half-open, so a point on the border between two monitors belongs to exactly one of them.
    /// </summary>
    public bool Contains(PixelPoint p) => p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom;

    /// <summary>The nearest point inside; the last column and row are Right - 1 and Bottom - 1.</summary>
    public PixelPoint Clamp(PixelPoint p) => new(Math.Clamp(p.X, X, Math.Max(X, Right - 1)), Math.Clamp(p.Y, Y, Math.Max(Y, Bottom - 1)));

    /// <summary>The overlap; rectangles that don't meet give an empty one.</summary>
    public PixelRect Intersect(PixelRect other)
    {
        var result = FromEdges(Math.Max(X, other.X), Math.Max(Y, other.Y), Math.Min(Right, other.Right), Math.Min(Bottom, other.Bottom));
        return result.IsEmpty ? default : result;
    }

    /// <summary>
    /// The smallest rectangle covering both. An empty one adds nothing, so folding monitors from
    /// default doesn't pull the origin in.
    /// </summary>
    public PixelRect Union(PixelRect other)
    {
        if (other.IsEmpty) return this;
        if (IsEmpty) return other;
        return FromEdges(Math.Min(X, other.X), Math.Min(Y, other.Y), Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom));
    }

    public PixelRect Offset(int dx, int dy) => this with { X = X + dx, Y = Y + dy };

    public override string ToString() => $"{Width}x{Height} at ({X}, {Y})";
}
