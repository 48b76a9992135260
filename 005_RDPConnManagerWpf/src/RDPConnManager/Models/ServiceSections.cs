namespace RDPConnManager.Models;

/// <summary>
/// The manager console section a server check belongs to, read from its category and name:
/// "vpn", "gateways", "backups", "logs", "crowdsec", "client-errors", "security-task", or
/// "services" for the rest.
/// </summary>
public static class ServiceSections
{
    private static readonly (string Section, string[] Words)[] Map =
    [
        ("client-errors", ["client error", "błędy klient", "błędy program"]),
        ("security-task", ["security task", "zadanie bezpiecz"]),
        ("crowdsec", ["crowdsec"]),
        ("backups", ["backup", "kopi"]),
        ("gateways", ["gateway", "bram"]),
        ("vpn", ["vpn", "tunnel", "tunel", "wireguard"]),
        ("logs", ["log", "siem"]),
    ];

    public static string Of(ServiceCheck check)
    {
        string text = $"{check.Category} {check.Name}".ToLowerInvariant();
        foreach (var (section, words) in Map)
            if (words.Any(text.Contains)) return section;
        return "services";
    }
}
