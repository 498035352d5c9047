namespace LorroNia.Licensing;

/// <summary>
/// The licence agreement asked for at the first start. Settings keep the version someone agreed
/// to, so a new Version asks again, and says that the agreement has changed.
/// </summary>
public static class LicenceAgreement
{
    public const string Version = "2026-10-27";

    public static bool IsAccepted(string? acceptedVersion) => acceptedVersion == Version;

    /// <summary>Only the terms the program itself keeps: the trial, then a key for one address until its date.</summary>
    public static string Text =>
        $"""
        LorroNia licence agreement, version {Version}

        You may use LorroNia free for {LicenseState.TrialDays} days from its first start.

        After that, taking screenshots needs a licence key. A key is made for one email address and is valid until the date it shows. When that date has passed, taking screenshots stops until a new key is entered.

        Choose Agree to accept these terms. If you decline, LorroNia closes.
        """;
}
