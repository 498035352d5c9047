using System.Security.Cryptography;
using System.Text.Json;
using LorroNia.Licensing;

namespace LorroNia.Tests;

public sealed class LicenseManagerTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "LorroNiaTests", Guid.NewGuid().ToString("N"));
    string LicenseFile => Path.Combine(_folder, "license.json");
    static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>A key made with a key pair of the test's own, so LorroNia's public key refuses it.</summary>
    static string KeyFromElsewhere(string email)
    {
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return LicenseKey.Create(email, Today, Today.AddYears(1), stranger);
    }

    LicenseManager Loaded()
    {
        var license = new LicenseManager(LicenseFile);
        license.Load();
        return license;
    }

    [Fact]
    public void First_load_starts_the_trial_today_and_a_later_load_keeps_that_start()
    {
        var first = Loaded();
        Assert.Equal((LicenseMode.Trial, 14), (first.State.Mode, first.State.DaysLeft));

        // Five days later, as far as the file can tell: a later start must not restart the trial.
        File.WriteAllText(LicenseFile, File.ReadAllText(LicenseFile).Replace($"\"{Today:yyyy-MM-dd}\"", $"\"{Today.AddDays(-5):yyyy-MM-dd}\""));
        Assert.Equal(9, Loaded().State.DaysLeft);
    }

    [Fact]
    public void A_trial_start_later_than_today_is_moved_back_to_today()
    {
        Directory.CreateDirectory(_folder);
        File.WriteAllText(LicenseFile, JsonSerializer.Serialize(new { Email = (string?)null, Key = (string?)null, TrialStarted = Today.AddDays(30) }));

        var state = Loaded().State;

        Assert.Equal((LicenseMode.Trial, 14), (state.Mode, state.DaysLeft));
        Assert.Contains($"\"{Today:yyyy-MM-dd}\"", File.ReadAllText(LicenseFile));
    }

    // A key that someone else signed and saved in the file by hand counts for nothing.
    [Fact]
    public void A_trial_started_fourteen_days_ago_stays_locked_with_a_key_signed_elsewhere()
    {
        const string email = "ann@example.com";
        Directory.CreateDirectory(_folder);
        File.WriteAllText(LicenseFile, JsonSerializer.Serialize(new
        {
            Email = email,
            Key = KeyFromElsewhere(email),
            TrialStarted = Today.AddDays(-14),
        }));

        var state = Loaded().State;

        Assert.Equal(LicenseMode.Locked, state.Mode);
        Assert.False(state.CanCapture);
    }

    // The first entry is a whole pasted licence message, so its key line must be pulled out to
    // read as Invalid rather than Malformed.
    [Theory]
    [InlineData("Email: ann@example.com\nKEY\n", LicenseStatus.Invalid)]
    [InlineData("CSNP-12345", LicenseStatus.Malformed)]
    public void Activating_with_a_bad_key_is_refused_and_changes_nothing(string entry, LicenseStatus expected)
    {
        var license = Loaded();
        var before = (File.ReadAllText(LicenseFile), license.State);
        var changed = false;
        license.Changed += () => changed = true;

        var check = license.Activate("", entry.Replace("KEY", KeyFromElsewhere("ann@example.com")));

        Assert.Equal(expected, check.Status);
        Assert.False(check.IsValid);
        Assert.Equal(before, (File.ReadAllText(LicenseFile), license.State));
        Assert.False(changed);
    }
}
