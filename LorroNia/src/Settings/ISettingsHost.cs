using LorroNia.Capture;
using LorroNia.Library;
using LorroNia.Licensing;

namespace LorroNia.Settings;

/// <summary>
/// What the Settings window needs from the app: its model, its persistence and its hotkey.
/// </summary>
internal interface ISettingsHost
{
    AppSettings Settings { get; }

    LibraryStore Library { get; }

    LicenseState License { get; }

    HotkeyMode HotkeyMode { get; }

    /// <summary>
    /// Called after the Settings model is changed so the app can react to it.
    /// </summary>
    void SettingsChanged();

    /// <summary>
    /// Pass true while a new hotkey is being recorded so the current one does not fire.
    /// </summary>
    void SuspendHotkey(bool suspend);

    void ShowActivation();

    void CheckForUpdates();
}
