using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace RDPConnManager.Security;

/// <summary>
/// ADR-3 target validation for CrowdSec decisions. A decision is a block-producing action, so a value
/// that can match more traffic than intended is an operational incident.
/// </summary>
public static partial class CrowdSecTargets
{
    /// <summary>
    /// Narrowest accepted range sizes. An IPv4 /16 covers 65,536 addresses, and anything wider is
    /// rejected as rangeTooWide.
    /// </summary>
    public const int MinPrefixV4 = 16;
    public const int MinPrefixV6 = 48;

    [GeneratedRegex(@"^\d{1,3}(\.\d{1,3}){3}$")]
    private static partial Regex DottedV4();

    /// <summary>
    /// Validates <paramref name="input"/> as a single IP (<c>Scope=Ip</c>) or a CIDR range
    /// (<c>Scope=Range</c>) and returns its canonical text: host bits are masked off, so the stored value
    /// is deterministic.
    /// </summary>
    /// <param name="errorKey">The <c>core.</c> resource key describing the rejection (null when valid).</param>
    public static bool TryParse(string input, out string value, out bool isRange, out string? errorKey)
    {
        value = "";
        isRange = false;
        // This default key goes with every early false return below. Only the local and too-wide
        // checks replace it.
        errorKey = "core.crowdSec.invalidAddress";
        var text = input?.Trim() ?? "";
        // '%' rejects IPv6 zone ids, because a scoped address cannot be stored as a portable block
        // value.
        if (text.Length is 0 or > 64 || text.Contains('%'))
            return false;

        int? prefix = null;
        var slash = text.IndexOf('/');
        if (slash >= 0)
        {
            // NumberStyles.None refuses a sign, whitespace and separators, so "/+8" and "/ 8" are
            // invalid.
            if (!int.TryParse(text[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var p))
                return false;
            prefix = p;
            text = text[..slash];
        }

        if (!TryAddress(text, out var address))
            return false;

        var maxPrefix = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        if (prefix is < 0 || prefix > maxPrefix)
            return false;

        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any)
            || address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.Broadcast))
        {
            errorKey = "core.crowdSec.localAddress";
            return false;
        }

        if (prefix is null || prefix == maxPrefix)
        {
            value = address.ToString();
            errorKey = null;
            return true;
        }

        var minPrefix = maxPrefix == 32 ? MinPrefixV4 : MinPrefixV6;
        if (prefix < minPrefix)
        {
            errorKey = "core.crowdSec.rangeTooWide";
            return false;
        }

        value = $"{Mask(address, prefix.Value)}/{prefix}";
        isRange = true;
        errorKey = null;
        return true;
    }

    /// <summary>True when a watched decision value (single IP, IPv4 alias or CIDR) covers the given IP.</summary>
    public static bool Covers(string value, IPAddress ip)
    {
        // Unwrapping a mapped address lets it match the IPv4 values that TryParse stores.
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        var slash = value.IndexOf('/');
        if (slash < 0)
            return IPAddress.TryParse(value, out var single) && single.Equals(ip);

        if (!IPAddress.TryParse(value[..slash], out var network)
            || !int.TryParse(value[(slash + 1)..], CultureInfo.InvariantCulture, out var prefix)
            || network.AddressFamily != ip.AddressFamily)
            return false;

        return Mask(ip, prefix).Equals(Mask(network, prefix));
    }

    /// <summary>
    /// Accepts IPv6 text (IPv4-mapped addresses are unwrapped to IPv4) and strict dotted-quad IPv4 text.
    /// The dotted-quad check keeps out the shorthand IPv4 forms that
    /// <see cref="IPAddress.TryParse(string?, out IPAddress)"/> would otherwise accept.
    /// </summary>
    private static bool TryAddress(string text, out IPAddress address)
    {
        address = IPAddress.None;
        if (text.Contains(':'))
        {
            if (!IPAddress.TryParse(text, out var ipv6) || ipv6.AddressFamily != AddressFamily.InterNetworkV6)
                return false;

            address = ipv6.IsIPv4MappedToIPv6 ? ipv6.MapToIPv4() : ipv6;
            return true;
        }

        if (!DottedV4().IsMatch(text) || !IPAddress.TryParse(text, out var ipv4))
            return false;

        address = ipv4;
        return true;
    }

    private static IPAddress Mask(IPAddress address, int prefix)
    {
        var bytes = address.GetAddressBytes();
        for (var i = 0; i < bytes.Length; i++)
        {
            // Each byte keeps between 0 and 8 of its leading bits. With prefix 20, byte 2 keeps 4
            // bits (mask 0xF0). When bits is 0, 0xFF << 8 is 0xFF00, and the byte cast drops that
            // to 0.
            var bits = Math.Clamp(prefix - i * 8, 0, 8);
            bytes[i] &= (byte)(0xFF << (8 - bits));
        }
        return new IPAddress(bytes);
    }
}
