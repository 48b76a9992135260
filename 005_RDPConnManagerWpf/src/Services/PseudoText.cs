namespace RDPConnManager.Wpf.Services;

/// <summary>Text of the pseudo-language (L.Pseudo), which the localizer shows in square brackets.</summary>
public static class PseudoText
{
    /// <summary>True for a text that came through the string tables in the pseudo-language.</summary>
    public static bool IsPseudo(string text) => text.Length > 1 && text[0] == '[' && text[^1] == ']';
}
