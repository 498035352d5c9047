using System.Globalization;
using LorroNia.Library;

namespace LorroNia.Tray;

/// <summary>How History groups its captures by day, and which ones its search box keeps.</summary>
public static class HistoryGrouping
{
    /// <summary>
    /// "Today", "Yesterday", "This week" (from the first day of the week in the user's culture),
    /// then the month, such as "March 2026". Both times are local wall-clock times, so a capture at
    /// 23:59 is Yesterday one minute after midnight. A capture dated after today (the clock was
    /// set back) counts as Today.
    /// </summary>
    public static string GroupFor(DateTime local, DateTime now)
    {
        var today = now.Date;
        var day = local.Date;
        if (day >= today) return "Today";
        if (day == today.AddDays(-1)) return "Yesterday";
        // Days since the week began: with weeks from Monday, a Wednesday is 2 days in.
        var firstDay = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;
        var weekStart = today.AddDays(-(((int)today.DayOfWeek - (int)firstDay + 7) % 7));
        if (day >= weekStart) return "This week";
        return local.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Whether a capture's title, host or kind, stored or as History shows it, holds the search
    /// text, ignoring case. Blank text keeps every capture.
    /// </summary>
    public static bool Matches(CaptureInfo info, string text)
    {
        var query = text.Trim();
        if (query.Length == 0) return true;
        return Contains(info.SourceTitle) || Contains(info.SourceHost) || Contains(info.Kind) || Contains(KindName(info.Kind));

        bool Contains(string? field) => field?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true;
    }

    /// <summary>The kind as History shows it: "Monitor" is "Full screen".</summary>
    public static string KindName(string kind) => kind switch
    {
        "BrowserContent" => "Browser page",
        "Monitor" => "Full screen",
        _ => kind
    };
}
