namespace LorroNia.Library;

/// <summary>
/// What a shot shows, for its caption and its History entry: the kind ("Region", "Window",
/// "BrowserContent" or "Monitor"), and the window's title and the page's host where there are any.
/// </summary>
public sealed record CaptureSource(string Kind, string? Title = null, string? Host = null);
