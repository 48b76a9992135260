using RDPConnManager.Localization;

namespace RDPConnManager.Security;

/// <summary>
/// Wymagania na hasło.
/// Co najmniej 12 znaków, a poniżej 16 — co najmniej trzy rodzaje znaków; nie wolno jedno słowo powtórzone kilka razy, nie wolno login, nie wolno oczywisty ciąg (asdfasdf, qwertyqwerty).
/// </summary>
public static class PasswordPolicy
{
    public const int MinLength = 12;
    public const int PassphraseLength = 16;
    public static string Requirements => L.F("core.password.requirements", ("min", MinLength), ("phrase", PassphraseLength));

    private static readonly string[] CommonWords =
    [
        "password", "passw0rd", "haslo", "hasło", "admin", "administrator", "qwerty", "qwertz", "azerty", "zaq1", "zaq12wsx", "xsw2",
        "asdf", "zxcv", "letmein", "welcome", "witaj", "dupa", "polska", "kochamcie", "rdpconnmanager", "rdp",
        "zmien", "zmień", "changeme", "test", "abc", "user", "root", "login", "lato", "zima", "wiosna", "jesien", "jesień"
    ];

    /// <summary>Zwraca powód odrzucenia albo null, gdy hasło jest dopuszczone.</summary>
    public static string? Check(string password, string? login = null)
    {
        if (password.Length < MinLength)
            return L.F("core.password.tooShort", ("min", MinLength));
        // Fewer than 5 distinct characters is rejected whatever the length, e.g. "aaaabbbbcccc".
        if (password.Distinct().Count() < 5)
            return L.T("core.password.repeated");

        var classes = (password.Any(char.IsLower) ? 1 : 0) + (password.Any(char.IsUpper) ? 1 : 0)
                    + (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
        // From 16 characters upward a passphrase may use a single character class.
        if (password.Length < PassphraseLength && classes < 3)
            return L.F("core.password.classes", ("phrase", PassphraseLength));

        var lower = password.ToLowerInvariant();
        var loginLower = login?.Trim().ToLowerInvariant();
        // A login shorter than 3 characters after trimming is ignored, so very short logins do not
        // block common substrings.
        if (loginLower is { Length: >= 3 } && lower.Contains(loginLower))
            return L.T("core.password.containsLogin");

        // Słowa i powtórzenia: samych liter nie może być jedno słowo ani to samo k razy pod rząd.
        var letters = new string(lower.Where(char.IsLetter).ToArray());
        // A password with no letters at all counts as predictable. Example: "Admin1!Admin1!"
        // reduces to "adminadmin", a repeat of "admin".
        if (letters.Length == 0 || CommonWords.Any(w => IsRepeatOf(letters, new string(w.Where(char.IsLetter).ToArray())))
            || IsSequence(lower))
            return L.T("core.password.predictable");

        return null;
    }

    /// <summary>
    /// The length-divisible check comes first, so an empty word would hit a modulo by zero; every
    /// listed word contains letters.
    /// </summary>
    private static bool IsRepeatOf(string letters, string word)
        => letters.Length % word.Length == 0 && letters.Length >= word.Length
           && Enumerable.Range(0, letters.Length / word.Length).All(i => string.CompareOrdinal(letters, i * word.Length, word, 0, word.Length) == 0);

    /// <summary>Całe hasło jest wycinkiem ciągu 12345678, abcdefgh, qwertyuiop itd. (także wspak).</summary>
    private static bool IsSequence(string lower)
    {
        ReadOnlySpan<string> alphabets =
        [
            "abcdefghijklmnopqrstuvwxyz", "01234567890", "qwertyuiopasdfghjklzxcvbnm", "1qaz2wsx3edc4rfv5tgb6yhn7ujm8ik9ol0p"
        ];
        foreach (var alphabet in alphabets)
        {
            var doubled = alphabet + new string(alphabet.Reverse().ToArray());
            // Only the whole password is tested against each alphabet written forward and then
            // reversed.
            if (doubled.Contains(lower, StringComparison.Ordinal)) return true;
        }
        return false;
    }
}
