using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LorroNia.Licensing;

/// <summary>
/// Creates and answers for LorroNia license keys. A key names its owner by
/// email fingerprint and runs out on a date:
///
///   CSNP-XXXXX-XXXXX-... (base32 without 0, 1, I or O, grouped by five)
///
/// The payload is thirteen bytes:
///   version           1
///   issued            days since 2024-01-01, big-endian 16-bit
///   expires           same
///   email fingerprint first eight of SHA-256(email), normalised
/// A 64-byte ECDSA signature (r||s, IEEE P1363) follows. So 77 bytes
/// become 124 base32 characters.
/// </summary>
public static class LicenseKey
{
    const byte Version = 1;
    /// <summary>
    /// Thirteen bytes: version, two 16-bit day counts and an eight-byte fingerprint. Create writes
    /// the fields at offsets 0, 1, 3 and 5, and Verify reads them back at the same offsets.
    /// </summary>
    const int PayloadLength = 1 + 2 + 2 + 8;
    const int SignatureLength = 64;
    const string Prefix = "CSNP";
    const string Base32Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // no 0, 1, I or O
    /// <summary>
    /// 77 bytes are 616 bits, and 616 / 5 = 123.2, so the last character holds one real bit and
    /// four zero bits. The extraction pattern expects exactly this many characters.
    /// </summary>
    const int KeyCharacters = 124;

    static readonly DateOnly Epoch = new(2024, 1, 1);

    public static string Create(string email, DateOnly issued, DateOnly expires, ECDsa privateKey)
    {
        // Equal dates are allowed, and Verify treats the expiry day itself as still valid.
        if (expires < issued) throw new ArgumentException("A key can't expire before it's issued.", nameof(expires));

        var payload = new byte[PayloadLength];
        payload[0] = Version;
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(1), ToDays(issued));
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(3), ToDays(expires));
        EmailFingerprint(email).CopyTo(payload.AsSpan(5));

        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256,
                                            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Format([.. payload, .. signature]);
    }

    public static LicenseCheck Verify(string email, string key, ECDsa publicKey, DateOnly today)
    {
        var bytes = Parse(key);
        // The length check has to come before slicing. A key of the wrong length would otherwise
        // give the signature check a short or overlong span.
        if (bytes is null || bytes.Length != PayloadLength + SignatureLength || bytes[0] != Version)
            return new LicenseCheck(LicenseStatus.Malformed, null, null);

        var payload = bytes.AsSpan(0, PayloadLength);
        var signature = bytes.AsSpan(PayloadLength);
        if (!publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                                  DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return new LicenseCheck(LicenseStatus.Invalid, null, null);

        var issued = FromDays(BinaryPrimitives.ReadUInt16BigEndian(payload[1..]));
        var expires = FromDays(BinaryPrimitives.ReadUInt16BigEndian(payload[3..]));
        var fingerprint = payload[5..];

        // The dates can be trusted here because the signature already covers them, so a
        // wrong-email result still reports them.
        if (!fingerprint.SequenceEqual(EmailFingerprint(email)))
            return new LicenseCheck(LicenseStatus.WrongEmail, issued, expires);

        // The expiry day itself counts as licensed.
        return new LicenseCheck(today <= expires ? LicenseStatus.Valid : LicenseStatus.Expired, issued, expires);
    }

    // People copy these out of emails and terminals; the pulled-out form
    // is the key line or the whole message, with stray dashes and spaces.
    static readonly Regex KeyPattern = new($@"CSNP(?:[\s-]*[{Base32Alphabet}]){{{KeyCharacters}}}",
                                           RegexOptions.IgnoreCase);
    /// <summary>
    /// Multiline makes ^ and $ match at each line, so the address is found anywhere in a pasted
    /// message.
    /// </summary>
    static readonly Regex EmailLinePattern = new(@"^\s*Email:\s*(\S+@\S+)\s*$",
                                                 RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>The key, if a buyer pasted the whole license line or message.</summary>
    public static bool TryExtract(string text, out string? email, out string? key)
    {
        var match = KeyPattern.Match(text);
        // The match ends on a key character, so Trim only has to deal with leading whitespace.
        key = match.Success ? match.Value.Trim() : null;

        var address = EmailLinePattern.Match(text);
        email = address.Success ? address.Groups[1].Value : null;

        return key is not null;
    }

    public static string NormalizeEmail(string email) => email.Trim().ToLowerInvariant();

    static byte[] EmailFingerprint(string email)
        => SHA256.HashData(Encoding.UTF8.GetBytes("lorronia-license:" + NormalizeEmail(email)))[..8];

    /// <summary>
    /// checked throws OverflowException for a date before the epoch or more than 65535 days after
    /// it, instead of wrapping around.
    /// </summary>
    static ushort ToDays(DateOnly date) => checked((ushort)(date.DayNumber - Epoch.DayNumber));
    static DateOnly FromDays(ushort days) => Epoch.AddDays(days);

    /// <summary>The prefix, then the base32 body in dash-separated groups of five.</summary>
    static string Format(byte[] bytes)
    {
        var body = ToBase32(bytes);
        // (n + 4) / 5 rounds up. For 124 characters that gives 25 groups, and the last group has
        // four characters.
        var groups = Enumerable.Range(0, (body.Length + 4) / 5).Select(i => body.Substring(i * 5, Math.Min(5, body.Length - i * 5)));
        return Prefix + "-" + string.Join("-", groups);
    }

    /// <summary>The raw payload+signature bytes from a key, or null if it isn't one.</summary>
    static byte[]? Parse(string key)
    {
        // Dashes, spaces and letter case are dropped so that keys reflowed or retyped in lowercase
        // still parse.
        var body = new string(key.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        if (!body.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        return FromBase32(body[Prefix.Length..]);
    }

    static string ToBase32(byte[] bytes)
    {
        var builder = new StringBuilder();
        int buffer = 0, bufferedBits = 0;

        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            bufferedBits += 8;

            while (bufferedBits >= 5)
            {
                builder.Append(Base32Alphabet[(buffer >> (bufferedBits - 5)) & 0b11111]);
                bufferedBits -= 5;
            }
        }

        // The leftover bits are padded on the right with zeros. After 77 bytes one bit remains,
        // and it is shifted left by four.
        if (bufferedBits > 0) builder.Append(Base32Alphabet[(buffer << (5 - bufferedBits)) & 0b11111]);
        return builder.ToString();
    }

    static byte[]? FromBase32(string text)
    {
        var output = new List<byte>();
        int buffer = 0, bufferedBits = 0;

        foreach (var c in text)
        {
            var value = Base32Alphabet.IndexOf(c);
            if (value < 0) return null;

            buffer = (buffer << 5) | value;
            bufferedBits += 5;

            // Trailing bits that don't fill a byte are dropped. 124 characters give 620 bits,
            // which is 77 bytes with four bits discarded.
            if (bufferedBits >= 8)
            {
                output.Add((byte)((buffer >> (bufferedBits - 8)) & 0xFF));
                bufferedBits -= 8;
            }
        }
        return output.ToArray();
    }
}
