using System.Security.Cryptography;
using System.Text.Json;
using LorroNia.Infrastructure;

namespace LorroNia.Licensing;

/// <summary>
/// The app's licence: the saved email and key and the day the trial started, kept in
/// license.json in the data folder. State is worked out afresh at every read, so a trial or a key
/// that runs out while LorroNia is running locks capture on the next day without a restart.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// The ECDSA P-256 public key (SubjectPublicKeyInfo, base64) that every LorroNia key is
    /// checked against. Its private half was made for this and kept nowhere.
    /// </summary>
    const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELmo/Kbt6oFuDn9uIFPT1iu47tgS580HmazWkWP3LRoy5685lFM33hrz2P687wkWR7sdbCkbrSYBDUEhIAWkdHg==";

    static readonly ECDsa PublicKey = LoadPublicKey();

    readonly string _file;
    /// <summary>Until Load has run this reads as a trial that ended long ago, never as a fresh one.</summary>
    LicenseFile _saved = new(null, null, DateOnly.MinValue);

    public LicenseManager() : this(Path.Combine(AppPaths.DataFolder, "license.json")) { }

    /// <summary>The file is named by the caller so that tests keep theirs under a temp folder.</summary>
    internal LicenseManager(string file) => _file = file;

    /// <summary>Raised after a key is activated. Activation runs on the UI thread, and so does this.</summary>
    public event Action? Changed;

    public LicenseState State =>
        LicenseState.Evaluate(_saved is { Email: { } email, Key: { } key } ? LicenseKey.Verify(email, key, PublicKey, Today) : null,
                              _saved.TrialStarted, Today);

    static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Reads the saved licence. The first start finds no file and records today as the trial's
    /// start; a file that can't be parsed counts as none, which gains nothing over deleting it.
    /// A start later than today (edited, or written while the clock was ahead) is saved as today,
    /// so the trial runs 14 days from now rather than until that date.
    /// </summary>
    public void Load()
    {
        if (Read() is { } saved)
        {
            if (saved.TrialStarted > Today) Save(saved with { TrialStarted = Today });
            else _saved = saved;
            return;
        }
        // A write failure is left to throw: if the start could not be kept, every launch would
        // begin a new trial. The start needs no log line, since the file itself keeps it.
        Save(new LicenseFile(null, null, Today));
    }

    /// <summary>
    /// Checks an email and key and keeps them only when the key is valid. The key box may hold a
    /// whole pasted licence message: its key line is used, and its Email line when the email box
    /// is empty. Every other answer (empty, malformed, invalid, expired, another address) leaves
    /// the saved licence as it was, and its Message says why.
    /// </summary>
    public LicenseCheck Activate(string email, string key)
    {
        if (LicenseKey.TryExtract(key, out var pastedEmail, out var pastedKey))
        {
            key = pastedKey!;
            if (string.IsNullOrWhiteSpace(email) && pastedEmail is { } found) email = found;
        }
        var check = LicenseKey.Verify(email, key, PublicKey, Today);
        if (!check.IsValid) return check;
        Save(_saved with { Email = email.Trim(), Key = key.Trim() });
        Log.Info("Licence activated: " + check.Message);
        Changed?.Invoke();
        return check;
    }

    LicenseFile? Read()
    {
        if (!File.Exists(_file)) return null;
        try
        {
            return JsonSerializer.Deserialize<LicenseFile>(File.ReadAllText(_file));
        }
        catch (JsonException ex)
        {
            Log.Warn("The licence file can't be read; starting it over", ex);
            return null;
        }
    }

    /// <summary>Writes first, so a failed write leaves the state in memory as it was.</summary>
    void Save(LicenseFile saved)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(saved));
        _saved = saved;
    }

    static ECDsa LoadPublicKey()
    {
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
        return key;
    }

    /// <summary>What license.json holds, e.g. {"Email":null,"Key":null,"TrialStarted":"2026-11-02"}.</summary>
    sealed record LicenseFile(string? Email, string? Key, DateOnly TrialStarted);
}
