namespace LorroNia.Infrastructure;

/// <summary>Where LorroNia keeps its files: all under the user's local application data.</summary>
public static class AppPaths
{
    public static string DataFolder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorroNia");

    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");
    public static string LibraryFolder => Path.Combine(DataFolder, "Library");
    public static string LogFolder => Path.Combine(DataFolder, "Logs");

    /// <summary>
    /// Files dragged out of History are copied here first. It is under the temp folder because it
    /// is emptied at every start.
    /// </summary>
    public static string DragOutFolder => Path.Combine(Path.GetTempPath(), "LorroNia", "DragOut");
}
