/*
 * Builds StoreFront request addresses and bodies and parses its responses without keeping any
 * state between calls. Resource-list JSON becomes CitrixResource records through ParseResources,
 * and Find picks one of them by normalized name. LaunchIca and LaunchStatus turn server-supplied
 * relative URLs into absolute addresses, passing each through LaunchRelative and then SameStore so
 * the result stays under the store base. ParseLaunchStatus and GatewayLoginPath read the polling
 * and authentication-method responses, and every JSON property lookup ignores case.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RDPConnManager.Wpf.Services.Citrix;

/// <summary>
/// Wynik odpowiedzi launch-status trybu skrótów URI Citrix.
/// </summary>
public sealed record CitrixLaunchStatus(string Status, int PollSeconds, string ErrorId);

/// <summary>
/// StoreFront: czysty protokół – bez WebView2 i bez stanu.
/// </summary>
public static class CitrixStoreFront
{
    /// <summary>
    /// Placeholder CsrfToken w adresie .ica.
    /// </summary>
    public const string CsrfPlaceholder = "__RCM_CSRF__";

    public const string ConfigurationPath = "Home/Configuration";
    public const string ListPath = "Resources/List";
    public const string AuthMethodsPath = "Authentication/GetAuthMethods";

    /// <summary>
    /// Form-encoded body sent with the resource list request; it asks for JSON output.
    /// </summary>
    public const string ListBody = "format=json&resourceDetails=Default";

    public static Uri Configuration(Uri storeBase) => new(storeBase, ConfigurationPath);
    public static Uri List(Uri storeBase) => new(storeBase, ListPath);
    public static Uri AuthMethods(Uri storeBase) => new(storeBase, AuthMethodsPath);

    /// <summary>Parsuje odpowiedź listy zasobów. Rzuca FormatException.</summary>
    public static List<CitrixResource> ParseResources(string json)
    {
        // Blank input is reported as a format error before any parsing is attempted.
        if (string.IsNullOrWhiteSpace(json))
            throw new FormatException("pusta odpowiedź");
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException)
        {
            // A body that starts with '<' after leading whitespace gets its own message, because
            // markup here suggests a login page rather than the list.
            throw new FormatException(json.TrimStart().StartsWith('<')
                ? "odpowiedź HTML/XML zamiast JSON (sesja sklepu nie jest zalogowana?)"
                : "odpowiedź nie jest JSON");
        }
        // The document is disposed only after every string has been copied out with GetString, so
        // the returned records never refer to it.
        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !TryGet(doc.RootElement, "resources", out var resources)
                || resources.ValueKind != JsonValueKind.Array)
            {
                throw new FormatException("brak tablicy „resources”");
            }
            var result = new List<CitrixResource>();
            foreach (var item in resources.EnumerateArray())
            {
                // Entries that are not objects, or that lack a string id or name, are skipped
                // silently instead of failing the whole list.
                if (item.ValueKind != JsonValueKind.Object) continue;
                var id = Text(item, "id");
                var name = Text(item, "name");
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) continue;
                // The launch URL, status URL and path may each be null when absent or not strings.
                result.Add(new CitrixResource(
                    id,
                    name,
                    Bool(item, "isdesktop"),
                    Text(item, "launchurl"),
                    Text(item, "launchstatusurl"),
                    Text(item, "path")));
            }
            return result;
        }
    }

    /// <summary>
    /// Does a linear, case-insensitive scan of the object's properties; if several names differ
    /// only by case, the first one wins.
    /// </summary>
    private static bool TryGet(JsonElement element, string name, out JsonElement value)
    {
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Returns null when the property is missing or holds a number, boolean or null.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        TryGet(element, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Accepts JSON true or the string "true" in any case; anything else, including a missing
    /// property, gives false.
    /// </summary>
    private static bool Bool(JsonElement element, string name) =>
        TryGet(element, name, out var v) && (v.ValueKind == JsonValueKind.True
            || (v.ValueKind == JsonValueKind.String && string.Equals(v.GetString(), "true", StringComparison.OrdinalIgnoreCase)));

    // ----- dopasowanie zasobu -----

    public static string Normalize(string? name) =>
        string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    /// <summary>
    /// Matching runs in this order: blank name, then exact normalized name, then substring.
    /// Example: for "win 10", an app named "Win 10" and a desktop named "WIN  10" both normalize to
    /// "WIN 10", so the single desktop wins as Exact.
    /// </summary>
    public static CitrixResourceMatch Find(IReadOnlyList<CitrixResource> resources, string? name)
    {
        var wanted = Normalize(name);
        if (wanted.Length == 0)
            return new CitrixResourceMatch(null, resources, CitrixMatchKind.NoName);

        var exact = resources.Where(r => Normalize(r.Name) == wanted).ToList();
        if (exact.Count == 1) return new CitrixResourceMatch(exact[0], exact, CitrixMatchKind.Exact);
        if (exact.Count > 1)
        {
            var desktopOnly = exact.Where(r => r.IsDesktop).ToList();
            return desktopOnly.Count == 1
                ? new CitrixResourceMatch(desktopOnly[0], exact, CitrixMatchKind.Exact)
                : new CitrixResourceMatch(null, exact, CitrixMatchKind.Ambiguous);
        }

        // Substring matching uses ordinal comparison on already uppercased names. NotFound returns
        // the full list as candidates, while Ambiguous returns only the partial matches.
        var partial = resources.Where(r => Normalize(r.Name).Contains(wanted, StringComparison.Ordinal)).ToList();
        return partial.Count switch
        {
            0 => new CitrixResourceMatch(null, resources, CitrixMatchKind.NotFound),
            1 => new CitrixResourceMatch(partial[0], partial, CitrixMatchKind.Partial),
            _ => new CitrixResourceMatch(null, partial, CitrixMatchKind.Ambiguous),
        };
    }

    // ----- identyfikatory zasobów i launchurl -----

    /// <summary>
    /// Identyfikator zasobu do URL-a: Base64 UTF-8 z
    /// '.' zamiast '+', '_' zamiast '/', '-' zamiast '='.
    /// </summary>
    public static string EncodeId(string id) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(id))
            .Replace('+', '.').Replace('/', '_').Replace('=', '-');

    /// <summary>
    /// Adres .ica: launchurl względem sklepu (albo domyślna ścieżka LaunchIca),
    /// z parametrami i placeholderem CsrfToken.
    /// Rzuca FormatException, gdy adres wychodzi poza sklep.
    /// </summary>
    public static Uri LaunchIca(Uri storeBase, CitrixResource resource, long launchId)
    {
        // Uses the server's launchurl when LaunchRelative accepts it, and otherwise builds the
        // default LaunchIca path from the encoded id.
        var relative = LaunchRelative(resource.LaunchUrl)
            ?? $"Resources/LaunchIca/{EncodeId(resource.Id)}.ica";
        var uri = new Uri(storeBase, relative);
        // Even an accepted relative path is checked again after resolving, so the final address
        // must keep the store's scheme, authority and path prefix.
        if (!SameStore(storeBase, uri)) throw new FormatException("launchurl poza sklepem");

        // Keeps any existing query, without its '?', and appends to it: "a.ica?x=1" with launchId
        // 42 gives "x=1&CsrfToken=__RCM_CSRF__&IsUsingHttps=Yes&launchId=42".
        var query = new StringBuilder(uri.Query.Length > 1 ? uri.Query[1..] + "&" : "");
        // IsUsingHttps is always Yes, whatever the scheme of storeBase.
        query.Append("CsrfToken=").Append(CsrfPlaceholder).Append("&IsUsingHttps=Yes");
        // Only desktops get a title parameter, and the name is percent-escaped.
        if (resource.IsDesktop)
            query.Append("&displayNameDesktopTitle=").Append(Uri.EscapeDataString(resource.Name));
        // The invariant culture keeps launchId as plain digits, whatever the culture of the
        // current thread.
        query.Append("&launchId=").Append(launchId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return new UriBuilder(uri) { Query = query.ToString() }.Uri;
    }

    /// <summary>Adres polling'u trybu skrótów URI (null, gdy brak albo niebezpieczny).</summary>
    public static Uri? LaunchStatus(Uri storeBase, CitrixResource resource)
    {
        // Returns null when the status URL is absent or rejected, or when it resolves outside the
        // store; unlike LaunchIca, there is no default path.
        var relative = LaunchRelative(resource.LaunchStatusUrl);
        if (relative == null) return null;
        var uri = new Uri(storeBase, relative);
        return SameStore(storeBase, uri) ? uri : null;
    }

    /// <summary>Treść POST polling'u trybu skrótów URI.</summary>
    public static string LaunchStatusBody(CitrixResource resource) =>
        (resource.IsDesktop ? "displayNameDesktopTitle=" + Uri.EscapeDataString(resource.Name) + "&" : "")
        + "createFileFetchTicket=false";

    /// <summary>
    /// Czy odpowiedź to udana odpowiedź HTTP z poprawną listą zasobów JSON.
    /// </summary>
    public static bool IsResourceList(CitrixFetchResult result)
    {
        // A response counts only if it is marked Ok, has a 2xx status and non-blank text, and
        // parses fully; the parsed list is thrown away.
        if (!result.Ok || result.Status is < 200 or >= 300 || string.IsNullOrWhiteSpace(result.Text))
            return false;
        try
        {
            _ = ParseResources(result.Text!);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Względna ścieżka z odpowiedzi serwera – odrzuca schemat, host-relative,
    /// protocol-relative, ".." i znaki sterujące/backslash.
    /// </summary>
    private static string? LaunchRelative(string? url)
    {
        // Trims the input, then rejects it if it is empty, has a scheme, is protocol-relative,
        // contains "..", control characters or a backslash.
        var u = url?.Trim();
        if (string.IsNullOrEmpty(u)
            || u.Contains("://", StringComparison.Ordinal)
            || u.StartsWith("//", StringComparison.Ordinal)
            || u.Contains("..", StringComparison.Ordinal)
            || u.Any(char.IsControl)
            || u.Contains('\\'))
        {
            return null;
        }
        // A path with a leading slash would resolve from the host root, so it is rejected:
        // "/Citrix/x.ica" gives null and "Resources/x.ica" is returned unchanged.
        return u.TrimStart('/') == u ? u : null;
    }

    /// <summary>
    /// Scheme is compared exactly; authority and path prefix ignore case, and the path test is a
    /// plain string prefix.
    /// </summary>
    private static bool SameStore(Uri storeBase, Uri uri) =>
        uri.Scheme == storeBase.Scheme && string.Equals(uri.Authority, storeBase.Authority, StringComparison.OrdinalIgnoreCase)
        && uri.AbsolutePath.StartsWith(storeBase.AbsolutePath, StringComparison.OrdinalIgnoreCase);

    // ----- tryb skrótów URI (polling launch-status) -----

    /// <summary>
    /// Odpowiedź launch-status (status, pollTimeout w sekundach 1–30, errorId).
    /// Status „unknown” przy niepoprawnym JSON.
    /// </summary>
    public static CitrixLaunchStatus ParseLaunchStatus(string json)
    {
        try
        {
            // Null input becomes "", which fails to parse and lands in the catch below as
            // "unknown".
            using var doc = JsonDocument.Parse(json ?? "");
            var root = doc.RootElement;
            // Both a non-object root and invalid JSON yield poll 0, so callers must not poll on
            // that value alone.
            if (root.ValueKind != JsonValueKind.Object)
                return new CitrixLaunchStatus("unknown", 0, null);
            // Status is lowercased so callers can compare it against fixed lowercase values.
            var status = (Text(root, "status") ?? "unknown").ToLowerInvariant();
            // Defaults to 5 seconds when pollTimeout is missing, not a number, or outside the int
            // range.
            var poll = 5;
            if (TryGet(root, "pollTimeout", out var p)
                && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n))
                poll = n;
            // Clamping keeps the interval between 1 and 30 seconds: 0 becomes 1 and 120 becomes
            // 30.
            return new CitrixLaunchStatus(status, Math.Clamp(poll, 1, 30), Text(root, "errorId"));
        }
        catch (JsonException)
        {
            return new CitrixLaunchStatus("unknown", 0, null);
        }
    }

    /// <summary>
    /// Ścieżka logowania gateway z GetAuthMethods: atrybut url metody
    /// „CitrixAGBasic” jako ścieżka względna wobec sklepu. Null, gdy brak
    /// albo adres jest niebezpieczny.
    /// </summary>
    public static string? GatewayLoginPath(string xml)
    {
        // Blank or malformed XML gives null rather than an exception.
        if (string.IsNullOrWhiteSpace(xml)) return null;
        try
        {
            var root = System.Xml.Linq.XDocument.Parse(xml).Root;
            // Takes the first descendant whose local name is "method", ignoring namespaces, and
            // compares the name attribute without regard to case.
            var method = root?.Descendants().FirstOrDefault(e =>
                e.Name.LocalName == "method"
                && string.Equals((string?)e.Attribute("name"), "CitrixAGBasic", StringComparison.OrdinalIgnoreCase));
            // The url attribute goes through the same LaunchRelative rules as launch URLs; a
            // missing method or attribute gives null.
            return LaunchRelative((string?)method?.Attribute("url"));
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }
}
