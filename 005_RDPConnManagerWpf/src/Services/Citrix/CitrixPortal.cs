using System.Text;
using System.Text.RegularExpressions;

namespace RDPConnManager.Wpf.Services.Citrix;

/// <summary>
/// Adres portalu i rozpoznanie adresu Workspace na poziomie ciągu tekstowego.
/// Trzyma się <see cref="Uri"/>: tylko adres HTTPS, bez powtórnego parsowania,
/// ściśle ten sam schemat, host i port (CITRIX-SEC-02, -04).
/// </summary>
public static partial class CitrixPortal
{
    public const int IcaMaxLength = 524288;

    /// <summary>
    /// Przyjmuje adres bez schematu (dodaje <c>https://</c>), odrzuca wszystko, co
    /// nie jest czystym adresem: spacje, znaki sterujące, inny schemat, dane logowania w adresie.
    /// </summary>
    public static Uri? ParsePortal(string? text)
    {
        string value = text?.Trim() ?? "";
        // Any inner whitespace or control character rejects the input rather than being trimmed
        // away.
        if (value.Length == 0 || value.Any(char.IsWhiteSpace) || value.Any(char.IsControl))
        {
            return null;
        }

        if (!value.Contains("://", StringComparison.Ordinal))
        {
            value = "https://" + value;
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrEmpty(uri.Host)
            || uri.UserInfo.Length > 0)
        {
            return null; // tylko HTTPS, bez informacji o użytkowniku w adresie
        }

        return uri;
    }

    /// <summary>Czy adres należy do portalu: ten sam schemat, ta sama nazwa i port.</summary>
    public static bool IsSameOrigin(Uri portal, string? pageUrl)
    {
        if (string.IsNullOrEmpty(pageUrl) || !Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri? page))
        {
            return false;
        }

        // Both sides must be HTTPS and the page must not carry user info; host is compared in its
        // IDN form, case-insensitively.
        return page.Scheme == Uri.UriSchemeHttps
            && portal.Scheme == Uri.UriSchemeHttps
            && string.Equals(page.IdnHost, portal.IdnHost, StringComparison.OrdinalIgnoreCase)
            && page.Port == portal.Port
            && page.UserInfo.Length == 0;
    }

    public static string Origin(Uri portal)
        => portal.IsDefaultPort
            ? $"https://{portal.IdnHost.ToLowerInvariant()}"
            : $"https://{portal.IdnHost.ToLowerInvariant()}:{portal.Port}";

    /// <summary>
    /// Nazwa logowania z domeną (DOMENA\nazwa), gdy domena jest skonfigurowana, a nazwa jej
    /// nie zawiera. Bez skonfigurowanej domeny zostaje nazwa wpisana.
    /// </summary>
    public static string LoginFor(string? username, string? domain)
    {
        string name = username?.Trim() ?? "";
        // A name already holding a domain (\ or @) is kept as typed; e.g. "jan" with domain "CORP"
        // becomes "CORP\jan".
        if (name.Length == 0 || string.IsNullOrWhiteSpace(domain) || name.Contains('\\') || name.Contains('@'))
        {
            return name;
        }

        return domain.Trim() + "\\" + name;
    }

    /// <summary>
    /// Adres katalogu aplikacji: skonfigurowana ścieżka (bez „..” i „//”), a bez niej koniec
    /// ścieżki z przeglądarki lub portalu (…/Citrix/&lt;nazwa&gt;Web/…) sprowadzony do katalogu nazwanego.
    /// Bez takiego końca — adres nieprawidłowy.
    /// </summary>
    public static Uri? StoreBase(Uri portal, string? pageUrl, string? configuredStorePath)
    {
        if (!string.IsNullOrWhiteSpace(configuredStorePath))
        {
            string path = configuredStorePath.Trim();
            if (!path.StartsWith('/'))
            {
                path = "/" + path;
            }

            if (!path.EndsWith('/'))
            {
                path += "/";
            }

            // A configured path containing ".." or "//" gives null instead of a base outside the
            // intended directory.
            return path.Contains("..", StringComparison.Ordinal) || path.Contains("//", StringComparison.Ordinal)
                ? null
                : new Uri(portal, path);
        }

        // The current page is checked before the portal address; both must be on the portal
        // origin.
        foreach (string? candidate in new[] { pageUrl, portal.AbsoluteUri })
        {
            if (string.IsNullOrEmpty(candidate) || !IsSameOrigin(portal, candidate))
            {
                continue;
            }

            Uri uri = new(candidate);
            Match match = StorePathRegex().Match(uri.AbsolutePath);
            if (match.Success)
            {
                return new Uri(portal, match.Groups["base"].Value + "/");
            }
        }

        return null;
    }

    /// <summary>Czy strona jest wewnątrz katalogu aplikacji (CITRIX-SEC-09).</summary>
    public static bool IsInStore(Uri storeBase, string? pageUrl)
    {
        if (!IsSameOrigin(storeBase, pageUrl))
        {
            return false;
        }

        string path = new Uri(pageUrl!).AbsolutePath;
        return path.StartsWith(storeBase.AbsolutePath, StringComparison.OrdinalIgnoreCase)
               || string.Equals(path + "/", storeBase.AbsolutePath, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsWorkspaceScheme(string? scheme)
        => scheme is not null
           && (scheme.Equals("receiver", StringComparison.OrdinalIgnoreCase)
               || scheme.Equals("citrixreceiver", StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------------------
    // Redakcja do dziennika — bez ciasteczek, tokenów, fragmentów i query

    public static string ForLog(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return "-";
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return "(adres nieprawidłowy)";
        }

        // Keeps at most max characters including the three dots; e.g. a 200-character path becomes
        // 117 characters plus "...".
        static string Cut(string text, int max) => text.Length <= max ? text : text[..(max - 3)] + "...";

        string path = Cut(uri.AbsolutePath, 120);
        // Any query is shown only as "?…" and the fragment is left out, so tokens in them never
        // reach the log.
        return uri.Scheme + "://" + uri.Authority + path + (uri.Query.Length > 1 ? "?…" : "");
    }

    // ------------------------------------------------------------------
    // Rozpoznawanie treści: pliki ICA, kody dwuskładnikowe

    /// <summary>Rozpoznanie pliku ICA. Bez odczytu pliku z dysku i bez jego zapisu.</summary>
    public static bool LooksLikeIca(string? text)
    {
        // Text longer than IcaMaxLength is never treated as an ICA file.
        if (string.IsNullOrWhiteSpace(text) || text.Length > IcaMaxLength)
        {
            return false;
        }

        string value = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        return value.StartsWith("[Encoding]", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("[WFClient]", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("[ApplicationServers]", StringComparison.OrdinalIgnoreCase)
               || (text.Contains("[ApplicationServers]", StringComparison.OrdinalIgnoreCase)
                   && text.Contains("Address=", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Kanoniczna postać kodu dwuskładnikowego: bez spacji, odstępów i myślników,
    /// 4-12 znaków alfanumerycznych ASCII. Pozostałe znaki — odrzucone.
    /// </summary>
    public static string? NormalizeCode(string? text)
    {
        // E.g. "123 456" or "12-34-56" both become "123456".
        string value = new((text ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        return value.Length is >= 4 and <= 12 && value.All(char.IsAsciiLetterOrDigit)
            ? value
            : null;
    }

    [GeneratedRegex(@"^(?<base>.*?/Citrix/[^/]+Web)(/|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StorePathRegex();
}
