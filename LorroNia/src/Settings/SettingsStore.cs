using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorroNia.Infrastructure;

namespace LorroNia.Settings;

/// <summary>
/// Reads and writes settings.json. It touches no WPF, because Program's first-run hook uses it
/// before WPF starts.
/// </summary>
public sealed class SettingsStore(string filePath)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string FilePath { get; } = filePath;

    /// <summary>The file's write time after this store last saved it, so a reload can tell the
    /// app's own saves from edits made elsewhere.</summary>
    public DateTime LastSavedUtc { get; private set; }

    /// <summary>
    /// The saved settings, or the defaults when there is no file yet or it can't be read, so the
    /// app always starts.
    /// </summary>
    public AppSettings Load()
    {
        if (!File.Exists(FilePath)) return new();
        if (TryReload(out var settings, out var problem)) return settings;
        Log.Warn($"{FilePath} can't be read, so the defaults are used: {problem}");
        return new();
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Written beside the file and renamed over it, so a crash mid-write can't leave half a
        // file that would reset every setting at the next start.
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(settings, Json));
        File.Move(temp, FilePath, overwrite: true);
        LastSavedUtc = File.GetLastWriteTimeUtc(FilePath);
    }

    /// <summary>
    /// Reads the file again after it changed on disk. When it can't be read or parsed, returns
    /// false with the reason, and the caller keeps the settings it has.
    /// </summary>
    public bool TryReload([NotNullWhen(true)] out AppSettings? settings, out string? problem)
    {
        try
        {
            settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json)
                ?? throw new JsonException("The file holds null instead of settings.");
            settings.Normalize();
            problem = null;
            return true;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            settings = null;
            problem = e.Message;
            return false;
        }
    }
}
