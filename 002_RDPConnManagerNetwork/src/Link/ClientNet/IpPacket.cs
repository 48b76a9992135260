using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace RDPConnManager.Link.ClientNet;

/// <summary>The IPv4 header fields the packet router needs; addresses are numbers in network order (10.0.0.1 = 0x0A000001).</summary>
public static class IpPacket
{
    private const int MinHeader = 20;

    /// <summary>Reads source, destination and protocol of an IPv4 packet; false for anything else or a truncated header.</summary>
    public static bool TryParse(ReadOnlySpan<byte> packet, out uint source, out uint destination, out byte protocol)
    {
        source = destination = 0;
        protocol = 0;
        if (packet.Length < MinHeader || packet[0] >> 4 != 4) return false;
        var header = (packet[0] & 0x0F) * 4;
        var total = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        if (header < MinHeader || header > packet.Length || total < header || total > packet.Length) return false;
        protocol = packet[9];
        source = BinaryPrimitives.ReadUInt32BigEndian(packet[12..]);
        destination = BinaryPrimitives.ReadUInt32BigEndian(packet[16..]);
        return true;
    }

    /// <summary>An IPv4 address as a number in network order.</summary>
    public static uint ToUInt(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException(address.ToString(), nameof(address));
        Span<byte> bytes = stackalloc byte[4];
        address.TryWriteBytes(bytes, out _);
        return BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }
}
