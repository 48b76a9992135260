namespace RDPConnManager.Models;

/// <summary>One gateway's reachability as seen from this host.</summary>
/// <param name="Unsupported">Kind (a <see cref="KindKey"/> value) → why the host OS can't start those. Omitted when nothing is unsupported.</param>
public sealed record GatewayStatus(GatewayDefinition Gateway, bool Online, string Version, string Error,
    Dictionary<string, bool>? Programs = null,
    int Tunnels = 0, string? Uplink = null,
    Dictionary<string, bool>? Capabilities = null, Dictionary<string, string>? CapabilityNotes = null,
    Dictionary<string, string>? Unsupported = null,
    string? PublicIp = null, string? PublicIpCheckedAt = null, string? PublicIpError = null)
{
    /// <summary>The Unsupported kind for a VPN profile — null for the reserved types, which the host doesn't report on.</summary>
    public static string? KindKey(TunnelType type, string? protocol) => type switch
    {
        TunnelType.OpenConnect => "openconnect",
        TunnelType.FortiSsl => "openfortivpn",
        TunnelType.WireGuard => "wireguard",
        TunnelType.OpenVpn => "openvpn",
        TunnelType.Ipsec => protocol == "l2tp-psk" ? "l2tp" : "ipsec",
        TunnelType.Pptp => "pptp",
        TunnelType.Script => "script",
        _ => null
    };

    /// <summary>Why this host OS can't start that kind's profiles — null when it can, or when the host didn't say (<see cref="Unsupported"/>).</summary>
    public string? UnsupportedReason(TunnelType type, string? protocol)
        => KindKey(type, protocol) is { } kind && (Unsupported?.TryGetValue(kind, out var why) ?? false) ? why : null;
}
