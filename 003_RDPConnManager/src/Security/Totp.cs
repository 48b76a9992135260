using RDPConnManager.Localization;
using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Security;

/// <summary>
/// TOTP (RFC 6238) — kod z aplikacji uwierzytelniającej jako drugi składnik logowania.
/// Okres 30 s, 6 cyfr, HMAC-SHA1, bez zewnętrznej biblioteki.
/// </summary>
public static class Totp
{
    public const int Digits = 6;
    public const int StepSeconds = 30;

    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>Sekret 160-bitowy — długość rekomendowana przez RFC 6238.</summary>
    public static string NewSecret() => ToBase32(RandomNumberGenerator.GetBytes(20));

    /// <summary>Numer bieżącego 30-sekundowego okresu.</summary>
    public static long CurrentStep(DateTimeOffset? now = null) => (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds() / StepSeconds;

    /// <summary>Kod dla podanego kroku: ucięcie dynamiczne, modulo 10^6.</summary>
    public static string Code(string secretBase32, long step)
    {
        var key = FromBase32(secretBase32);
        Span<byte> counter = stackalloc byte[8];
        for (var i = 7; i >= 0; i--)
        {
            counter[i] = (byte)(step & 0xFF);
            step >>= 8;
        }
        var hmac = HMACSHA1.HashData(key, counter);
        // Dynamic truncation: the low nibble of the last byte, 0–15, picks 4 bytes, and offset+3
        // stays inside the 20-byte digest.
        var offset = hmac[^1] & 0x0F;
        // The top bit is masked so the 31-bit value is positive before taking modulo 10^6.
        var code = ((hmac[offset] & 0x7F) << 24 | hmac[offset + 1] << 16 | hmac[offset + 2] << 8 | hmac[offset + 3]) % 1_000_000;
        return code.ToString("D6");
    }

    /// <summary>Przyjmuje kod z bieżącego okresu albo jednego sąsiedniego. <paramref name="lastUsedStep"/> zapamiętuje, który okres już zaliczono:
    /// ten sam ważny kod, użyty drugi raz, wraca jako nieprawidłowy.</summary>
    /// <returns>Numer przyjętego okresu albo null.</returns>
    public static long? Verify(string secretBase32, string code, long lastUsedStep = 0, DateTimeOffset? now = null)
    {
        var digits = new string((code ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length != Digits) return null;

        long current = CurrentStep(now);
        // This accepts the step before and the step after, roughly ±30 s of clock drift.
        for (long step = current - 1; step <= current + 1; step++)
        {
            // Steps at or below the last accepted one are skipped, which also rejects older codes
            // once a newer one has been used.
            if (step <= lastUsedStep) continue;
            if (CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Code(secretBase32, step)), Encoding.ASCII.GetBytes(digits)))
                return step;
        }
        return null;
    }

    /// <summary>Adres dla aplikacji wczytującej kod przez aparat.</summary>
    public static string Uri(string issuer, string account, string secretBase32)
        => $"otpauth://totp/{System.Uri.EscapeDataString(issuer)}:{System.Uri.EscapeDataString(account)}" +
           $"?secret={secretBase32}&issuer={System.Uri.EscapeDataString(issuer)}&algorithm=SHA1&digits={Digits}&period={StepSeconds}";

    // --- Base32 RFC 4648 bez paddingu, jak robi to większość sekretów TOTP.

    public static string ToBase32(byte[] data)
    {
        // The capacity is the number of 5-bit groups rounded up; 20 bytes gives 32 characters.
        var storage = new StringBuilder((data.Length * 8 + 4) / 5);
        var buffer = 0;
        var bits = 0;
        foreach (var b in data)
        {
            buffer = buffer << 8 | b; bits += 8;
            while (bits >= 5)
            {
                storage.Append(Base32Alphabet[buffer >> bits - 5 & 31]);
                bits -= 5;
            }
        }
        // Leftover bits are shifted left and padded with zeros to make the final character.
        if (bits > 0) storage.Append(Base32Alphabet[buffer << 5 - bits & 31]);
        return storage.ToString();
    }

    public static byte[] FromBase32(string text)
    {
        var clean = text.Trim().TrimEnd('=').Replace(" ", "").ToUpperInvariant();
        var output = new List<byte>(clean.Length * 5 / 8);
        var buffer = 0;
        var bits = 0;
        foreach (var c in clean)
        {
            var value = Base32Alphabet.IndexOf(c);
            if (value < 0) throw new FormatException(L.T("core.otp.badBase32"));
            buffer = buffer << 5 | value; bits += 5;
            // Trailing bits that do not fill a whole byte are dropped, as unpadded Base32
            // requires.
            if (bits >= 8)
            {
                output.Add((byte)(buffer >> bits - 8 & 0xFF));
                bits -= 8;
            }
        }
        return [.. output];
    }
}
