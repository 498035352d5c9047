using LorroNia.Editor;
using LorroNia.Library;

namespace LorroNia.Settings;

/// <summary>
/// Everything the user can set, as saved in settings.json. Each property has its default here, so
/// a file that leaves one out, or an older file, still gives a usable value.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The longest delay the overlay offers; a hand-edited file can't ask for more.</summary>
    public const int MaxDelaySeconds = 10;

    private const string DefaultHotkey = "PrintScreen";

    public string Hotkey { get; set; } = DefaultHotkey;
    public int DefaultDelaySeconds { get; set; }
    public bool StartWithWindows { get; set; }

    /// <summary>The version of the licence agreement agreed to, or null when never agreed.</summary>
    public string? AcceptedLicenceAgreement { get; set; }

    public bool SnippingToolPromptShown { get; set; }
    public bool IncludeCursor { get; set; }

    /// <summary>Whether each capture is also saved into <see cref="SaveFolder"/>.</summary>
    public bool AutoSave { get; set; }

    public string SaveFolder { get; set; } = DefaultSaveFolder;
    public bool OpenEditorAfterCapture { get; set; }

    /// <summary>See <see cref="FileNaming"/> for its tokens.</summary>
    public string FileNamePattern { get; set; } = FileNaming.DefaultPattern;

    public AppTheme Theme { get; set; }

    /// <summary>The last style used with each tool, keyed by the tool's name ("Arrow").</summary>
    public Dictionary<string, ToolStyle> ToolStyles { get; set; } = [];

    private static string DefaultSaveFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "LorroNia");

    /// <summary>The style the tool last drew with, or its own default before it has been used.</summary>
    public ToolStyle StyleFor(EditorTool tool) => ToolStyles.GetValueOrDefault(tool.ToString()) ?? DefaultStyle(tool);

    /// <summary>
    /// Puts back a default for every value a hand-edited file left blank, null or out of range,
    /// so the rest of the app can trust what it reads.
    /// </summary>
    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Hotkey)) Hotkey = DefaultHotkey;
        DefaultDelaySeconds = Math.Clamp(DefaultDelaySeconds, 0, MaxDelaySeconds);
        if (string.IsNullOrWhiteSpace(SaveFolder)) SaveFolder = DefaultSaveFolder;
        if (string.IsNullOrWhiteSpace(FileNamePattern)) FileNamePattern = FileNaming.DefaultPattern;
        if (!Enum.IsDefined(Theme)) Theme = AppTheme.System;
        // "ToolStyles": null, or null for one tool, reads as not set. A Dictionary allows Remove
        // while it is being enumerated.
        ToolStyles ??= [];
        foreach (var (tool, style) in ToolStyles)
            if (style is null) ToolStyles.Remove(tool);
    }

    /// <summary>
    /// A highlighter is see-through yellow, and a spotlight dims the rest to half; every other tool
    /// starts from the plain style.
    /// </summary>
    private static ToolStyle DefaultStyle(EditorTool tool) => tool switch
    {
        EditorTool.Highlight => new() { Color = "#FFD60A", Opacity = 0.4 },
        EditorTool.Spotlight => new() { Opacity = 0.5 },
        _ => new(),
    };
}
