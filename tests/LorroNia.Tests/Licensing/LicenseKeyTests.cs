/*
 * Tests LicenseKey with a P-256 key pair made at class load. Create signs an email and its issue
 * and expiry dates into a key string. Verify checks that string against an email, the key pair and
 * a given day. TryExtract pulls the email and key out of pasted message text. Every test reuses
 * the one Key, so each Verify result depends only on the email, text and day passed in.
 */
using System.Security.Cryptography;
using LorroNia.Licensing;

namespace LorroNia.Tests;

/// <summary>Keys are signed with a key pair made for the test alone.</summary>
public class LicenseKeyTests
{
    /// <summary>
    /// The same ECDsa object is handed to both Create and Verify, so it serves for signing and for
    /// checking.
    /// </summary>
    static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly DateOnly Issued = new(2026, 1, 10), Expires = new(2026, 12, 31);
    /// <summary>
    /// The mixed-case email is kept on purpose, so the first test can show that matching ignores
    /// case and surrounding spaces.
    /// </summary>
    static readonly string Key = LicenseKey.Create("Ann@Example.com", Issued, Expires, Signer);

    [Fact]
    public void A_created_key_verifies_for_its_email_in_any_case_and_reports_its_dates()
    {
        var check = LicenseKey.Verify("  ann@EXAMPLE.com ", Key, Signer, new(2026, 6, 1));

        Assert.Equal(new LicenseCheck(LicenseStatus.Valid, Issued, Expires), check);
    }

    [Fact]
    public void The_expiry_day_is_still_valid_and_the_day_after_is_expired()
    {
        Assert.Equal(LicenseStatus.Valid, LicenseKey.Verify("ann@example.com", Key, Signer, Expires).Status);
        // Expiry is inclusive: 31 Dec 2026 verifies as Valid and 1 Jan 2027 as Expired.
        Assert.Equal(LicenseStatus.Expired, LicenseKey.Verify("ann@example.com", Key, Signer, Expires.AddDays(1)).Status);
    }

    [Fact]
    public void Another_address_gives_WrongEmail_with_the_dates()
    {
        // Checked on the issue day, so the date cannot be what fails; the dates still come back
        // alongside WrongEmail.
        var check = LicenseKey.Verify("bob@example.com", Key, Signer, Issued);

        Assert.Equal(new LicenseCheck(LicenseStatus.WrongEmail, Issued, Expires), check);
    }

    [Fact]
    public void A_changed_signature_character_is_Invalid()
    {
        // The second last group holds only signature bits. (The last character is no good: four of
        // its five bits are padding.)
        var tampered = Key[..^7] + (Key[^7] == 'A' ? 'B' : 'A') + Key[^6..];

        Assert.Equal(LicenseStatus.Invalid, LicenseKey.Verify("ann@example.com", tampered, Signer, Issued).Status);
    }

    [Theory]
    [InlineData("hello")]
    [InlineData("CSNP-AAAAA")]
    [InlineData("CSNP-00000-11111")]
    public void Text_that_is_no_key_is_Malformed(string text)
    {
        // All three inputs must give the same status and the same user-facing message.
        var check = LicenseKey.Verify("ann@example.com", text, Signer, Issued);

        Assert.Equal(LicenseStatus.Malformed, check.Status);
        Assert.Equal("That doesn't look like a LorroNia key", check.Message);
    }

    [Fact]
    public void Create_refuses_an_expiry_before_the_issue_date()
    {
        // An expiry one day before issue throws; an expiry on the issue day itself is not tried
        // here.
        Assert.Throws<ArgumentException>(() => LicenseKey.Create("ann@example.com", Issued, Issued.AddDays(-1), Signer));
    }

    [Fact]
    public void TryExtract_takes_a_lowercased_key_broken_over_lines_and_the_email_from_a_message()
    {
        // The key is lowercased and cut into 40-character lines joined by "\n", so TryExtract must
        // undo both the case and the line breaks before Verify accepts the key.
        var broken = string.Join("\n", Key.ToLowerInvariant().Chunk(40).Select(c => new string(c)));
        var message = $"Thank you for buying LorroNia!\n\nEmail: ann@example.com\nKey:\n{broken}\n\nKeep this message.";

        Assert.True(LicenseKey.TryExtract(message, out var email, out var key));
        Assert.Equal("ann@example.com", email);
        Assert.Equal(LicenseStatus.Valid, LicenseKey.Verify(email!, key!, Signer, Issued).Status);
    }

    [Fact]
    public void TryExtract_finds_nothing_in_text_without_a_key()
    {
        // The email is still handed back when no key is found, while the method returns false and
        // the key stays null.
        Assert.False(LicenseKey.TryExtract("Email: ann@example.com", out var email, out var key));
        Assert.Equal("ann@example.com", email);
        Assert.Null(key);
    }
}
