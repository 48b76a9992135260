using System.Globalization;
using System.Text.RegularExpressions;

namespace RDPConnManager.Rdp;

/// <summary>
/// Checks values that go into command lines (ssh) and into RDP files: host, login, jump hosts
/// and remote ID. Characters outside the allowed lists — quotation marks, spaces, slashes,
/// line breaks — are rejected.
/// </summary>
public static partial class TargetValidation
{
    /// <summary>
    /// A name is 1–253 characters starting with a letter, digit or '_'; the other branch accepts
    /// hex digits, ':' and '.' with optional brackets and a '%zone'.
    /// </summary>
    [GeneratedRegex("^(?:[A-Za-z0-9_](?:[A-Za-z0-9_.\\-]{0,252})|\\[?[0-9A-Fa-f:.]+(?:%[A-Za-z0-9]+)?\\]?)$")]
    private static partial Regex HostPattern();

    [GeneratedRegex(@"^[\p{L}\p{N}_$][\p{L}\p{N}._\-$\\]{0,127}$")]
    private static partial Regex UserPattern();

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9@._\-]{0,99}$")]
    private static partial Regex RemoteIdPattern();

    /// <summary>Host: a name of letters, digits, '_', '.' and '-' (not beginning with '.' or '-'),
    /// or an IP address (IPv6 brackets and zone optional); no spaces or quotes.</summary>
    public static string Host(string value, string? what = null)
    {
        var cleaned = (value ?? "").Trim();
        if (cleaned.Length == 0 || !HostPattern().IsMatch(cleaned))
            throw new InvalidOperationException(L.F("core.validation.hostInvalid",
                ("what", what ?? L.T("core.validation.hostWhat")), ("value", Shown(cleaned))));
        return cleaned;
    }

    /// <summary>Login: Unicode letters and digits, '_', '$', '.', '-', '\'; not starting with a hyphen
    /// (it would look like an ssh switch); no space, quote or separator.</summary>
    public static string User(string value, string? what = null)
    {
        var cleaned = (value ?? "").Trim();
        if (!UserPattern().IsMatch(cleaned))
            throw new InvalidOperationException(L.F("core.validation.userInvalid",
                ("what", what ?? L.T("core.validation.userWhat")), ("value", Shown(cleaned))));
        return cleaned;
    }

    /// <summary>
    /// Out-of-range ports fall back silently instead of failing.
    /// </summary>
    public static int Port(int port, int fallback) => port is > 0 and <= 65535 ? port : fallback;

    /// <summary>Entries separated by commas, each entry [user@]host[:port]. Returns them
    /// normalized (login only when it was given).</summary>
    public static string JumpHosts(string value)
    {
        var normalized = new List<string>();
        foreach (var raw in (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Using the last '@' lets a login contain '@' only if User accepts it, which it does
            // not, so such entries fail.
            var at = raw.LastIndexOf('@'); // login is everything before the last '@'
            var prefix = at >= 0 ? User(raw[..at], L.T("core.validation.jumpUserWhat")) + "@" : "";
            var endpoint = at >= 0 ? raw[(at + 1)..] : raw;
            var suffix = "";
            var colon = endpoint.LastIndexOf(':');
            // A port is split off only when there is a single ':' or the host is bracketed, so a
            // bare IPv6 address keeps its colons. Example: "[fe80::1]:2222" gives "[fe80::1]" and
            // port 2222.
            if (colon > 0 && (endpoint.Count(c => c == ':') == 1 || endpoint.StartsWith('['))
                && int.TryParse(endpoint[(colon + 1)..], out var jumpPort) && jumpPort is > 0 and <= 65535)
            {
                suffix = ":" + jumpPort;
                endpoint = endpoint[..colon];
            }
            normalized.Add(prefix + Host(endpoint, L.T("core.validation.jumpHostWhat")) + suffix);
        }
        // Input made only of commas or spaces is rejected rather than producing an empty list.
        if (normalized.Count == 0)
            throw new InvalidOperationException(L.T("core.validation.jumpInvalid"));
        return string.Join(",", normalized);
    }

    /// <summary>Remote ID: letters, digits, '@', '.', '_' and '-'; whitespace is removed.</summary>
    public static string RemoteId(string value, string what)
    {
        // IDs are often shown in groups (123 456 789) — only the characters without spaces are kept.
        var cleaned = Regex.Replace(value ?? "", @"\s", "");
        if (!RemoteIdPattern().IsMatch(cleaned))
            throw new InvalidOperationException(L.F("core.validation.idInvalid",
                ("what", what), ("value", Shown(cleaned))));
        return cleaned;
    }

    public static Uri WebAddress(string value)
    {
        // Only absolute http or https addresses are accepted.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new InvalidOperationException(L.F("core.validation.notWebAddress", ("value", Shown(value))));
        return uri;
    }

    /// <summary>Value written into an RDP file line "key:type:value": control characters become
    /// spaces, so a line break cannot add a second line.</summary>
    public static string RdpValue(object? value)
        => Regex.Replace(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", @"[\p{Cc}]", " ");

    /// <summary>
    /// Values shown in messages are cut to 60 characters and stripped of control characters.
    /// </summary>
    private static string Shown(string value)
        => value.Length <= 60 ? RdpValue(value) : RdpValue(value[..60]) + "…";
}
