/*
 * Builds Wake-on-LAN traffic from connection data. NormalizeMac turns a MAC in common separator
 * styles into upper-case dash form or null. MagicPacket uses it to reject bad input before
 * assembling the packet, and DirectedBroadcast works out the IPv4 subnet broadcast address that
 * the packet can be sent to.
 */
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace RDPConnManager.Models;

/// <summary>
/// Wake-on-LAN: MAC-Normalisierung, Magic Packet und gerichtete Broadcast-Adresse.
/// </summary>
public static class WakeOnLan
{
    /// <summary>Einheitliche Form "11-22-33-44-55-66"; sonst null.</summary>
    public static string? NormalizeMac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
            return null;

        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
        // Exactly twelve hex digits are required, and only space, dash, dot and colon may appear
        // between them; e.g. "aa:bb:cc:dd:ee:ff" and "aabb.ccdd.eeff" pass, while
        // "aa_bb_cc_dd_ee_ff" fails.
        if (hex.Length != 12 || mac.Count(c => !Uri.IsHexDigit(c) && c is not (' ' or '-' or '.' or ':')) > 0)
            return null;
        // Hardware-Adressen ohne Wert.
        if (hex.All(c => c == '0') || hex.All(c => c is 'F' or 'f'))
            return null;

        return string.Join("-", Enumerable.Range(0, 6)
            .Select(i => hex.Substring(i * 2, 2).ToUpperInvariant()));
    }

    /// <summary>6×FF gefolgt von 16× MAC.</summary>
    public static byte[] MagicPacket(string mac)
    {
        var normalized = NormalizeMac(mac)
            ?? throw new ArgumentException(L.T("core.remoteTools.badMac"));
        var hex = normalized.Split('-').Select(h => byte.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();

        // Six sync bytes plus 16 copies of the six-byte MAC give 102 bytes.
        var packet = new byte[6 + 16 * 6];
        for (var i = 0; i < 6; i++)
            packet[i] = 0xFF;
        for (var repeat = 0; repeat < 16; repeat++)
            Array.Copy(hex, 0, packet, 6 + repeat * 6, 6);
        return packet;
    }

    /// <summary>
    /// Gerichtete Broadcast-Adresse aus IPv4-Adresse und Subnetzmaske; sonst null.
    /// </summary>
    public static string? DirectedBroadcast(string ip, string mask)
    {
        if (!IPAddress.TryParse(ip, out var address)
            || !IPAddress.TryParse(mask, out var submask)
            || address.AddressFamily != AddressFamily.InterNetwork
            || submask.AddressFamily != AddressFamily.InterNetwork)
        {
            return null;
        }

        var a = address.GetAddressBytes();
        var m = submask.GetAddressBytes();
        var b = Enumerable.Range(0, 4).Select(i => (byte)(a[i] | ~m[i])).ToArray();
        return new IPAddress(b).ToString();
    }
}
