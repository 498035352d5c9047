using LorroNia.Capture;

namespace LorroNia.Settings;

public enum AppTheme
{
    System,
    Light,
    Dark,
}

/// <summary>What Settings did about LorroNia replacing the built-in Snipping Tool hotkey.</summary>
public enum SnippingToolChoice
{
    /// <summary>
    /// The user chose to leave the Snipping Tool hotkey as it is.
    /// </summary>
    NotNow,
    TurnedOff,
    OpenedSettings,
}
