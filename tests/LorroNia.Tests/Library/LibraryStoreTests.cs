/*
 * Tests LibraryStore against a temporary folder that holds captures in its on-disk layout, where
 * each capture is an image, a thumbnail and a JSON info file sharing one id. They check what
 * LoadAll reads back and what TotalBytes counts. They also check how a missing folder or
 * unreadable info is handled, and that Refresh rereads edits saved after loading.
 */
using LorroNia.Capture;
using LorroNia.Editor;
using LorroNia.Library;

namespace LorroNia.Tests;

/// <summary>
/// The captures are written in the library's on-disk layout by hand, because making one through
/// Add needs WPF to encode the PNG.
/// </summary>
public sealed class LibraryStoreTests : IDisposable
{
    /// <summary>
    /// The +01:00 offset is why CreatedAt is expected as 08:26:53 UTC. With no edit fields, this
    /// info gives HasEdits false.
    /// </summary>
    private const string Info = """
        { "createdAt": "2026-03-14T09:26:53+01:00", "kind": "BrowserContent", "sourceTitle": "Report",
          "sourceHost": "example.org", "width": 40, "height": 30 }
        """;

    /// <summary>
    /// The arrow, crop and scale are what give HasEdits true, and ToState turns them into Shapes,
    /// Crop and Scale.
    /// </summary>
    private const string Edited = """
        { "createdAt": "2026-03-14T09:26:53+01:00", "kind": "Region", "width": 40, "height": 30,
          "annotations": [ { "kind": "arrow", "id": 1, "start": { "x": 1, "y": 2 }, "end": { "x": 30, "y": 20 }, "thickness": 4 } ],
          "crop": { "x": 1, "y": 2, "width": 20, "height": 10 }, "scale": 0.5 }
        """;

    private readonly string _folder = Directory.CreateTempSubdirectory("lorronia-library-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private void WriteCapture(string id, string info, int imageBytes)
    {
        File.WriteAllBytes(Path.Combine(_folder, id + ".png"), new byte[imageBytes]);
        File.WriteAllBytes(Path.Combine(_folder, id + ".thumb.png"), new byte[10]);
        File.WriteAllText(Path.Combine(_folder, id + ".json"), info);
    }

    [Fact]
    public void History_lists_saved_captures_and_their_size()
    {
        WriteCapture("a", Info, 100);
        WriteCapture("b", Edited, 200);
        var store = new LibraryStore(_folder);

        var items = store.LoadAll().OrderBy(i => i.Id).ToList();
        Assert.Equal(["a", "b"], items.Select(i => i.Id));
        var a = items[0];
        Assert.Equal((Path.Combine(_folder, "a.png"), Path.Combine(_folder, "a.thumb.png")), (a.ImagePath, a.ThumbnailPath));
        Assert.Equal(("BrowserContent", "Report", "example.org", 40, 30), (a.Info.Kind, a.Info.SourceTitle, a.Info.SourceHost, a.Info.Width, a.Info.Height));
        Assert.Equal(new DateTimeOffset(2026, 3, 14, 8, 26, 53, TimeSpan.Zero), a.Info.CreatedAt);
        Assert.Equal((false, true), (a.Info.HasEdits, items[1].Info.HasEdits));
        // Every file counts: 100 + 200 image bytes, two 10-byte thumbnails, and both info files,
        // whose ASCII JSON takes one byte per character.
        Assert.Equal(100 + 200 + 2 * 10 + Info.Length + Edited.Length, store.TotalBytes());
    }

    [Fact]
    public void Before_the_first_capture_the_library_is_empty()
    {
        // This subfolder is never created, so a library folder that does not exist yet must read
        // as empty.
        var store = new LibraryStore(Path.Combine(_folder, "Library"));
        Assert.Empty(store.LoadAll());
        Assert.Equal(0, store.TotalBytes());
    }

    [Fact]
    public void Broken_info_file_is_skipped_not_fatal()
    {
        WriteCapture("good", Info, 1);
        WriteCapture("broken", "{ \"kind\": ", 1);
        // Cut-off JSON and a bare null each yield no item.
        WriteCapture("null", "null", 1);
        Assert.Equal(["good"], new LibraryStore(_folder).LoadAll().Select(i => i.Id));
    }

    [Fact]
    public void Refresh_reads_the_edits_saved_since_the_item_was_loaded()
    {
        WriteCapture("a", Info, 1);
        var store = new LibraryStore(_folder);
        var stale = Assert.Single(store.LoadAll());
        File.WriteAllText(Path.Combine(_folder, "a.json"), Edited);

        // Refresh rereads the info file, while the stale item keeps the edit-free info it was
        // loaded with.
        var state = store.Refresh(stale).Info.ToState();
        var arrow = Assert.IsType<ArrowShape>(Assert.Single(state.Shapes));
        Assert.Equal((new Pt(1, 2), new Pt(30, 20)), (arrow.Start, arrow.End));
        Assert.Equal(new PixelRect(1, 2, 20, 10), state.Crop);
        Assert.Equal(0.5, state.Scale);
        Assert.Empty(stale.Info.ToState().Shapes);

        // The editor's open catches this when the capture was deleted meanwhile.
        File.Delete(Path.Combine(_folder, "a.json"));
        // With the info file gone, Refresh throws an IOException or a subtype of it.
        Assert.ThrowsAny<IOException>(() => store.Refresh(stale));
    }
}
