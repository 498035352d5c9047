namespace LorroNia.Licensing;

public enum LicenseStatus
{
    Valid,        // signed, for this email, and not expired
    Expired,      // signed, for this email, but past its date
    WrongEmail,   // signed, but for someone else
    Invalid,      // looks like a key but the signature doesn't check out
    Malformed,    // isn't a key at all
}

/// <summary>The outcome of checking one key against an email address.</summary>
public sealed record LicenseCheck(LicenseStatus Status, DateOnly? Issued, DateOnly? Expires)
{
    public bool IsValid => Status == LicenseStatus.Valid;

    public string Message => Status switch
    {
        LicenseStatus.Valid => $"Licensed until {Expires:d MMM yyyy}",
        LicenseStatus.Expired => $"This key expired on {Expires:d MMM yyyy}",
        LicenseStatus.WrongEmail => "This key was made for a different email address",
        LicenseStatus.Invalid => "This key isn't valid",
        _ => "That doesn't look like a LorroNia key",
    };
}

public enum LicenseMode { Licensed, Trial, Locked }

/// <summary>
/// Where someone stands right now: a free trial, a paid license, or locked
/// because the trial ran out with no key.
/// </summary>
public sealed record LicenseState(LicenseMode Mode, int? DaysLeft, LicenseCheck? Key)
{
    public const int TrialDays = 14;

    /// <summary>True until the trial runs out with no valid key.</summary>
    public bool CanCapture => Mode != LicenseMode.Locked;

    public static LicenseState Evaluate(LicenseCheck? key, DateOnly trialStarted, DateOnly today)
    {
        // DaysLeft counts today. A key that expires today gives 1, which matches Verify calling it
        // valid through that day.
        if (key is { IsValid: true, Expires: {} expires })
            return new LicenseState(LicenseMode.Licensed, expires.DayNumber - today.DayNumber + 1, key);

        // A trial start later than today counts as zero days used, so the user gets the full trial
        // instead of more than 14 days.
        var used = Math.Max(0, today.DayNumber - trialStarted.DayNumber);
        var left = TrialDays - used;
        // On the fourteenth day after the start, left reaches 0 and capture locks. DaysLeft is
        // then 0, not negative.
        return left <= 0 ? new LicenseState(LicenseMode.Locked, 0, key) : new LicenseState(LicenseMode.Trial, left, key);
    }

    public string Summary => Mode switch
    {
        LicenseMode.Licensed => $"Licensed until {Key!.Expires:d MMM yyyy}",
        LicenseMode.Trial => DaysLeft == 1
            ? "Free trial: last day"
            : $"Free trial: {DaysLeft} days left",
        _ => Key is { Status: LicenseStatus.Expired } ? $"Your license expired on {Key.Expires:d MMM yyyy}" : "Your free trial has ended",
    };
}
