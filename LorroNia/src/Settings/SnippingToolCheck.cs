using System.Security;
using LorroNia.Infrastructure;
using Microsoft.Win32;

namespace LorroNia.Settings;

/// <summary>
/// Windows' own "Use the Print screen key to open screen capture" switch (Settings, Accessibility,
/// Keyboard). While it is on, Print Screen opens the Snipping Tool and LorroNia's Print Screen
/// hotkey competes with it.
/// </summary>
public static class SnippingToolCheck
{
    private const string KeyboardKey = @"Control Panel\Keyboard";
    private const string ValueName = "PrintScreenKeyForSnippingEnabled";

    // Windows 11 starts at build 22000.
    private const int Windows11Build = 22000;

    /// <summary>
    /// True when the switch is on. Windows writes the value only once someone flips the switch,
    /// so a missing value means the default: on in Windows 11, off in Windows 10.
    /// </summary>
    public static bool IsPrintScreenTakenBySnippingTool()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyboardKey);
        return key?.GetValue(ValueName) is int value
            ? value != 0
            : Environment.OSVersion.Version.Build >= Windows11Build;
    }

    /// <summary>Turns the switch off for this user. False when Windows refused the write.</summary>
    internal static bool TurnOff()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyboardKey);
            key.SetValue(ValueName, 0, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or SecurityException or IOException)
        {
            Log.Warn("Could not turn off Print Screen for the Snipping Tool", e);
            return false;
        }
    }
}
