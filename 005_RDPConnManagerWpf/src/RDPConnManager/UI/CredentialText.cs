namespace RDPConnManager.UI;

/// <summary>
/// Credential text as typed or pasted: invisible characters (zero-width spaces, joiners, BOMs, control
/// characters) carried in from mails or chats are taken out before the text is stored or used.
/// </summary>
public static class CredentialText
{
    private static bool IsInvisible(char c) =>
        char.IsControl(c) || c is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF' or '\u00AD';

    public static bool HasInvisible(string? text) => text is not null && text.Any(IsInvisible);

    /// <summary>The text without invisible characters; null stays null.</summary>
    public static string? StripInvisible(string? text) =>
        text is null || !HasInvisible(text) ? text : new string(text.Where(c => !IsInvisible(c)).ToArray());

    /// <summary>Stripped and trimmed; empty text becomes null.</summary>
    public static string? Clean(string? text) => StripInvisible(text)?.Trim() is { Length: > 0 } clean ? clean : null;
}
