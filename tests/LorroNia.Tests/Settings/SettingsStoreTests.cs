/*
 * Tests SettingsStore, which saves AppSettings as JSON at a given path and loads them back, along
 * with AppSettings' defaults and repairs. Load gives the defaults when the file is missing or
 * broken, while TryReload reports a broken file instead. Loaded values that are out of range are
 * repaired. Each test works in its own temp folder, which Dispose deletes.
 */
using LorroNia.Editor;
using LorroNia.Settings;

namespace LorroNia.Tests;

public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// A uniquely named temp folder for each test instance, since xUnit makes a new instance for
    /// every test.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("lorronia-settings-").FullName;

    // A folder that doesn't exist yet, as on the first run.
    private string FilePath => Path.Combine(_folder, "LorroNia", "settings.json");

    /// <summary>
    /// The recursive delete also removes the LorroNia folder that Save created inside it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void First_run_hook_saves_start_with_windows_over_the_defaults()
    {
        // Program's first-run hook: load before any file exists, turn one setting on, save.
        var store = new SettingsStore(FilePath);
        var settings = store.Load();
        Assert.Equal("PrintScreen", settings.Hotkey);
        Assert.False(settings.StartWithWindows);
        settings.StartWithWindows = true;
        // Save has to create the missing LorroNia folder itself, since nothing else makes it.
        store.Save(settings);

        var loaded = new SettingsStore(FilePath).Load();
        Assert.True(loaded.StartWithWindows);
        Assert.Equal("PrintScreen", loaded.Hotkey);
    }

    [Fact]
    public void Broken_file_is_reported_and_left_alone()
    {
        var store = new SettingsStore(FilePath);
        store.Save(new AppSettings { Hotkey = "F9" });
        const string broken = "{ \"Hotkey\": \"F9\", ";
        // Truncated JSON is written over the good save.
        File.WriteAllText(FilePath, broken);

        // TryReload gives false, null settings and a non-blank problem text.
        Assert.False(store.TryReload(out var fresh, out var problem));
        Assert.Null(fresh);
        Assert.False(string.IsNullOrWhiteSpace(problem));
        // At startup the same file gives the defaults, and the user's file stays for them to mend.
        Assert.Equal("PrintScreen", store.Load().Hotkey);
        Assert.Equal(broken, File.ReadAllText(FilePath));
    }

    [Fact]
    public void Hand_edited_out_of_range_values_are_repaired()
    {
        // The folder is made here by hand, because no Save runs before the file is written.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Every value here is out of range or empty: a blank hotkey, a delay of 99, a null folder,
        // an empty pattern, a theme number outside AppTheme's names, and a null Arrow style.
        File.WriteAllText(FilePath, """
            { "Hotkey": " ", "DefaultDelaySeconds": 99, "SaveFolder": null, "FileNamePattern": "",
              "Theme": 7, "ToolStyles": { "Arrow": null, "Text": { "FontSize": 30 } } }
            """);

        Assert.True(new SettingsStore(FilePath).TryReload(out var settings, out _));
        var defaults = new AppSettings();
        // The delay is clamped to the maximum rather than reset, while the other values fall back
        // to their defaults and the theme falls back to System.
        Assert.Equal((defaults.Hotkey, AppSettings.MaxDelaySeconds, defaults.SaveFolder, defaults.FileNamePattern, AppTheme.System),
            (settings.Hotkey, settings.DefaultDelaySeconds, settings.SaveFolder, settings.FileNamePattern, settings.Theme));
        // The null Arrow entry is dropped and the Text entry is kept.
        Assert.Equal(["Text"], settings.ToolStyles.Keys);
    }

    [Fact]
    public void Saved_style_wins_over_the_tools_default()
    {
        var settings = new AppSettings();
        var highlighter = settings.StyleFor(EditorTool.Highlight);
        // The highlighter's default style differs from a plain ToolStyle.
        Assert.NotEqual(new ToolStyle(), highlighter);

        var saved = highlighter with { Color = "#34C759" };
        settings.ToolStyles[nameof(EditorTool.Highlight)] = saved;
        // StyleFor returns the stored instance itself, found under the tool's enum name.
        Assert.Same(saved, settings.StyleFor(EditorTool.Highlight));
        // Arrow, with nothing saved for it, gets a style equal to a plain ToolStyle.
        Assert.Equal(new ToolStyle(), settings.StyleFor(EditorTool.Arrow));
    }
}
