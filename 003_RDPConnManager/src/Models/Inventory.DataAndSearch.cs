using System.Text.Json;
using System.Text.Json.Serialization;
using RDPConnManager.Localization;

namespace RDPConnManager.Models;

/// <summary>
/// One agent <c>--inventory</c> snapshot: system, hardware, disks, network
/// adapters, installed programs and backups. Re-serialises to the shape the
/// agent emits.
/// </summary>
public sealed class InventoryData
{
    public string? ComputerName { get; set; }
    public string? Domain { get; set; }
    public string? Os { get; set; }
    public string? OsVersion { get; set; }
    public string? OsBuild { get; set; }
    /// <summary>Update Build Revision, the counter after the build ("7291" of "10.0.19045.7291").</summary>
    public string? OsUbr { get; set; }
    /// <summary>Release version, "23H2" or "24H2".</summary>
    public string? OsDisplayVersion { get; set; }
    public string? Architecture { get; set; }
    public string? LastBoot { get; set; }
    public string? InstallDate { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? Cpu { get; set; }
    public int? CpuCores { get; set; }
    public int? CpuLogical { get; set; }
    public double? RamGb { get; set; }
    public double? FreeRamGb { get; set; }
    public List<RemoteDisk> Disks { get; set; } = new();
    public List<InventoryNetwork> Network { get; set; } = new();
    public List<InventoryProgram> Programs { get; set; } = new();
    public List<InventoryBackup> Backups { get; set; } = new();
    /// <summary>UTC, written by the agent ("2026-07-19T08:31:44Z").</summary>
    public string? CollectedAt { get; set; }
    /// <summary>True when the agent also captured backup jobs, the last results and storages.</summary>
    public bool BackupsChecked { get; set; }
    /// <summary>Set when BackupsChecked is true but collection failed (and nothing was captured).</summary>
    public string? BackupError { get; set; }

    /// <summary>
    /// Builds the typed shape from the inventory JSON; empty or malformed input
    /// gives an empty object.
    /// </summary>
    public static InventoryData Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return new InventoryData();
        }

        try
        {
            // Only the first item is used, so a report holding several snapshots yields the first
            // one; a non-object item gives an empty snapshot.
            var e = RemoteToolsParser.Items(json).FirstOrDefault();
            return e.ValueKind == JsonValueKind.Object ? FromElement(e) : new InventoryData();
        }
        catch (JsonException)
        {
            return new InventoryData();
        }
    }

    static InventoryData FromElement(JsonElement e) => new()
    {
        ComputerName = Trim(e, nameof(ComputerName)),
        Domain = Trim(e, nameof(Domain)),
        Os = Trim(e, nameof(Os)),
        OsVersion = Trim(e, nameof(OsVersion)),
        OsBuild = Trim(e, nameof(OsBuild)),
        OsUbr = Trim(e, nameof(OsUbr)),
        OsDisplayVersion = Trim(e, nameof(OsDisplayVersion)),
        Architecture = Trim(e, nameof(Architecture)),
        LastBoot = Trim(e, nameof(LastBoot)),
        InstallDate = Trim(e, nameof(InstallDate)),
        Manufacturer = Trim(e, nameof(Manufacturer)),
        Model = Trim(e, nameof(Model)),
        SerialNumber = Trim(e, nameof(SerialNumber)),
        Cpu = Trim(e, nameof(Cpu)),
        CpuCores = (int?)RemoteToolsParser.Num(e, nameof(CpuCores)),
        CpuLogical = (int?)RemoteToolsParser.Num(e, nameof(CpuLogical)),
        RamGb = RemoteToolsParser.Num(e, nameof(RamGb)),
        FreeRamGb = RemoteToolsParser.Num(e, nameof(FreeRamGb)),
        CollectedAt = Trim(e, nameof(CollectedAt)),
        Disks = RemoteToolsParser.TryGet(e, nameof(Disks), out var disks)
            ? Elements(disks).Select(RemoteToolsParser.Disk).Where(d => d.Name.Length > 0).ToList()
            : new(),
        Network = RemoteToolsParser.TryGet(e, nameof(Network), out var adapters)
            ? Elements(adapters).Select(n => new InventoryNetwork
            {
                Name = RemoteToolsParser.Str(n, nameof(InventoryNetwork.Name)),
                Mac = RemoteToolsParser.Str(n, nameof(InventoryNetwork.Mac)),
                Ip = Strings(n, nameof(InventoryNetwork.Ip)),
                Subnet = Strings(n, nameof(InventoryNetwork.Subnet)),
                Gateway = Strings(n, nameof(InventoryNetwork.Gateway)),
            }).ToList()
            : new(),
        Programs = RemoteToolsParser.TryGet(e, nameof(Programs), out var programs)
            ? Elements(programs).Select(p => new InventoryProgram
            {
                Name = (RemoteToolsParser.Str(p, nameof(InventoryProgram.Name)) ?? "").Trim(),
                Version = RemoteToolsParser.Str(p, nameof(InventoryProgram.Version))?.Trim(),
                Publisher = RemoteToolsParser.Str(p, nameof(InventoryProgram.Publisher))?.Trim(),
                InstallDate = RemoteToolsParser.Str(p, nameof(InventoryProgram.InstallDate)),
                Bits = (int?)RemoteToolsParser.Num(p, nameof(InventoryProgram.Bits)),
            }).Where(p => p.Name.Length > 0).ToList()
            : new(),
        Backups = RemoteToolsParser.TryGet(e, nameof(Backups), out var backups)
            ? BackupHealth.FromJson(backups)
            : new(),
        BackupsChecked = RemoteToolsParser.TryGet(e, nameof(BackupsChecked), out var checkedFlag)
                         && checkedFlag.ValueKind == JsonValueKind.True,
        BackupError = Trim(e, nameof(BackupError)),
    };

    /// <summary>The element, or its array items; the agent emits a bare array for several adapters and a single value for one.</summary>
    static IEnumerable<JsonElement> Elements(JsonElement e) =>
        e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object)
            : e.ValueKind == JsonValueKind.Object
                ? new[] { e }
                : Array.Empty<JsonElement>();

    /// <summary>A value that is an array in one report and a bare string in another ("192.168.0.142" where it used to be ["192.168.0.142"]).</summary>
    static List<string> Strings(JsonElement e, string name)
    {
        if (!RemoteToolsParser.TryGet(e, name, out var v))
        {
            return new();
        }
        // Empty strings are dropped in both shapes, so a list never holds "".
        return v.ValueKind switch
        {
            JsonValueKind.Array => v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                .Select(x => x.GetString()).Where(s => s!.Length > 0).ToList()!,
            JsonValueKind.String => v.GetString() is { Length: > 0 } s ? new() { s } : new(),
            _ => new(),
        };
    }

    /// <summary>
    /// The same shape the agent emits, so what is sent to other nodes keeps every field.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, RemoteToolsParser.Json);

    // The OS name without the "Microsoft " prefix, plus the release version and
    // the full build that settles which exact release it is.
    [JsonIgnore]
    public string OsText
    {
        get
        {
            // Without an OS name nothing is shown, even if build fields are present.
            if (string.IsNullOrEmpty(Os))
            {
                return "";
            }
            // The UBR is appended only when a build is present, so "19045" with UBR "7291" gives
            // "19045.7291"; a UBR with no build is dropped.
            string? full = OsBuild is { } b
                ? (OsUbr is { Length: > 0 } r ? b + "." + r : b)
                : null;
            // Empty parts are dropped, so the parentheses appear only when a release version or
            // build exists, as in "Windows 11 Pro (23H2, 22631.4602)".
            var build = new[] { OsDisplayVersion, full }.Where(p => !string.IsNullOrEmpty(p)).ToList();
            return build.Count > 0
                ? $"{Os.Replace("Microsoft ", "")} ({string.Join(", ", build)})"
                : Os.Replace("Microsoft ", "");
        }
    }

    [JsonIgnore]
    public DateTime? LastBootLocal => ParseDate(LastBoot);

    /// <summary>The partition with the lowest free-space share.</summary>
    [JsonIgnore]
    public RemoteDisk? WorstDisk => Disks.Where(d => d.SizeGb > 0).OrderBy(d => d.FreePercent).FirstOrDefault();

    [JsonIgnore]
    public bool LowDisk => Disks.Any(d => d.IsLow);

    /// <summary>Disk bar in report order: "C: 12.4 GB (31%), D: 200.0 GB (84%)".</summary>
    [JsonIgnore]
    public string FreeSpaceText => string.Join(", ", Disks.Where(d => d.SizeGb > 0)
        .Select(d => $"{d.Name} {d.FreeGb:0.#} GB ({d.FreePercent:0}%)"));

    /// <summary>Comarch ERP installations, recognised by name and publisher out of the program list. The agent recognises nothing, so the rule lives here.</summary>
    [JsonIgnore]
    public List<InventoryErp> ErpProducts => Programs
        .Select(ErpOf).OfType<InventoryErp>()
        .GroupBy(p => (p.Product, p.Version)).Select(g => g.First())
        .OrderBy(p => p.Product).ThenBy(p => p.Version).ToList();

    [JsonIgnore]
    public string ErpText => string.Join(", ", ErpProducts.Select(p => p.Version is { Length: > 0 } v ? $"{p.Product} {v}" : p.Product));

    public static InventoryErp? ErpOf(InventoryProgram program)
    {
        var name = program.Name;
        // A program is only considered when "Comarch" or "CDN" is in its name or "Comarch" in its
        // publisher; anything else returns null before the product patterns run.
        if (!name.Contains("Comarch", StringComparison.OrdinalIgnoreCase)
            && !name.Contains("CDN", StringComparison.OrdinalIgnoreCase)
            && program.Publisher?.Contains("Comarch", StringComparison.OrdinalIgnoreCase) != true)
        {
            return null;
        }
        string? product = null;
        // ERP XL is tested before Optima, so a name that matches both is reported as ERP XL.
        if (System.Text.RegularExpressions.Regex.IsMatch(name, @"\b(ERP\s+XL|CDN\s+XL)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            product = "Comarch ERP XL";
        }
        else if (System.Text.RegularExpressions.Regex.IsMatch(name, "(Optima|OPT!MA)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            product = "Comarch ERP Optima";
        }
        // A Comarch program that is neither XL nor Optima is not an ERP product and gives null.
        if (product is null)
        {
            return null;
        }
        // The registry version; when missing, the first group (a year or a dotted version) out of the program name.
        var version = program.Version is { Length: > 0 } v ? v
            : System.Text.RegularExpressions.Regex.Match(name, @"\d{4}(\.\d+)+|\d+(\.\d+){1,3}").Value;
        return new InventoryErp(product, name, string.IsNullOrEmpty(version) ? null : version);
    }

    /// <summary>
    /// The MAC address and its directed broadcast for Wake on LAN. Targeted first
    /// (the adapter that owns that address), then an adapter with a gateway,
    /// then the first adapter with a MAC.
    /// </summary>
    public (string? Mac, string? Broadcast) MacFor(string host)
    {
        // Only adapters whose MAC normalises are considered, so an adapter with a missing or
        // malformed MAC is never chosen even when it owns the host address.
        var answering = Network.Where(n => WakeOnLan.NormalizeMac(n.Mac) is not null).ToList();
        // The host is matched against the adapter's address list ignoring case, so a host name or
        // address given with surrounding spaces still selects its own adapter.
        var adapter = answering.FirstOrDefault(n => host is not null && n.Ip.Contains(host.Trim(), StringComparer.OrdinalIgnoreCase))
                      ?? answering.FirstOrDefault(n => n.Gateway.Count > 0)
                      ?? answering.FirstOrDefault();
        if (adapter is null)
        {
            return (null, null);
        }
        // IPv6 entries are skipped because a directed broadcast exists only for IPv4; the index is
        // kept so the matching subnet can be picked.
        var ipv4 = adapter.Ip.Select((ip, i) => (ip, i)).FirstOrDefault(x =>
            System.Net.IPAddress.TryParse(x.ip, out var a) && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        // Subnet masks are matched to addresses by position, so the mask taken is the one at the
        // same index as the first IPv4 address; a shorter Subnet list leaves it null.
        var subnet = ipv4.ip is not null && ipv4.i < adapter.Subnet.Count ? adapter.Subnet[ipv4.i] : null;
        return (WakeOnLan.NormalizeMac(adapter.Mac), WakeOnLan.DirectedBroadcast(ipv4.ip, subnet));
    }

    // The agent stamps UTC ("2026-07-19T08:31:44Z"); the rest of the program
    // speaks local time, so parse with RoundtripKind and convert UTC stamps.
    public static DateTime? ParseDate(string? text) =>
        DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var d)
            ? d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d
            : null;

    // A value is stored trimmed or not at all, so forms and rows never carry
    // stray whitespace from the host string.
    static string? Trim(JsonElement e, string name) =>
        RemoteToolsParser.Str(e, name) is { Length: > 0 } s ? s.Trim() : null;
}

/// <summary>One program that holds the search (name or publisher), in the node.</summary>
public sealed record InventoryHit(string NodeId, string NodeName, string Path,
    string? Program, string? Version, string? Publisher, string? CollectedAt);

/// <summary>
/// Fleet-wide search of the installed software: every persisted inventory
/// snapshot, filtered by program name or publisher (substring, any case) and an
/// optional version prefix.
/// </summary>
public static class InventorySearch
{
    public const int MaxHits = 5000;

    /// <summary>
    /// <paramref name="describe"/> yields node name and tree path for a node id:
    /// null for nodes that are to be skipped.
    /// </summary>
    public static List<InventoryHit> Search(IEnumerable<InventoryRecord> records,
        string program, string? version, Func<string, (string Name, string Path)?> describe)
    {
        program = program.Trim();
        version = version?.Trim();
        // A search term under two characters, after trimming, returns nothing so a single letter
        // does not match most of the fleet.
        if (program.Length < 2)
        {
            return new();
        }
        var hits = new List<InventoryHit>();
        foreach (var record in records)
        {
            // Nodes that describe returns null for are skipped before their snapshot is read.
            if (describe(record.NodeId) is not { } node)
            {
                continue;
            }
            foreach (var p in record.Data().Programs)
            {
                if (!p.Name.Contains(program, StringComparison.CurrentCultureIgnoreCase)
                    && p.Publisher?.Contains(program, StringComparison.CurrentCultureIgnoreCase) != true)
                {
                    continue;
                }
                // The version filter is a prefix match, so "2024" finds "2024.1" and "2024.2"; a
                // program with no version never passes a non-empty filter.
                if (!string.IsNullOrEmpty(version)
                    && !(p.Version ?? "").StartsWith(version, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                hits.Add(new InventoryHit(record.NodeId, node.Name, node.Path, p.Name, p.Version,
                    p.Publisher, record.CollectedAt));
                // The cap returns early, before sorting, so a capped result keeps record order and
                // may stop partway through a node's programs rather than holding the first 5000
                // hits in sorted order.
                if (hits.Count >= MaxHits)
                {
                    return hits;
                }
            }
        }
        // Results are ordered by program name ignoring case, then version and node name as ordinal
        // strings, so "10.0" sorts before "9.0".
        return hits.OrderBy(h => h.Program, StringComparer.CurrentCultureIgnoreCase)
                   .ThenBy(h => h.Version).ThenBy(h => h.NodeName).ToList();
    }

    /// <summary>Semicolon-separated, with the localised header line.</summary>
    public static string ToCsv(IEnumerable<InventoryHit> hits)
    {
        const char d = ';';
        var lines = new List<string>
        {
            L.T("core.remoteTools.inventoryCsvHeader"),
        };
        lines.AddRange(hits.Select(h => string.Join(d, new[]
        {
            Csv(h.NodeName), Csv(h.Path), Csv(h.Program), Csv(h.Version), Csv(h.Publisher),
            Csv(InventoryData.ParseDate(h.CollectedAt)?.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? h.CollectedAt),
        })));
        // Every line, including the last, ends with CRLF.
        return string.Join("\r\n", lines) + "\r\n";
    }

    // Cells use the semicolon separator.
    internal static string Csv(string? value) => CsvText.Cell(value, ';');
}
