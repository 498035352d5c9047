using LorroNia.Library;
using LorroNia.Settings;

namespace LorroNia.Tests;

public sealed class FileNamingTests : IDisposable
{
    private static readonly DateTimeOffset Taken = new(2026, 3, 14, 9, 26, 53, TimeSpan.FromHours(1));
    private readonly string _folder = Directory.CreateTempSubdirectory("lorronia-names-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Preview_fills_in_the_patterns_tokens()
    {
        // What the tray's "File names" toast shows for the default pattern.
        Assert.Equal("LorroNia 2026-03-14 at 09.26.53.png", FileNaming.Preview(_folder, new AppSettings().FileNamePattern, Taken));
        // Tokens in any case; a slash would make a folder, so it becomes an underscore.
        Assert.Equal("a_b 2026-03-14 09.26.53.png", FileNaming.Preview(_folder, " a/b {Date} {TIME} ", Taken));
    }

    [Fact]
    public void Files_at_the_same_time_get_names_of_their_own()
    {
        File.WriteAllBytes(FileNaming.PathFor(_folder, "Shot {time}", Taken), []);
        Assert.Equal("Shot 09.26.53 (2).png", FileNaming.Preview(_folder, "Shot {time}", Taken));
        File.WriteAllBytes(FileNaming.PathFor(_folder, "Shot {time}", Taken), []);
        Assert.Equal("Shot 09.26.53 (3).png", FileNaming.Preview(_folder, "Shot {time}", Taken));
    }
}
