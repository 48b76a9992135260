using System.IO;

namespace RDPConnManager.Link.Stations;

/// <summary>
/// The short connect code a station shows to its user: read aloud or typed, so spaces, dashes and
/// letter case are ignored, and letters easily taken for digits read as those digits.
/// </summary>
public static class StationShortCode
{
    public const int MinLength = 6;
    public const int MaxLength = 12;

    /// <summary>The code in its canonical form (upper case, no separators), or null when the text is
    /// not a short code.</summary>
    public static string? Normalize(string? text)
    {
        if (text is null) return null;
        var chars = new List<char>(text.Length);
        foreach (var c in text)
        {
            if (char.IsWhiteSpace(c) || c is '-' or '_' or '.') continue;
            var upper = char.ToUpperInvariant(c);
            upper = upper switch { 'O' => '0', 'I' or 'L' => '1', _ => upper };
            if (upper is not ((>= '0' and <= '9') or (>= 'A' and <= 'Z'))) return null;
            chars.Add(upper);
        }
        return chars.Count is >= MinLength and <= MaxLength ? new string([.. chars]) : null;
    }

    /// <summary>
    /// The agent's download name with the server's host appended in brackets, e.g.
    /// <c>RDPConnManager.Station [rcm.example.org].exe</c>, so an installer started by the user
    /// knows which server its short code belongs to. Null when the server has no usable host.
    /// </summary>
    public static string? HintedFileName(string fileName, string? server)
    {
        if (string.IsNullOrWhiteSpace(fileName)
            || !Uri.TryCreate(server, UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            return null;
        var host = uri.IsDefaultPort ? uri.Host : uri.Host + "_" + uri.Port;
        if (host.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        return Path.GetFileNameWithoutExtension(fileName) + " [" + host + "]" + Path.GetExtension(fileName);
    }
}
