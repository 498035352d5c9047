using System;
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorroNia.Capture;

namespace LorroNia.Editor;

/// <summary>
/// Renders an edited image as a flat bitmap - the capture, annotated, cropped
/// and resized. Redactions are burned into the capture's own pixels before
/// anything is drawn over it.
/// </summary>
public static class Flattener
{
    /// <summary>Render the given shapes over the original.</summary>
    public static BitmapSource Render(BitmapSource original, IReadOnlyList<Shape> shapes, PixelRect? crop)
        => Render(original, new EditorState(shapes.ToImmutableList(), crop));

    /// <summary>Render the set's annotations and its zoom over the original.</summary>
    public static BitmapSource Render(BitmapSource original, EditorState state)
    {
        // Redactions are burned into the capture's own pixels first, so cropping or
        // annotating the flattened output can never uncover what was hidden.
        var burned = original;
        // Only redactions are burned into pixels; every other shape is drawn over the result.
        var redactions = state.Shapes.OfType<RedactShape>().ToList();
        if (redactions.Count > 0)
        {
            burned = BurnInRedactions(original, redactions);
        }

        // Annotations can extend past the capture, reaching into the on-screen
        // paper around it, which the burned image does not carry, so the canvas
        // they are drawn over is the capture grown by whatever they reach beyond.
        var canvas = state.CanvasBounds(original.PixelWidth, original.PixelHeight);
        var annotated = burned;
        // With only redactions, no visual is drawn at all, so the canvas collapses back to the
        // capture's own size.
        if (state.Shapes.Any(s => s is not RedactShape))
        {
            // The drawing visual needs a single-threaded apartment to run on;
            // the callers are not always on one.
            annotated = OnStaThread(() => Draw(burned, state, canvas));
        }
        else
        {
            // Nothing to draw: the output is just the capture.
            canvas = new PixelRect(0, 0, original.PixelWidth, original.PixelHeight);
        }

        // An empty crop means no crop, not an empty image.
        if (state.Crop is { } box && !box.IsEmpty)
        {
            // The crop is in canvas pixels; move it into the output's own and keep
            // it inside the output.
            var saveBox = new PixelRect(0, 0, annotated.PixelWidth, annotated.PixelHeight)
                .Intersect(box.Offset(-canvas.X, -canvas.Y));
            // A crop lying wholly outside the output is ignored, leaving the uncropped image.
            if (!saveBox.IsEmpty)
            {
                annotated = new CroppedBitmap(annotated, new Int32Rect(saveBox.X, saveBox.Y, saveBox.Width, saveBox.Height));
                annotated.Freeze();
            }
        }

        // Scaling happens last, after cropping, so the scale applies to the saved size. Each side
        // is at least one pixel: a 3 × 2 image at 10% becomes 1 × 1.
        if (Math.Abs(state.Scale - 1) > 1e-9)
        {
            var source = annotated;
            var width = Math.Max(1, (int)Math.Round(source.PixelWidth * state.Scale));
            var height = Math.Max(1, (int)Math.Round(source.PixelHeight * state.Scale));
            annotated = OnStaThread(() => Scale(source, width, height));
        }
        return annotated;
    }

    internal static BitmapSource BurnInRedactions(BitmapSource original, IReadOnlyList<RedactShape> redactions)
    {
        // Redaction works on pixel data directly, so it works on a 32bpp BGRA copy
        // rather than the capture's own format whatever that happens to be.
        var width = original.PixelWidth;
        var height = original.PixelHeight;
        var converted = new FormatConvertedBitmap(original, PixelFormats.Bgra32, null, 0);
        // Four bytes per pixel with no row padding; the redaction code assumes this same stride of
        // width × 4.
        var pixels = new byte[width * height * 4];
        converted.CopyPixels(pixels, width * 4, 0);
        var area = new PixelRect(0, 0, width, height);
        foreach (var redaction in redactions)
        {
            Redaction.Apply(pixels, area, Redaction.AreaOf(redaction, width, height), redaction.Mode, redaction.BlockSize);
        }
        // The rebuilt bitmap is fixed at 96 DPI, which makes WPF units equal pixels when it is
        // drawn below.
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        result.Freeze();
        return result;
    }

    /// <summary>Draw the capture and its annotations on a visual; on an STA thread, for <see cref="DrawingVisual"/>.</summary>
    private static BitmapSource Draw(BitmapSource image, EditorState state, PixelRect canvas)
    {
        var imageWidth = image.PixelWidth;
        var imageHeight = image.PixelHeight;
        var visual = new DrawingVisual();
        // Nearest-neighbour keeps capture pixels and pixelated blocks sharp instead of smoothing
        // them.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        using (var dc = visual.RenderOpen())
        {
            // The whole coordinate system moves by the canvas origin, so the
            // capture lands wherever it sits on that canvas and the annotations,
            // stored in capture-space pixels, need no offset of their own.
            dc.PushTransform(new TranslateTransform(-canvas.X, -canvas.Y));
            // The white fill only appears where annotations reach past the capture; otherwise the
            // capture covers the canvas.
            if (canvas != new PixelRect(0, 0, imageWidth, imageHeight))
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(canvas.X, canvas.Y, canvas.Width, canvas.Height));
            }
            dc.DrawImage(image, new Rect(0, 0, imageWidth, imageHeight));
            AnnotationRenderer.Draw(dc, state, canvas, imageWidth, imageHeight);
            dc.Pop();
        }
        // The target is the canvas size, so anything drawn outside the translated canvas is
        // clipped.
        var bitmap = new RenderTargetBitmap(canvas.Width, canvas.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static BitmapSource Scale(BitmapSource image, int width, int height)
    {
        var visual = new DrawingVisual();
        // Unlike Draw, a resize wants smooth interpolation.
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(image, new Rect(0, 0, width, height));
        }
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static T OnStaThread<T>(Func<T> work)
    {
        // Drawing needs an STA thread; when the caller is not on one, run the
        // work on a thread of its own and wait for it.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            return work();
        }
        var result = default(T);
        Exception? error = null;
        // Exceptions are caught on the worker so they can be rethrown on the caller's thread
        // instead of ending the process.
        var thread = new Thread(() => { try { result = work(); } catch (Exception ex) { error = ex; } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks the caller until rendering finishes; the result is frozen, so it can be used from
        // the calling thread.
        thread.Join();
        if (error != null)
        {
            throw new InvalidOperationException("Rendering the capture failed", error);
        }
        return result!;
    }
}
