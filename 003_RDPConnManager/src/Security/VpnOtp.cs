/*
 * Turns a VPN TOTP secret into the current one-time code. Parse, or FromBase32 when the options
 * come separately, produces a Parameters record with the decoded key, digits, period and HMAC
 * algorithm. Code and SecondsLeft then take that record and a moment in time. Describe calls Parse
 * first, so a bad secret fails the same way, and then reads the issuer and name from the otpauth
 * label and query. Every validation failure is an InvalidOperationException with a localized
 * message.
 */
using System.Security.Cryptography;

namespace RDPConnManager.Security;

/// <summary>
/// Generatorul de cod TOTP (RFC 6238) pentru conexiunile VPN. Secretul vine fie ca
/// <c>otpauth://totp/…</c> (din QR), fie ca o cheie Base32.
/// </summary>
public static class VpnOtp
{
    /// <summary>
    /// Parametrii unui cod TOTP: cheia, numărul de cifre, perioada și algoritmul HMAC.
    /// </summary>
    public sealed record Parameters(byte[] Key, int Digits, int Period, HashAlgorithmName Algorithm);

    /// <summary>
    /// Parsează secretul: un URI otpauth:// sau cheia Base32.
    /// </summary>
    public static Parameters Parse(string secret)
    {
        // These defaults cover a plain Base32 key and any URI that omits a parameter or gives an
        // out-of-range value.
        var s = secret.Trim();
        var digits = 6;
        var period = 30;
        var algorithm = HashAlgorithmName.SHA1;

        if (s.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(s, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Host, "totp", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(L.T("core.otp.badUri"));
            }
            string? base32 = null;
            // Unknown keys are ignored, and a repeated key keeps its last value.
            foreach (var raw in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = raw.Split('=', 2);
                var key = Uri.UnescapeDataString(kv[0]).ToLowerInvariant();
                var val = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                switch (key)
                {
                    case "secret":
                        base32 = val;
                        break;
                    case "digits":
                        // An out-of-range value silently keeps the default, where FromBase32 would
                        // throw: digits=9 leaves 6.
                        if (int.TryParse(val, out var d) && d is 6 or 7 or 8) digits = d;
                        break;
                    case "period":
                        if (int.TryParse(val, out var p) && p is >= 15 and <= 300) period = p;
                        break;
                    case "algorithm":
                        // An unknown name falls back to SHA1 here, where AlgorithmOf throws.
                        // "SHA-256" also ends up as SHA1, because hyphens are not stripped in this
                        // branch.
                        algorithm = val.ToUpperInvariant() switch
                        {
                            "SHA256" => HashAlgorithmName.SHA256,
                            "SHA512" => HashAlgorithmName.SHA512,
                            _ => HashAlgorithmName.SHA1,
                        };
                        break;
                }
            }
            // From here on s holds only the Base32 secret, so both input forms share the decoding
            // below.
            s = base32 ?? throw new InvalidOperationException(L.T("core.otp.noSecretParam"));
        }

        var key2 = Base32(s);
        // Ten bytes is 80 bits, which means at least 16 Base32 characters (16 × 5 = 80).
        if (key2.Length < 10)
        {
            throw new InvalidOperationException(L.T("core.otp.secretTooShort"));
        }
        return new Parameters(key2, digits, period, algorithm);
    }

    /// <summary>
    /// Construiește parametrii dintr-un secret Base32 simplu + opțiunile date separat.
    /// </summary>
    public static Parameters FromBase32(string secret, int digits, int period, string algorithm)
    {
        // Unlike Parse, bad options are rejected here instead of being replaced by defaults.
        if (digits is not (6 or 7 or 8))
        {
            throw new InvalidOperationException(L.T("core.otp.digits"));
        }
        if (period is < 15 or > 300)
        {
            throw new InvalidOperationException(L.T("core.otp.period"));
        }
        var key = Base32(secret.Trim());
        if (key.Length < 10)
        {
            throw new InvalidOperationException(L.T("core.otp.secretTooShort"));
        }
        return new Parameters(key, digits, period, AlgorithmOf(algorithm));
    }

    /// <summary>
    /// Trims, upper-cases and removes hyphens, so " sha-256 " maps to SHA256. Null or empty means
    /// SHA1, and any other name throws.
    /// </summary>
    public static HashAlgorithmName AlgorithmOf(string? name) =>
        (name?.Trim().ToUpperInvariant().Replace("-", "")) switch
        {
            "SHA256" => HashAlgorithmName.SHA256,
            "SHA512" => HashAlgorithmName.SHA512,
            "" or "SHA1" or null => HashAlgorithmName.SHA1,
            _ => throw new InvalidOperationException(L.T("core.otp.algorithm")),
        };

    /// <summary>
    /// Descrie un secret sau un URI otpauth:// ca un cont TOTP: cheia Base32, emitentul,
    /// numele, algoritmul, cifrele și perioada.
    /// </summary>
    public static Account Describe(string secretOrUri)
    {
        var parameters = Parse(secretOrUri);
        string? issuer = null;
        string? name = null;
        var text = secretOrUri.Trim();
        if (text.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            // Eticheta: {issuer}:{nume} (URL-encoded); parametrul issuer are întâietate.
            var label = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/'));
            // Only the first colon splits the label, so "A:B:C" gives issuer "A" and name "B:C".
            var colon = label.IndexOf(':');
            if (colon >= 0)
            {
                issuer = label[..colon].Trim();
                name = label[(colon + 1)..].Trim();
            }
            else
            {
                name = label.Trim();
            }
            foreach (var part in uri.Query.TrimStart('?')
                         .Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2
                    && Uri.UnescapeDataString(kv[0]).Equals("issuer", StringComparison.OrdinalIgnoreCase))
                {
                    // UnescapeDataString leaves '+' unchanged, so it is turned into a space first.
                    issuer = Uri.UnescapeDataString(kv[1].Replace('+', ' ')).Trim();
                }
            }
        }

        // Any algorithm other than SHA256 or SHA512 is reported as SHA1, matching the fallbacks in
        // Parse.
        var algo = parameters.Algorithm == HashAlgorithmName.SHA256 ? "SHA256"
            : parameters.Algorithm == HashAlgorithmName.SHA512 ? "SHA512" : "SHA1";
        return new Account(
            Totp.ToBase32(parameters.Key),
            string.IsNullOrEmpty(issuer) ? null : issuer,
            string.IsNullOrEmpty(name) ? null : name,
            algo,
            parameters.Digits,
            parameters.Period);
    }

    /// <summary>Un cont TOTP citit dintr-un otpauth:// — pentru adăugarea din QR.</summary>
    public sealed record Account(
        string SecretBase32, string? Issuer, string? Name,
        string Algorithm, int Digits, int Period);

    public static string Code(Parameters p, DateTimeOffset now)
    {
        // The time step is floor(seconds / period): at 59 s with a 30 s period the counter is 1.
        var counter = now.ToUnixTimeSeconds() / p.Period;
        Span<byte> data = stackalloc byte[8];
        // Writes the counter big-endian into 8 bytes, with the lowest byte last.
        for (var i = 7; i >= 0; i--) { data[i] = (byte)counter; counter >>= 8; }

        var hash = p.Algorithm == HashAlgorithmName.SHA256
            ? HMACSHA256.HashData(p.Key, data)
            : p.Algorithm == HashAlgorithmName.SHA512
                ? HMACSHA512.HashData(p.Key, data)
                : HMACSHA1.HashData(p.Key, data);
        // The low 4 bits of the last hash byte give an offset from 0 to 15. Offset + 3 is at most
        // 18, which stays inside even SHA1's 20-byte hash.
        var offset = hash[^1] & 0x0F;
        // Masking the top byte with 0x7F keeps the result a non-negative 31-bit int, so the modulo
        // below cannot go negative.
        var value = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16)
                    | (hash[offset + 2] << 8) | hash[offset + 3];
        // For example, a value ending in 001234 with 6 digits becomes "001234"; 10^8 still fits in
        // an int.
        return (value % (int)Math.Pow(10, p.Digits)).ToString().PadLeft(p.Digits, '0');
    }

    /// <summary>
    /// At 59 s with a 30 s period this gives 30 − 29 = 1. On an exact boundary it returns the full
    /// period, never 0.
    /// </summary>
    public static int SecondsLeft(Parameters p, DateTimeOffset now) =>
        p.Period - (int)(now.ToUnixTimeSeconds() % p.Period);

    private static byte[] Base32(string text)
    {
        const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        // Spaces, hyphens and trailing '=' padding are removed, and lower case is accepted.
        var clean = text.Replace(" ", "").Replace("-", "").TrimEnd('=').ToUpperInvariant();
        var output = new List<byte>(clean.Length * 5 / 8);
        var buffer = 0;
        var bits = 0;
        foreach (var ch in clean)
        {
            var index = Alphabet.IndexOf(ch);
            if (index < 0)
            {
                throw new InvalidOperationException(L.T("core.otp.badChar"));
            }
            // Each character adds 5 bits, and a byte is emitted whenever 8 are available. Masking
            // keeps only the leftover bits, so the buffer never exceeds 12 bits. Fewer than 8
            // trailing bits are dropped: 3 characters give 15 bits, which yields 1 byte with 7
            // bits discarded.
            buffer = (buffer << 5) | index;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                output.Add((byte)(buffer >> bits));
                buffer &= (1 << bits) - 1;
            }
        }
        return output.ToArray();
    }
}
