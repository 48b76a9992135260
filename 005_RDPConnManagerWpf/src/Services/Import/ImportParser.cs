/*
 * Turns the JSON written by the import scripts, or a network scan result, into an ImportList of
 * ImportCandidate entries. The Active Directory and Hyper-V paths read each item through the
 * case-insensitive TryGet helper and the Str, Bool, Date and Ipv4 converters. They skip items
 * without a name or id. The domain or host name comes from the first item that carries one and
 * goes into a lowercased source key such as "ad:corp.local". Those candidates are sorted by name,
 * while scan hosts are ordered by NetworkScan.SortKey.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace RDPConnManager.Wpf.Services.Import;

/// <summary>
/// Tłumaczenie wyjścia poleceń na <see cref="ImportList"/>. Oddzielone od przepływu UI, żeby
/// dało się je testować na wartościach a nie na okienku - JSON pochodzi od systemu zdalnego,
/// a ten bywa w różnych wersjach.
/// </summary>
public static class ImportParser
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase scan JSON binds to the
    /// result type's properties.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public static ImportList ActiveDirectory(string json, string fallbackSource)
    {
        var list = new List<ImportCandidate>();
        string? domain = null;
        foreach (var item in Models.RemoteToolsParser.Items(json))
        {
            var name = Str(item, "Name");
            // An item without Id falls back to its Dn as the identity; the key is trimmed and
            // lowercased before storing.
            var id   = Str(item, "Id") ?? Str(item, "Dn");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id)) continue;
            // ??= keeps the first non-empty domain seen; later items never replace it.
            domain ??= Str(item, "Domain");

            var details = new List<string>();
            var container = Container(Str(item, "Dn"));
            if (container != null) details.Add(ImportTexts.AdLocation(container));
            if (Date(item, "LastLogon") is { } last) details.Add(ImportTexts.AdLastLogon(last));
            // Only an explicit false adds the note; a missing or unparseable Enabled yields null
            // and adds nothing.
            if (Bool(item, "Enabled") == false) details.Add(ImportTexts.AdDisabled);

            list.Add(new ImportCandidate
            {
                Key       = id.Trim().ToLowerInvariant(),
                Name      = name.Trim(),
                DnsName   = Str(item, "Dns")?.Trim().TrimEnd('.'),
                Addresses = Ipv4(item, "Ip"),
                Os        = Str(item, "Os"),
                Details   = details.Count == 0 ? null : string.Join("; ", details),
            });
        }

        // Used as the fallback when no item reported a domain.
        var source = string.IsNullOrWhiteSpace(domain) ? fallbackSource : domain.Trim();
        return new ImportList(ImportSourceKind.ActiveDirectory, "ad:" + source.ToLowerInvariant(), Sorted(list));
    }

    public static ImportList HyperV(string json, string fallbackHost)
    {
        var list = new List<ImportCandidate>();
        string? host = null;
        foreach (var item in Models.RemoteToolsParser.Items(json))
        {
            var name = Str(item, "Name");
            var id   = Str(item, "Id");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(id)) continue;
            host ??= Str(item, "Host");
            // Str returns the raw text of a JSON number, so 2 becomes "2" and then 2; anything
            // non-numeric leaves generation null.
            int? generation = Str(item, "Generation") is { } g && int.TryParse(g, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n : null;

            list.Add(new ImportCandidate
            {
                Key       = id.Trim().ToLowerInvariant(),
                Name      = name.Trim(),
                DnsName   = Str(item, "Dns")?.Trim().TrimEnd('.'),
                Addresses = Ipv4(item, "Ip"),
                Os        = Str(item, "Os"),
                Details   = Str(item, "State") is { Length: > 0 } state ? ImportTexts.VmState(state, generation) : null,
            });
        }

        var source = string.IsNullOrWhiteSpace(host) ? fallbackHost : host.Trim();
        return new ImportList(ImportSourceKind.HyperV, "hyperv:" + source.ToLowerInvariant(), Sorted(list));
    }

    /// <summary>
    /// JSON "null" deserializes to null, which becomes an empty result rather than an exception.
    /// </summary>
    public static ImportList Scan(string json) =>
        Scan(JsonSerializer.Deserialize<Link.NetworkScanResult>(json, Web) ?? new Link.NetworkScanResult());

    public static ImportList Scan(Link.NetworkScanResult result)
    {
        // Hosts whose address does not parse are dropped; the raw address string itself serves as
        // the key.
        var items = result.Hosts.Where(h => IPAddress.TryParse(h.Address, out _))
                              .OrderBy(h => Link.NetworkScan.SortKey(h.Address))
                              .Select(h => new ImportCandidate
                              {
                                  Key       = h.Address,
                                  Name      = string.IsNullOrWhiteSpace(h.Name) ? h.Address : ServerImport.ShortName(h.Name),
                                  DnsName   = string.IsNullOrWhiteSpace(h.Name) ? null : h.Name.Trim().TrimEnd('.'),
                                  Addresses = [h.Address],
                                  Ports     = h.Ports,
                              })
                              .ToList();

        // ElapsedMs is converted to seconds, e.g. 2500 gives 2.5.
        var summary = ImportTexts.ScanSummary(result.Range, result.Scanner, result.Hosts.Count, result.Scanned,
                                              result.Total, result.ElapsedMs / 1000.0);
        // Unlike the other sources, the range goes into the key without lowercasing.
        return new ImportList(ImportSourceKind.NetworkScan, "scan:" + result.Range, items, summary, result.Truncated);
    }

    /// <summary>
    /// Current-culture, case-insensitive order so names sort as the user expects.
    /// </summary>
    private static List<ImportCandidate> Sorted(List<ImportCandidate> items) =>
        items.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>
    /// Katalog obiektu bez nazwy własnej. W DN <c>\,</c> to przecinek w zwykłej
    /// nazwie (<c>Oddziały\, IT</c>), więc przecinka szukamy tylko poza nim - inaczej taki
    /// katalog zostałby ucięty w połowie.
    /// </summary>
    internal static string? Container(string? dn)
    {
        // Example: "CN=SRV1,OU=Servers,DC=corp,DC=local" gives "OU=Servers,DC=corp,DC=local"; a DN
        // with no unescaped comma gives null.
        if (string.IsNullOrWhiteSpace(dn)) return null;
        // Starting at 1 keeps dn[i - 1] in range.
        for (var i = 1; i < dn.Length; i++)
        {
            if (dn[i] == ',' && dn[i - 1] != '\\') return dn[(i + 1)..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Adresy IPv4 obiektu, bez adresów lokalnych łącza.
    /// </summary>
    private static List<string> Ipv4(JsonElement item, string name)
    {
        // A missing property, or one set to JSON null, gives an empty list.
        if (!TryGet(item, name, out var value)) return [];

        return (value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().Select(v =>
                    v.ValueKind == JsonValueKind.String ? v.GetString() : null)
                : (IEnumerable<string?>)[value.ValueKind == JsonValueKind.String ? value.GetString() : null])
               .SelectMany(t => (t ?? "").Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
               .Where(t => IPAddress.TryParse(t, out var a) && a.AddressFamily == AddressFamily.InterNetwork
                           && !t.StartsWith("169.254.", StringComparison.Ordinal))
               .Distinct()
               .ToList();
    }

    private static bool TryGet(JsonElement item, string name, out JsonElement value)
    {
        value = default;
        // Arrays, strings and other non-object items never have properties.
        if (item.ValueKind != JsonValueKind.Object) return false;
        foreach (var p in item.EnumerateObject())
        {
            // The first property matching case-insensitively wins, and a JSON null is reported as
            // absent.
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return value.ValueKind != JsonValueKind.Null;
            }
        }
        return false;
    }

    /// <summary>
    /// Empty strings become null; numbers and booleans come back as their raw JSON text, such as
    /// "true" or "2".
    /// </summary>
    private static string? Str(JsonElement item, string name) =>
        TryGet(item, name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() is { Length: > 0 } s ? s : null,
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => null,
        } : null;

    /// <summary>
    /// String values are accepted too; bool.TryParse ignores case, so "False" gives false and "no"
    /// gives null.
    /// </summary>
    private static bool? Bool(JsonElement item, string name) =>
        TryGet(item, name, out var v) ? v.ValueKind switch
        {
            JsonValueKind.True  => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(v.GetString(), out var b) => b,
            _ => null,
        } : null;

    /// <summary>
    /// Datę zdalny PowerShell podaje w formacie <c>o</c>; czas UTC trafia na ekran jako czas lokalny.
    /// </summary>
    private static DateTime? Date(JsonElement item, string name)
    {
        // RoundtripKind makes a trailing "Z" parse as Utc, which is then shown in local time;
        // other values are returned with the kind they parsed to.
        if (Str(item, name) is not { } text || !DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var value)) return null;
        return value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
    }
}
