/*
 * Wraps a library item for the history view and works out its group label, caption, detail line
 * and tooltip once, from the item's info and a "now" passed in by the caller. Only the thumbnail
 * changes after construction. Its setter raises PropertyChanged so a bound image refreshes when
 * the window's background loader assigns it.
 */
using System.ComponentModel;
using System.Windows.Media;
using LorroNia.Library;

namespace LorroNia.Tray;

/// One capture in the History window, with its display strings worked out once
/// here.
public sealed class HistoryEntry : INotifyPropertyChanged
{
    public HistoryEntry(LibraryItem item, DateTime now)
    {
        Item = item;
        var info = item.Info;
        var local = info.CreatedAt.LocalDateTime;
        // Grouping uses the caller's "now", so entries built in one pass share one reference
        // moment. The same label then picks the time format in TimeText.
        Group = HistoryGrouping.GroupFor(local, now);
        // A null, empty or whitespace source title falls back to the kind name.
        Caption = string.IsNullOrWhiteSpace(info.SourceTitle) ? HistoryGrouping.KindName(info.Kind) : info.SourceTitle!;
        Details = $"{TimeText(local, Group)} · {info.Width} × {info.Height}";
        Tooltip = $"{local:dddd d MMMM yyyy, h:mm:ss tt}\n{info.Width} × {info.Height} px · {HistoryGrouping.KindName(info.Kind)}"
            + (info.SourceHost is null ? "" : "\n" + info.SourceHost)
            + (string.IsNullOrWhiteSpace(info.SourceTitle) ? "" : "\n" + info.SourceTitle);
    }

    public LibraryItem Item { get; }

    public DateTimeOffset CreatedAt => Item.Info.CreatedAt;
    public string Group { get; }
    public string Caption { get; }
    public string Details { get; }
    public string Tooltip { get; }

    private ImageSource? _thumbnail;

    /// Loaded lazily, off the UI thread. Null until the bitmap has been decoded.
    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set { _thumbnail = value; PropertyChanged?.Invoke(this, new(nameof(Thumbnail))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Matches on the literal group labels. "Today" and "Yesterday" show only the time, "This week"
    /// adds the weekday, and any other label shows day, short month and year without a time.
    /// </summary>
    private static string TimeText(DateTime local, string group) => group switch
    {
        "Today" or "Yesterday" => local.ToString("h:mm tt"),
        "This week" => local.ToString("ddd h:mm tt"),
        _ => local.ToString("d MMM yyyy")
    };
}
