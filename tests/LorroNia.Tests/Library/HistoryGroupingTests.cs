/*
 * Checks how History sorts captures into groups by how long ago they were taken, and which
 * captures a search text keeps. The culture is pinned so that week boundaries do not depend on the
 * machine running the tests.
 */
using System.Globalization;
using LorroNia.Library;
using LorroNia.Tray;

namespace LorroNia.Tests;

public sealed class HistoryGroupingTests
{
    [Theory]
    // Wednesday 18 March 2026; the invariant culture's weeks start on Sunday the 15th.
    [InlineData("2026-03-18 00:00", "2026-03-18 10:00", "Today")]
    [InlineData("2026-03-17 23:59", "2026-03-18 10:00", "Yesterday")]
    [InlineData("2026-03-15 00:00", "2026-03-18 10:00", "This week")]
    [InlineData("2026-03-14 23:59", "2026-03-18 10:00", "March 2026")]
    // On the week's first day, the day before is still Yesterday.
    [InlineData("2026-03-14 08:00", "2026-03-15 00:01", "Yesterday")]
    public void Groups_by_local_day_and_week(string local, string now, string group)
    {
        var culture = CultureInfo.CurrentCulture;
        // The expected groups assume weeks start on Sunday. So the invariant culture is set for
        // the call, and the finally restores the caller's culture so later tests are unaffected.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal(group, HistoryGrouping.GroupFor(DateTime.Parse(local, CultureInfo.InvariantCulture), DateTime.Parse(now, CultureInfo.InvariantCulture)));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Theory]
    [InlineData(" ", true)]
    [InlineData("QUARTERLY", true)]
    [InlineData("example.org", true)]
    [InlineData("browser", true)]
    [InlineData("github", false)]
    public void Search_looks_at_title_host_and_kind(string text, bool matches)
    {
        // One capture serves every row. A blank query matches it. The other queries match a part
        // of the title, the host or the kind without regard to case, as "browser" does in
        // "BrowserContent". "github" appears in none of them.
        var info = new CaptureInfo { Kind = "BrowserContent", SourceTitle = "Quarterly report", SourceHost = "example.org" };
        Assert.Equal(matches, HistoryGrouping.Matches(info, text));
    }

    [Fact]
    public void Search_finds_a_capture_by_the_kind_History_shows()
    {
        Assert.True(HistoryGrouping.Matches(new CaptureInfo { Kind = "Monitor" }, "full screen"));
    }
}
