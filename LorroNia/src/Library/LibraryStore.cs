using System.Text.Json;
using LorroNia.Infrastructure;
using Microsoft.VisualBasic.FileIO;

namespace LorroNia.Library;

/// <summary>
/// The capture library: one folder holding, for each capture, its PNG ("id.png"), a thumbnail
/// ("id.thumb.png") and an info file ("id.json") with its source and its edits. A capture is listed
/// once its info file exists, so the info file is written last and deleted first.
/// The members that make or read pictures, and so need WPF, are in LibraryStore.Images.cs, with
/// the Added and Changed events they raise.
/// Adds and exports come from pool threads while the UI reads, so every file the store writes,
/// and every info file it reads, goes through one lock. The events can fire on any thread.
/// </summary>
public sealed partial class LibraryStore(string folder)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private readonly string _folder = folder;
    private readonly Lock _gate = new();

    /// <summary>The pattern exported files are named by, read each time a file is named.</summary>
    public Func<string> NamePattern { get; init; } = () => FileNaming.DefaultPattern;

    /// <summary>Raised with the ids of the captures that went to the Recycle Bin.</summary>
    public event Action<IReadOnlyList<string>>? Deleted;

    /// <summary>
    /// Every capture whose info file can be read. One broken info file is logged and skipped, so it
    /// never hides the rest of the library.
    /// </summary>
    public IEnumerable<LibraryItem> LoadAll()
    {
        if (!Directory.Exists(_folder)) return [];
        var items = new List<LibraryItem>();
        foreach (var file in Directory.EnumerateFiles(_folder, "*.json"))
        {
            var id = Path.GetFileNameWithoutExtension(file);
            try { items.Add(Read(id)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
            {
                Log.Warn($"Library: skipping capture {id}, its info file can't be read", e);
            }
        }
        return items;
    }

    /// <summary>
    /// The item as its info file says now, with the edits saved since the caller's copy was read.
    /// Throws when the capture is gone.
    /// </summary>
    public LibraryItem Refresh(LibraryItem item) => Read(item.Id);

    /// <summary>The size of the library on disk: every capture, thumbnail and info file.</summary>
    public long TotalBytes()
    {
        if (!Directory.Exists(_folder)) return 0;
        // The sizes come with the listing, so a file deleted meanwhile is counted, not thrown on.
        return new DirectoryInfo(_folder).EnumerateFiles().Sum(f => f.Length);
    }

    /// <summary>
    /// Moves the captures' files to the Recycle Bin, so a mistaken delete can be undone there.
    /// If one fails, the ones already gone are still reported through <see cref="Deleted"/>.
    /// </summary>
    public void Delete(IReadOnlyList<LibraryItem> items)
    {
        var deleted = new List<string>();
        try
        {
            foreach (var item in items)
            {
                string[] files = [InfoPath(item.Id), item.ImagePath, item.ThumbnailPath];
                foreach (var path in files)
                    if (File.Exists(path))
                        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                deleted.Add(item.Id);
            }
        }
        finally
        {
            if (deleted.Count > 0)
            {
                Log.Info($"Library: {deleted.Count} capture(s) moved to the Recycle Bin");
                Deleted?.Invoke(deleted);
            }
        }
    }

    private LibraryItem Read(string id)
    {
        string text;
        lock (_gate) text = File.ReadAllText(InfoPath(id));
        var info = JsonSerializer.Deserialize<CaptureInfo>(text, Json)
            ?? throw new JsonException($"The info file of {id} holds no capture");
        return ItemFor(id, info);
    }

    /// <summary>Writes the item's info file; the caller holds <see cref="_gate"/>.</summary>
    private void WriteInfo(LibraryItem item) =>
        WriteReplacing(InfoPath(item.Id), JsonSerializer.SerializeToUtf8Bytes(item.Info, Json));

    /// <summary>
    /// Writes beside the file and renames over it, so a reader or a crash never meets half a file.
    /// </summary>
    private static void WriteReplacing(string path, byte[] bytes)
    {
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, bytes);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// A new id from the capture time, such as "20260314-092653-120", so the folder lists in the
    /// order the captures were taken; a clash in the same millisecond gets "-2". The caller holds
    /// <see cref="_gate"/>, so two captures can't claim the same id.
    /// </summary>
    private string NewId(DateTimeOffset time)
    {
        var stamp = time.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
        var id = stamp;
        for (var n = 2; File.Exists(InfoPath(id)) || File.Exists(Path.Combine(_folder, id + ".png")); n++)
            id = $"{stamp}-{n}";
        return id;
    }

    private LibraryItem ItemFor(string id, CaptureInfo info) =>
        new(id, Path.Combine(_folder, id + ".png"), Path.Combine(_folder, id + ".thumb.png"), info);

    private string InfoPath(string id) => Path.Combine(_folder, id + ".json");
}
