using System.Text.Json;
using System.Text.Json.Serialization;
using LorroNia.Capture;
using LorroNia.Editor;

namespace LorroNia.Library;

/// <summary>
/// One capture in the library: its id, its files and what its info file said when it was read.
/// A copy goes stale once the capture is edited; <see cref="LibraryStore.Refresh"/> reads it anew.
/// </summary>
public sealed record LibraryItem(string Id, string ImagePath, string ThumbnailPath, CaptureInfo Info);

/// <summary>
/// What the info file beside a capture holds: where the shot came from, its size in pixels, and the
/// editor's edits, which are kept apart from the PNG so the capture itself is never altered.
/// </summary>
public sealed record CaptureInfo
{
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>The <see cref="CaptureSource.Kind"/>, such as "Region" or "BrowserContent".</summary>
    public string Kind { get; init; } = "Region";

    public string? SourceTitle { get; init; }
    public string? SourceHost { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>The annotations as <see cref="AnnotationJson"/> writes them.</summary>
    public List<JsonElement> Annotations { get; init; } = [];

    /// <summary>The crop in canvas pixels, or null for none.</summary>
    public PixelRect? Crop { get; init; }

    public double Scale { get; init; } = 1;

    /// <summary>
    /// Whether a saved file has to be rendered: an unedited capture is exported as its own PNG.
    /// </summary>
    [JsonIgnore]
    public bool HasEdits => Annotations.Count > 0 || Crop is not null || Scale != 1;

    /// <summary>The saved edits as the editor's state.</summary>
    public EditorState ToState() => new(AnnotationJson.FromElements(Annotations), Crop, Scale);
}
