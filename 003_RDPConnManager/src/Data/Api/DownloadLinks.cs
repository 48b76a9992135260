namespace RDPConnManager.Data.Api;

/// <summary>
/// Canonical download paths. The LOGIN SCREEN links here directly (it only has the typed address);
/// the connected client and the Station's File Explorer address the SAVED canonical origin, which
/// is the same server. Every OTHER element that offers "download the program" goes through this
/// class, so the links are not duplicated.
/// </summary>
public static class DownloadLinks
{
    public const string Page = "/pobierz";
    public const string Program = "/pobierz/program";
    public const string Station = "/pobierz/stacja";
    public const string PageEn = "/download";
    public const string ProgramEn = "/download/app";
    public const string StationEn = "/download/station";

    /// <summary>
    /// scheme://authority of the given server plus the path. The server is canonicalised to its
    /// origin on save, so the authority is all that survives (and any stray path is dropped).
    /// </summary>
    public static string? For(Uri server, string path)
        => server.GetLeftPart(UriPartial.Authority) + path;

    /// <summary>String form: accepts a bare host too (https assumed), for the login screen's free text.</summary>
    public static string? For(string? server, string path)
    {
        // Null, empty or whitespace-only input gives null, not a link.
        if (string.IsNullOrWhiteSpace(server)) return null;
        var s = server.Trim();
        if (!s.Contains("://", StringComparison.Ordinal)) s = "https://" + s;
        // Schemes other than https and http, such as ftp, and strings that do not parse give null.
        return Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http")
            ? For(u, path)
            : null;
    }
}
