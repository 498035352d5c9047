namespace LorroNia.Capture;

/// <summary>
/// What is known of the page a browser window shows: where its content is drawn on the screen,
/// without the tabs and toolbar, and its title and host (null when not known).
/// </summary>
internal sealed record BrowserPage(PixelRect Content, string Title, string? Host);
