using System.Net;

namespace RDPConnManager.Data.Api;

/// <summary>
/// Relying Party trust for WebAuthn: an assertion is honoured only when the server we connected to may speak
/// for the account's hardware key. Browsers enforce the same rule for web origins; this is its analogue for
/// arbitrary servers, because RCM is a separately deployed manager rather than a page fixed at build time.
/// </summary>
public static class SecurityKeyTrust
{
    /// <summary>Multi-label public suffixes under which a one-label RP ID would span unrelated operators. A
    /// short list would be a false assurance, so anything outside it under-trusts: the operator must type the
    /// exact RP ID and pin it, exactly as platforms require for their own domain lists.</summary>
    private static readonly HashSet<string> PublicSuffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "com.pl", "net.pl", "org.pl", "info.pl", "biz.pl", "edu.pl", "gov.pl", "waw.pl", "krakow.pl", "wroclaw.pl", "poznan.pl", "gda.pl", "lodz.pl",
        "co.uk", "org.uk", "ac.uk", "gov.uk", "me.uk", "ltd.uk", "plc.uk",
        "com.ua", "net.ua", "org.ua", "in.ua", "kiev.ua", "kyiv.ua", "gov.ua",
        "com.ru", "net.ru", "org.ru", "msk.ru", "spb.ru", "com.de", "co.at", "or.at", "com.au", "net.au", "org.au", "co.nz", "co.jp", "co.za", "com.br", "com.cn", "com.tr",
        "mikr.us", "mikrus.xyz", "mikrus.cloud", "github.io", "azurewebsites.net", "cloudapp.net", "herokuapp.com", "duckdns.org", "no-ip.org", "ddns.net", "dyndns.org",
        "ngrok.io", "ngrok-free.app", "pages.dev", "workers.dev", "vercel.app", "netlify.app"
    };

    /// <returns>A message the operator must see, or <c>null</c> when the pairing is trusted.</returns>
    public static string? Check(string? serverHost, string? rpId, string? origin)
    {
        var host = Normalize(serverHost);
        var rp = Normalize(rpId);
        // Host is checked first; an untrusted RP short-circuits before the origin check.
        if (!IsTrustedRpId(host, rp))
            return L.F("core.api.securityKeyUntrustedRp", ("rp", rpId ?? ""), ("host", serverHost));
        if (!IsTrustedOrigin(rp, origin))
            return L.F("core.api.securityKeyUntrustedOrigin", ("origin", origin ?? ""), ("rp", rpId ?? ""));
        return null;
    }

    /// <summary>RP ID must be the server host itself or a parent label of it, and never a bare public suffix.</summary>
    public static bool IsTrustedRpId(string? serverHost, string? rpId)
    {
        var host = Normalize(serverHost);
        var rp = Normalize(rpId);
        // IP addresses are never valid RP IDs, on either side.
        if (host.Length == 0 || rp.Length == 0 || IPAddress.TryParse(rp, out _) || IPAddress.TryParse(host, out _)) return false;
        if (rp.StartsWith('.') || rp.EndsWith('.') || rp.Contains("..")) return false;
        // A single-label RP equal to the host is accepted only for localhost; a multi-label one
        // only when it is not a listed suffix.
        if (rp == host) return !rp.Contains('.') ? rp == "localhost" : !PublicSuffixes.Contains(rp);
        // The dot prefix stops "evilexample.com" from matching RP "example.com"; a one-label
        // parent such as "com" is always refused.
        return host.EndsWith("." + rp, StringComparison.Ordinal) && rp.Contains('.') && !PublicSuffixes.Contains(rp);
    }

    /// <summary>The origin that made the assertion must be HTTPS on the RP ID, or a subdomain of it.</summary>
    public static bool IsTrustedOrigin(string? rpId, string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin) || !Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.AbsolutePath is not ("/" or "") || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.UserInfo))
            return false;
        var rp = Normalize(rpId);
        // IdnHost gives the punycode form, so Unicode and ASCII spellings compare the same.
        var onlyHost = Normalize(uri.IdnHost);
        return rp.Length > 0 && (onlyHost == rp || onlyHost.EndsWith("." + rp, StringComparison.Ordinal));
    }

    /// <summary>
    /// Trailing dots and case are removed so "Example.COM." equals "example.com".
    /// </summary>
    private static string Normalize(string? name) => (name ?? "").Trim().TrimEnd('.').ToLowerInvariant();
}
