using System.Windows.Media;
using System.Windows.Media.Imaging;
using LorroNia.Capture;
using LorroNia.Editor;

namespace LorroNia.Library;

/// <summary>The library members that make or read pictures, through WPF imaging.</summary>
public sealed partial class LibraryStore
{
    /// <summary>
    /// Twice History's 180 × 120 tile, so thumbnails stay sharp at 200% scaling.
    /// </summary>
    private const int ThumbnailWidth = 360, ThumbnailHeight = 240;

    public event Action<LibraryItem>? Added;

    /// <summary>Raised after an edit is saved: the capture's thumbnail changed on disk.</summary>
    public event Action<LibraryItem>? Changed;

    /// <summary>Saves a new capture with its thumbnail and info file, and raises <see cref="Added"/>.</summary>
    public LibraryItem Add(CapturedImage image, CaptureSource source, DateTimeOffset time)
    {
        // Encoded before the lock, so captures saved at the same moment don't wait on each other's
        // encoding, only on the writes.
        var png = image.ToPng();
        var thumbnail = ThumbnailPng(image.ToBitmap());
        var info = new CaptureInfo
        {
            CreatedAt = time,
            Kind = source.Kind,
            SourceTitle = source.Title,
            SourceHost = source.Host,
            Width = image.Width,
            Height = image.Height,
        };
        LibraryItem item;
        lock (_gate)
        {
            Directory.CreateDirectory(_folder);
            item = ItemFor(NewId(time), info);
            File.WriteAllBytes(item.ImagePath, png);
            File.WriteAllBytes(item.ThumbnailPath, thumbnail);
            WriteInfo(item);
        }
        Added?.Invoke(item);
        return item;
    }

    /// <summary>Saves one capture into the folder and returns the path written.</summary>
    public string Export(LibraryItem item, string folder) => Export([item], folder)[0];

    /// <summary>
    /// Saves the captures into the folder, named by <see cref="NamePattern"/> and never over a file
    /// already there, and returns the paths in the order of the items. An edited capture is saved
    /// as it looks in the editor; an unedited one as its own PNG, unchanged.
    /// </summary>
    public IReadOnlyList<string> Export(IReadOnlyList<LibraryItem> items, string folder)
    {
        Directory.CreateDirectory(folder);
        var paths = new List<string>(items.Count);
        foreach (var stale in items)
        {
            var item = Refresh(stale);
            var png = item.Info.HasEdits ? EncodePng(Flatten(item)) : File.ReadAllBytes(item.ImagePath);
            // Naming and writing under one lock keeps an auto-save and a History export running at
            // once from picking the same free name; CreateNew refuses a file made by anyone else.
            lock (_gate)
            {
                var path = FileNaming.PathFor(folder, NamePattern(), item.Info.CreatedAt);
                using (var file = new FileStream(path, FileMode.CreateNew)) file.Write(png);
                paths.Add(path);
            }
        }
        return paths;
    }

    /// <summary>
    /// Saves the editor's annotations, crop and scale into the capture's info file and renews its
    /// thumbnail, then raises <see cref="Changed"/>. Returns the item as now saved.
    /// </summary>
    public LibraryItem SaveEdits(LibraryItem item, EditorState state)
    {
        var saved = item with
        {
            Info = item.Info with { Annotations = AnnotationJson.ToElements(state.Shapes), Crop = state.Crop, Scale = state.Scale },
        };
        var thumbnail = ThumbnailPng(Flatten(saved));
        lock (_gate)
        {
            WriteInfo(saved);
            WriteReplacing(saved.ThumbnailPath, thumbnail);
        }
        Changed?.Invoke(saved);
        return saved;
    }

    /// <summary>The capture with its current edits burned in, as Copy puts it on the clipboard.</summary>
    public BitmapSource RenderFlattened(LibraryItem item) => Flatten(Refresh(item));

    /// <summary>
    /// Reads a PNG into a frozen bitmap that any thread can use, or null when the file is missing.
    /// A <paramref name="decodeWidth"/> above 0 decodes it scaled down to that many pixels wide;
    /// 0 decodes it at its own size.
    /// </summary>
    public static BitmapSource? LoadBitmap(string path, int decodeWidth = 0)
    {
        if (!File.Exists(path)) return null;
        // The file is read whole and closed at once (OnLoad), and opened sharing delete, so a
        // thumbnail being decoded can still be renewed or moved to the Recycle Bin meanwhile.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = decodeWidth;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private static BitmapSource Flatten(LibraryItem item)
    {
        var image = LoadBitmap(item.ImagePath)
            ?? throw new FileNotFoundException("The capture's image is missing", item.ImagePath);
        return Flattener.Render(image, item.Info.ToState());
    }

    /// <summary>
    /// Fits the image within the thumbnail size, never enlarging it: 1920 × 1080 is scaled by
    /// min(0.1875, 0.222), to 360 wide and about 203 high.
    /// </summary>
    private static byte[] ThumbnailPng(BitmapSource image)
    {
        var scale = Math.Min(1.0, Math.Min((double)ThumbnailWidth / image.PixelWidth, (double)ThumbnailHeight / image.PixelHeight));
        return EncodePng(scale < 1 ? new TransformedBitmap(image, new ScaleTransform(scale, scale)) : image);
    }

    private static byte[] EncodePng(BitmapSource image)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
