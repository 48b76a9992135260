using System.Net;

namespace RDPConnManager.Link;

/// <summary>The public (egress) address a tunnel's far end expects to see the gateway come from.</summary>
public static class EgressAddress
{
    /// <summary>
    /// Whether <paramref name="publicIp"/> satisfies <paramref name="required"/>: one address or
    /// CIDR range, or several separated by commas or spaces. Null when nothing is required or the
    /// public address is unknown, so nothing can be said.
    /// </summary>
    public static bool? Matches(string? required, string? publicIp)
    {
        if (string.IsNullOrWhiteSpace(required) || !IPAddress.TryParse(publicIp?.Trim(), out var address))
            return null;
        foreach (var item in required.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (IPNetwork.TryParse(item, out var network) ? network.Contains(address)
                : IPAddress.TryParse(item, out var single) && single.Equals(address))
                return true;
        }
        return false;
    }
}
