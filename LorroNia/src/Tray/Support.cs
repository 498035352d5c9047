using System.ComponentModel;
using System.Diagnostics;
using LorroNia.Infrastructure;

namespace LorroNia.Tray;

/// <summary>Where the tray's help items lead: the guide, the help page and the support mail.</summary>
public static class Support
{
    private const string GuideUrl = "https://lorronia.example/guide";
    private const string HelpUrl = "https://lorronia.example/help";
    private const string SupportMail = "mailto:support@lorronia.example";

    public static void OpenGuide() => Open(GuideUrl);

    public static void OpenHelpPage() => Open(HelpUrl);

    public static void OpenEmail() => Open(SupportMail);

    // The shell opens the address with whatever the user has chosen for it. A PC with no mail
    // program has nothing for mailto and throws, so the address is shown instead, for the user
    // to copy.
    private static void Open(string address)
    {
        try
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true })?.Dispose();
        }
        catch (Win32Exception e)
        {
            Log.Warn("Could not open " + address, e);
            Toast.Show("Couldn't open it", address.Replace("mailto:", ""));
        }
    }
}
