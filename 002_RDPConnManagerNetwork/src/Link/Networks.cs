using System.Net;
using RDPConnManager.Link.ClientNet;

namespace RDPConnManager.Link;

/// <summary>IPv4 network lists as tunnels store them: route text and the server-assigned address map.</summary>
public static class Networks
{
    private static readonly char[] Separators = [',', ';', ' ', '\t', '\r', '\n'];

    /// <summary>True when the two networks share at least one address.</summary>
    public static bool Overlap(IPNetwork a, IPNetwork b) =>
        a.BaseAddress.AddressFamily == b.BaseAddress.AddressFamily
        && (a.Contains(b.BaseAddress) || b.Contains(a.BaseAddress));

    /// <summary>The IPv4 networks of a route list ("10.0.0.0/24, 192.168.1.0/24"); entries that do not parse are skipped.</summary>
    public static List<IPNetwork> Parse(string? text) =>
        (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries)
            .Select(ClientNetMap.ParseNetwork).OfType<IPNetwork>().Distinct().ToList();

    /// <summary>
    /// Translates a host given in a mapped network back to the client's real address, through an
    /// address map of "real=mapped" pairs. Anything outside the map comes back unchanged.
    /// </summary>
    public static string ToReal(string host, string? addressMap)
    {
        if (!IPAddress.TryParse(host, out var ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return host;
        foreach (var pair in (addressMap ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var sides = pair.Split('=');
            if (sides.Length != 2 || ClientNetMap.ParseNetwork(sides[0]) is not { } real
                || ClientNetMap.ParseNetwork(sides[1]) is not { } mapped)
                continue;
            // The pair is handed over reversed: the mapped network is the side the host lies in.
            if (ClientNetMap.ToMapped(ip, [(real, mapped)]) is { } back)
                return back.ToString();
        }
        return host;
    }
}
