using System.Net;

namespace RDPConnManager.Wpf.Services.Import;

/// <summary>
/// Porównywanie tego co odkryto z drzewem i tłumaczenie wyborów na węzły. Z toru UI
/// wyciągnięte właśnie po to, żeby dopasowanie i zakładanie połączeń dało się sprawdzić
/// bez WPF-a.
/// </summary>
public static class ServerImport
{
    /// <summary>
    /// Adres szukanego połączenia bez portu i protokołu. Połączenie to nie tylko zdalny pulpit -
    /// może być na przykład aplikacja z tego samego serwera - więc porównujemy tyle, ile się da.
    /// </summary>
    public static string HostOf(Models.ConnectionNode node)
    {
        var value = (node.Host ?? "").Trim();
        if (value.Length == 0) return "";
        // URL-form hosts are read with Uri; other values drop a trailing ":port" only when there
        // is exactly one colon, so IPv6 addresses stay whole.
        if (value.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return uri.Host.ToLowerInvariant();
        var colon = value.LastIndexOf(':');
        if (colon > 0 && value.IndexOf(':') == colon && int.TryParse(value[(colon + 1)..], out _))
            value = value[..colon];
        return value.TrimEnd('.').ToLowerInvariant();
    }

    public static bool IsIp(string text) => IPAddress.TryParse(text, out _);

    /// <summary>
    /// Nazwa komputera bez przyrostka domeny; adres IP zostaje bez zmian.
    /// </summary>
    public static string ShortName(string name)
    {
        var clean = name.Trim().TrimEnd('.');
        if (IsIp(clean)) return clean;
        var dot = clean.IndexOf('.');
        // An address like "srv1.firma.pl" gives "srv1"; a leading dot is left as is.
        return dot > 0 ? clean[..dot] : clean;
    }

    /// <summary>
    /// Adres połączenia: nazwa DNS, gdy się ją woli i jest znana, w przeciwnym razie
    /// pierwszy adres IP, potem nazwa DNS, a na końcu sama nazwa.
    /// </summary>
    public static string AddressFor(ImportCandidate candidate, bool preferDns) =>
        preferDns && !string.IsNullOrWhiteSpace(candidate.DnsName)
            ? candidate.DnsName!
            : candidate.Addresses.FirstOrDefault() ?? candidate.DnsName ?? candidate.Name;

    /// <summary>Proponowany protokół: pulpit, a gdzie go nie ma - coś, co jeszcze da się zdalnie obsłużyć.</summary>
    public static Models.ConnectionProtocol ProposeProtocol(ImportCandidate candidate)
    {
        var ports = candidate.Ports;
        // The order of checks sets the priority when several ports are open, e.g. 22 and 3389
        // together give RDP.
        if (ports.Contains(3389)) return Models.ConnectionProtocol.Rdp;
        if (ports.Contains(22))   return Models.ConnectionProtocol.Ssh;
        if (ports.Contains(443) || ports.Contains(80)) return Models.ConnectionProtocol.Web;
        if (ports.Contains(5900)) return Models.ConnectionProtocol.Vnc;

        // With no port data, only the OS text decides, and an unknown OS defaults to RDP.
        var os = candidate.Os ?? "";
        var linux = new[] { "linux", "ubuntu", "debian", "centos", "red hat", "rhel", "suse", "rocky",
                            "alma", "freebsd", "unix", "vmware esxi" };
        return linux.Any(u => os.Contains(u, StringComparison.OrdinalIgnoreCase))
            ? Models.ConnectionProtocol.Ssh
            : Models.ConnectionProtocol.Rdp;
    }

    /// <summary>
    /// Czy połączenie odpowiada temu, co właśnie odkryto - po adresie, a gdy go brak, po nazwie.
    /// Po samej krótkiej nazwie kandydata dopasowujemy tylko wtedy, gdy host nie ma domeny
    /// albo kandydat nie ma nazwy DNS.
    /// </summary>
    public static bool SameHost(string host, ImportCandidate candidate)
    {
        if (host.Length == 0) return false;

        // An address or full DNS name match wins first; an IP host never falls through to name
        // matching.
        if (candidate.Addresses.Any(a => string.Equals(a, host, StringComparison.OrdinalIgnoreCase))) return true;
        if (!string.IsNullOrWhiteSpace(candidate.DnsName)
            && string.Equals(candidate.DnsName.TrimEnd('.'), host, StringComparison.OrdinalIgnoreCase)) return true;
        if (IsIp(host)) return false;

        var key = ShortName(host);
        // A short-name match requires the host to have no domain or, on the candidate name, the
        // candidate to have no DNS name, so "srv1.a.pl" does not match another domain's "srv1".
        return (host.IndexOf('.') < 0 && !string.IsNullOrWhiteSpace(candidate.DnsName)
                && string.Equals(ShortName(candidate.DnsName), key, StringComparison.OrdinalIgnoreCase))
            || (!IsIp(candidate.Name)
                && string.Equals(ShortName(candidate.Name), key, StringComparison.OrdinalIgnoreCase)
                && (host.IndexOf('.') < 0 || string.IsNullOrWhiteSpace(candidate.DnsName)));
    }

    /// <summary>
    /// Porównuje odkryte hosty z drzewem i oznacza je jako istniejące, zmienione, nowe
    /// albo brakujące.
    /// </summary>
    public static List<ImportMatch> Match(ImportList list, IEnumerable<Models.ConnectionNode> existing, bool preferDns)
    {
        // Folders and locked connections never take part, so locked entries are neither matched
        // nor reported missing.
        var nodes = existing.Where(n => !n.IsFolder && !n.Locked).ToList();
        // Hosts are normalized once per node instead of for every candidate.
        var hosts = nodes.ToDictionary(n => n.Id, HostOf);
        var used  = new HashSet<string>();
        var matches = new List<ImportMatch>();

        foreach (var candidate in list.Items)
        {
            var protocol = ProposeProtocol(candidate);
            var address  = AddressFor(candidate, preferDns);

            // 1. Po adresie.
            var byHost = nodes.FirstOrDefault(n => SameHost(hosts[n.Id], candidate));
            if (byHost != null)
            {
                used.Add(byHost.Id);
                matches.Add(new ImportMatch(ImportStatus.Exists, candidate, byHost, address, protocol));
                continue;
            }

            // 2. Po kluczu z poprzedniego importu - na wypadek gdy host zmienił adres.
            var byKey = nodes.FirstOrDefault(n => !used.Contains(n.Id)
                                                  && n.Settings.ImportSource == list.SourceKey
                                                  && string.Equals(n.Settings.ImportKey, candidate.Key,
                                                                   StringComparison.OrdinalIgnoreCase));

            // 3. Po nazwie - dla połączeń założonych ręcznie.
            var node = byKey ?? nodes.FirstOrDefault(n => !used.Contains(n.Id)
                                                          && (string.Equals(n.Name.Trim(), candidate.Name,
                                                                            StringComparison.OrdinalIgnoreCase)
                                                              || (!string.IsNullOrWhiteSpace(candidate.DnsName)
                                                                  && string.Equals(n.Name.Trim(), candidate.DnsName,
                                                                                   StringComparison.OrdinalIgnoreCase))));
            if (node != null)
            {
                used.Add(node.Id);
                // The host no longer matches by address: a key match has moved, and so has a name match
                // stored by IP, which is not among the candidate's addresses.
                var moved = byKey != null || IsIp(hosts[node.Id]);
                matches.Add(new ImportMatch(moved ? ImportStatus.AddressChanged : ImportStatus.Exists,
                                            candidate, node, address, node.Settings.Protocol));
            }
            else
            {
                matches.Add(new ImportMatch(ImportStatus.New, candidate, null, address, protocol));
            }
        }

        // 4. Zniknęło z odkrycia - ale zostaje na liście, decyzja należy do użytkownika.
        var keys = list.Items.Select(i => i.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only connections created by this same source are reported missing; manually created ones
        // never are.
        foreach (var node in nodes.Where(n => n.Settings.ImportSource == list.SourceKey && !used.Contains(n.Id)
                                              && (n.Settings.ImportKey == null || !keys.Contains(n.Settings.ImportKey)))
                                   .OrderBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            matches.Add(new ImportMatch(ImportStatus.Missing, null, node, HostOf(node), node.Settings.Protocol));
        }
        return matches;
    }

    public static Models.ConnectionNode NewFolder(string? parentId, string name) =>
        new() { Kind = Models.NodeKind.Folder, ParentId = parentId, Name = name.Trim() };

    /// <summary>Nowe połączenie z odkrytego hosta.</summary>
    public static Models.ConnectionNode NewConnection(ImportMatch match, ImportList list, string? parentId,
                                                      string? credentialId, DateTime now)
    {
        var candidate = match.Candidate ?? throw new ArgumentException("Brak kandydata.", nameof(match));
        // With no address in the match, the DNS name is preferred.
        var address = match.Address ?? AddressFor(candidate, true);
        var protocol = match.Protocol;
        var (host, port) = protocol switch
        {
            Models.ConnectionProtocol.Ssh => (address, 22),
            Models.ConnectionProtocol.Vnc => (address, 5900),
            Models.ConnectionProtocol.Web => candidate.Ports.Contains(443) || !candidate.Ports.Contains(80)
                                                 ? ("https://" + address, 443) : ("http://" + address, 80),
            _ => (address, 3389),
        };
        var settings = new Models.RdpSettings
        {
            Protocol       = protocol,
            CredentialId   = string.IsNullOrEmpty(credentialId) ? null : credentialId,
            ImportSource   = list.SourceKey,
            ImportKey      = candidate.Key,
        };

        return new Models.ConnectionNode
        {
            Kind               = Models.NodeKind.Connection,
            ParentId           = parentId,
            Name               = candidate.Name,
            Host               = host,
            Port               = port,
            InheritCredentials = string.IsNullOrEmpty(credentialId),
            Settings           = settings,
            Notes              = ImportTexts.Note(ImportTexts.SourceName(list.Kind),
                                                  list.SourceKey[(list.SourceKey.IndexOf(':') + 1)..], now,
                                                  candidate.Os, candidate.Details),
        };
    }

    /// <summary>
    /// Kopia połączenia z wymienionym adresem. Protokół, poświadczenia i pozostałe
    /// ustawienia zostają - import nie zmienia sposobu łączenia.
    /// </summary>
    public static Models.ConnectionNode WithAddress(Models.ConnectionNode node, string address,
                                                    ImportList list, string? key)
    {
        var copy = node.Copy();
        copy.Host = ReplaceHost(node.Host, address);
        copy.Settings.ImportSource = list.SourceKey;
        copy.Settings.ImportKey    = key;
        // SyncJson runs after Host and settings change so the copy's stored form matches them.
        copy.SyncJson();
        return copy;
    }

    public static string ReplaceHost(string? current, string address)
    {
        var value = (current ?? "").Trim();
        if (value.Contains("://", StringComparison.Ordinal) && Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return new UriBuilder(uri) { Host = address }.Uri.ToString().TrimEnd('/');
        var colon = value.LastIndexOf(':');
        // A single-colon port is kept with the new address, e.g. "old:3390" becomes "new:3390".
        return colon > 0 && value.IndexOf(':') == colon && int.TryParse(value[(colon + 1)..], out var port)
            ? address + ":" + port.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : address;
    }
}
