using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorroNia.Capture;

/// <summary>Raw CPU-side pixels; the unit of exchange across capture, OCR, editor, and I/O.</summary>
public sealed record CapturedImage(int Width, int Height, int Stride, byte[] Bgr24)
{
    /// <summary>Copies a bitmap into a BGR buffer whose rows are padded to 4 bytes.</summary>
    public static CapturedImage FromBitmap(BitmapSource source)
    {
        var bgr = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);
        // Rows are padded up to a multiple of 4 bytes, as DIB rows require; a width of 5 gives 15
        // bytes, stored as 16.
        int stride = (bgr.PixelWidth * 3 + 3) & ~3;
        var pixels = new byte[stride * bgr.PixelHeight];
        bgr.CopyPixels(pixels, stride, 0);
        return new CapturedImage(bgr.PixelWidth, bgr.PixelHeight, stride, pixels);
    }

    public BitmapSource ToBitmap()
    {
        // Frozen so the bitmap can be used from any thread.
        var bitmap = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgr24, null, Bgr24, Stride);
        bitmap.Freeze();
        return bitmap;
    }

    public byte[] ToPng()
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(ToBitmap()));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>A BITMAPINFOHEADER + bottom-up pixel block, without the 14-byte file header.</summary>
    public byte[] ToDib()
    {
        var dib = new byte[40 + Bgr24.Length];
        using var w = new BinaryWriter(new MemoryStream(dib));
        w.Write(40);
        w.Write(Width);
        w.Write(Height); // positive height = bottom-up rows
        w.Write((short)1);
        w.Write((short)24);
        w.Write(0); // BI_RGB
        w.Write(Bgr24.Length);
        // Pixels per metre: 96 / 0.0254 ≈ 3779.5.
        w.Write(3780);
        w.Write(3780); // ~96 dpi
        w.Write(0);
        w.Write(0);
        // DIB rows run bottom-up, so source row 0 lands in the last row; each padded row is copied
        // whole.
        for (int y = 0; y < Height; y++)
            Buffer.BlockCopy(Bgr24, y * Stride, dib, 40 + (Height - 1 - y) * Stride, Stride);
        return dib;
    }
}
