using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LorroNia.Capture;

namespace LorroNia.Editor;

/// <summary>
/// Draws the annotations of a state, in capture pixels and in draw order, onto a drawing context
/// whose origin is already the capture's own: both the flattened output and the editor's live view
/// draw through here, so what is saved is what was seen.
/// </summary>
public static class AnnotationRenderer
{
    /// <summary>The margin a text background keeps around the text, as TextShape.Bounds counts it.</summary>
    private const double TextPadding = 4;

    private static readonly Typeface Regular = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// Draws every shape but the redactions, which are burned into the picture's pixels before
    /// this runs, so drawing them here would cover the pixelation with a placeholder. The spotlight
    /// dimming covers the whole <paramref name="canvas"/>; the picture's own size is not needed
    /// for any shape.
    /// </summary>
    public static void Draw(DrawingContext dc, EditorState state, PixelRect canvas, int imageWidth, int imageHeight)
    {
        var step = 0;
        var dimmed = false;
        foreach (var shape in state.Shapes)
        {
            switch (shape)
            {
                case RectShape { Style: RectStyle.Spotlight } when !dimmed:
                    // All spotlights share one dimming, drawn where the first of them lies in the
                    // order, so two spotlights make two holes in it rather than dimming each other.
                    dimmed = true;
                    DrawSpotlights(dc, state, canvas);
                    break;
                case RectShape { Style: RectStyle.Spotlight }:
                    break;
                case RectShape { Style: RectStyle.Highlight } r:
                    dc.DrawRoundedRectangle(BrushOf(r.Color, r.Opacity), null, RectOf(r.Box), r.CornerRadius, r.CornerRadius);
                    break;
                case RectShape r:
                    dc.DrawRoundedRectangle(null, PenOf(r.Color, r.Thickness), RectOf(r.Box), r.CornerRadius, r.CornerRadius);
                    break;
                case ArrowShape a:
                    DrawArrow(dc, a);
                    break;
                case TextShape t:
                    DrawText(dc, t);
                    break;
                case StepShape s:
                    // Steps are numbered by their order among the steps: the number is not stored,
                    // so deleting step 2 of 3 makes the third one 2.
                    DrawStep(dc, s, ++step);
                    break;
            }
        }
    }

    private static void DrawSpotlights(DrawingContext dc, EditorState state, PixelRect canvas)
    {
        var spotlights = state.Shapes.OfType<RectShape>().Where(r => r.Style == RectStyle.Spotlight).ToList();
        Geometry holes = Geometry.Empty;
        foreach (var s in spotlights)
            holes = Geometry.Combine(holes, new RectangleGeometry(RectOf(s.Box), s.CornerRadius, s.CornerRadius), GeometryCombineMode.Union, null);
        var dim = Geometry.Combine(new RectangleGeometry(new Rect(canvas.X, canvas.Y, canvas.Width, canvas.Height)), holes, GeometryCombineMode.Exclude, null);
        // The dimming is black at the spotlight's opacity; they all share one, so the first tells it.
        dc.DrawGeometry(BrushOf("#000000", spotlights[0].Opacity), null, dim);
    }

    /// <summary>
    /// A shaft ending in a filled head of HeadSize, whose tip is the End point. A head longer than
    /// the arrow is shrunk to the arrow's length, so a short arrow stays an arrow.
    /// </summary>
    private static void DrawArrow(DrawingContext dc, ArrowShape a)
    {
        var start = new Point(a.Start.X, a.Start.Y);
        var end = new Point(a.End.X, a.End.Y);
        var along = end - start;
        var length = along.Length;
        if (length < 1e-6) return;
        along /= length;
        var across = new Vector(-along.Y, along.X);
        var head = Math.Min(a.HeadSize, length);
        var baseCentre = end - along * head;

        var pen = PenOf(a.Color, a.Thickness);
        // The shaft stops inside the head rather than at the tip, so its flat end never pokes
        // through the point.
        dc.DrawLine(pen, start, baseCentre + along * Math.Min(head / 2, a.Thickness));

        var figure = new PathFigure { StartPoint = end, IsClosed = true, IsFilled = true };
        figure.Segments.Add(new LineSegment(baseCentre + across * head / 2, false));
        figure.Segments.Add(new LineSegment(baseCentre - across * head / 2, false));
        var geometry = new PathGeometry([figure]);
        geometry.Freeze();
        dc.DrawGeometry(BrushOf(a.Color), null, geometry);
    }

    private static void DrawText(DrawingContext dc, TextShape t)
    {
        if (t.Text.Length == 0) return;
        var text = Format(t.Text, t.FontSize, t.Bold, BrushOf(t.Color));
        var at = new Point(t.Position.X, t.Position.Y);
        if (t.Background is { } background)
            dc.DrawRectangle(BrushOf(background), null,
                new Rect(at.X - TextPadding, at.Y - TextPadding, text.WidthIncludingTrailingWhitespace + 2 * TextPadding, text.Height + 2 * TextPadding));
        dc.DrawText(text, at);
    }

    private static void DrawStep(DrawingContext dc, StepShape s, int number)
    {
        var centre = new Point(s.Centre.X, s.Centre.Y);
        var fill = ColorOf(s.Color);
        dc.DrawEllipse(BrushOf(s.Color), null, centre, s.Size / 2, s.Size / 2);
        // White digits on a dark disc and black on a light one, so a yellow step stays readable.
        var light = (0.299 * fill.R + 0.587 * fill.G + 0.114 * fill.B) / 255 > 0.6;
        var text = Format(number.ToString(CultureInfo.CurrentCulture), s.Size * 0.55, true, light ? Brushes.Black : Brushes.White);
        dc.DrawText(text, new Point(centre.X - text.Width / 2, centre.Y - text.Height / 2));
    }

    /// <summary>
    /// Laid out at one pixel per unit: the output is rendered at 96 DPI, where a unit is a pixel.
    /// </summary>
    private static FormattedText Format(string text, double size, bool bold, Brush brush) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, bold ? Bold : Regular, Math.Max(1, size), brush, 1.0);

    private static Rect RectOf(Box b) => new(b.X, b.Y, b.Width, b.Height);

    private static Pen PenOf(string color, double thickness)
    {
        var pen = new Pen(BrushOf(color), thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Flat, LineJoin = PenLineJoin.Round };
        pen.Freeze();
        return pen;
    }

    internal static Brush BrushOf(string color, double opacity = 1)
    {
        var brush = new SolidColorBrush(ColorOf(color)) { Opacity = Math.Clamp(opacity, 0, 1) };
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A hex colour such as "#FF3B30"; one a hand-edited file spoiled draws in the default red
    /// rather than failing the whole picture.
    /// </summary>
    private static Color ColorOf(string color)
    {
        try
        {
            if (ColorConverter.ConvertFromString(color) is Color c) return c;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException) { }
        return Color.FromRgb(0xFF, 0x3B, 0x30);
    }
}
