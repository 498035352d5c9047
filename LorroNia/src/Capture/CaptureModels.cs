using LorroNia.Settings;

namespace LorroNia.Capture;

/// <summary>How the global hotkey is bound.</summary>
public enum HotkeyMode
{
    /// <summary>No hotkey is bound.</summary>
    None,

    /// <summary>A conventional <c>RegisterHotKey</c> binding is active.</summary>
    Registered,

    /// <summary>The hotkey is driven by a low-level keyboard hook.</summary>
    KeyboardHook,
}

/// <summary>Modifier keys of a hotkey.</summary>
[Flags]
public enum HotkeyModifiers : uint
{
    /// <summary>
    /// Bit flags, combined with OR; Ctrl plus Shift is 6.
    /// </summary>
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    /// <summary>
    /// Values match the MOD_ALT, MOD_CONTROL, MOD_SHIFT and MOD_WIN flags of RegisterHotKey.
    /// </summary>
    Win = 8,
}

/// <summary>
/// Which of LorroNia's capture modes a capture uses. A <see cref="CaptureMode"/> is an entry
/// point and a <see cref="CaptureTargetKind"/> is a thing that gets captured.
/// </summary>
public enum CaptureMode
{
    /// <summary>
    /// An entry point of its own, listed apart from the target kinds the other modes capture.
    /// </summary>
    Auto,

    /// <summary>Drag out any rectangle on the virtual desktop.</summary>
    Region,

    /// <summary>A whole top-level window, including its frame.</summary>
    Window,

    /// <summary>The content of a browser tab, without its browser chrome.</summary>
    Tab,

    /// <summary>A whole display.</summary>
    Monitor,
}

/// <summary>What an individual capture is of; see <see cref="CaptureMode"/>.</summary>
public enum CaptureTargetKind
{
    /// <summary>A top-level window, frame and all.</summary>
    Window,

    /// <summary>The web-content surface of a Chromium browser, without its tab strip and toolbars.</summary>
    BrowserContent,

    /// <summary>An entire display.</summary>
    Monitor,
}
