using System.Globalization;

namespace LorroNia.Library;

/// <summary>
/// Names saved captures from the user's pattern. Two tokens are replaced: {date} by the date
/// (2026-03-14) and {time} by the time of day (09.26.53, with dots because Windows allows no colon
/// in a file name), so the default pattern gives "LorroNia 2026-03-14 at 09.26.53.png".
/// </summary>
public static class FileNaming
{
    public const string DefaultPattern = "LorroNia {date} at {time}";

    /// <summary>The file name the next capture saved into the folder at this time would get.</summary>
    public static string Preview(string folder, string pattern, DateTimeOffset time) =>
        Path.GetFileName(PathFor(folder, pattern, time));

    /// <summary>
    /// A path in the folder that no file holds yet: a second capture in the same second gets
    /// "… (2).png", a third "… (3).png".
    /// </summary>
    public static string PathFor(string folder, string pattern, DateTimeOffset time)
    {
        // The time keeps the clock it was taken with, so a capture is named by the wall-clock time
        // it was taken at, as History shows it.
        var name = pattern
            .Replace("{date}", time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", time.ToString("HH.mm.ss", CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        // The pattern is typed by the user, so a character the file system refuses, such as a
        // slash, becomes an underscore instead of turning part of the name into a folder.
        foreach (var bad in Path.GetInvalidFileNameChars())
            name = name.Replace(bad, '_');
        name = name.Trim();

        var path = Path.Combine(folder, name + ".png");
        for (var n = 2; File.Exists(path); n++)
            path = Path.Combine(folder, $"{name} ({n}).png");
        return path;
    }
}
