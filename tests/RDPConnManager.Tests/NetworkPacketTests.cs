using System.Net;
using RDPConnManager.Link;
using RDPConnManager.Link.ClientNet;
using RDPConnManager.Network;

namespace RDPConnManager.Tests;

public class NetworkPacketTests
{
    [Fact]
    public void BatchCarriesPacketsInOrderAndRefusesWhatDoesNotFit()
    {
        var writer = new PacketBatchWriter(64);
        Assert.True(writer.TryAdd(Packets.Ip("10.0.0.1", "10.0.0.2")));
        Assert.True(writer.TryAdd(Packets.Ip("10.0.0.3", "10.0.0.4", 4)));
        var before = writer.Written.ToArray();
        // 2 + 20 + 2 + 24 = 48 bytes used; another 22-byte entry would pass 64.
        Assert.False(writer.TryAdd(Packets.Ip("10.0.0.5", "10.0.0.6")));
        Assert.Equal(2, writer.Count);
        // A refused add leaves the bytes already written unchanged.
        Assert.Equal(before, writer.Written.ToArray());

        var sources = new List<string>();
        Assert.True(PacketBatch.Decode(writer.Written.Span, packet =>
        {
            Assert.True(IpPacket.TryParse(packet, out var source, out _, out var protocol));
            // Packets.Ip builds UDP packets, protocol 17.
            Assert.Equal(17, protocol);
            sources.Add(source.ToString("X8"));
        }));
        Assert.Equal(["0A000001", "0A000003"], sources);

        writer.Reset();
        Assert.Equal(0, writer.Count);
        Assert.True(writer.Written.IsEmpty);
    }

    [Fact]
    public void MalformedBatchesAndPacketsAreRefused()
    {
        var writer = new PacketBatchWriter();
        writer.TryAdd(Packets.Ip("10.0.0.1", "10.0.0.2"));
        var batch = writer.Written.ToArray();
        var seen = 0;
        // One byte short of the last packet fails the whole batch.
        Assert.False(PacketBatch.Decode(batch.AsSpan(0, batch.Length - 1), _ => seen++));
        // A single byte cannot hold the 2-byte length prefix.
        Assert.False(PacketBatch.Decode(new byte[] { 0 }, _ => seen++));
        // No packet is handed out from a batch that fails to decode.
        Assert.Equal(0, seen);

        var ipv6 = Packets.Ip("10.0.0.1", "10.0.0.2");
        // A first byte of 0x60 sets the version to 6.
        ipv6[0] = 0x60;
        // The header claims 28 bytes, but only 24 are present.
        var truncated = Packets.Ip("10.0.0.1", "10.0.0.2", 8)[..24];
        Assert.False(IpPacket.TryParse(ipv6, out _, out _, out _));
        Assert.False(IpPacket.TryParse(truncated, out _, out _, out _));
        // Nineteen bytes is one short of the 20-byte minimum header.
        Assert.False(IpPacket.TryParse(new byte[19], out _, out _, out _));
        Assert.Throws<ArgumentException>(() => IpPacket.ToUInt(IPAddress.IPv6Loopback));
    }

    [Fact]
    public void NetworksParseAsNormalizedIpv4Only()
    {
        // Whitespace is trimmed and host bits are cleared.
        Assert.Equal(IPNetwork.Parse("10.1.2.0/24"), ClientNetMap.ParseNetwork(" 10.1.2.3/24 "));
        // A bare address becomes a /32.
        Assert.Equal(IPNetwork.Parse("10.0.0.5/32"), ClientNetMap.ParseNetwork("10.0.0.5"));
        Assert.Null(ClientNetMap.ParseNetwork("fe80::/64"));
        Assert.Null(ClientNetMap.ParseNetwork("10.0.0.0/33"));
        Assert.Null(ClientNetMap.ParseNetwork(null));

        // Commas, semicolons and spaces all separate entries. Junk is skipped, host bits are
        // cleared and the repeated network appears once.
        Assert.Equal([IPNetwork.Parse("10.0.0.0/24"), IPNetwork.Parse("192.168.1.0/24")],
            Networks.Parse("10.0.0.0/24, junk;192.168.1.7/24 10.0.0.0/24"));
        Assert.Empty(Networks.Parse(null));
    }

    [Fact]
    public void RealAddressesMapIntoTheMostSpecificNetwork()
    {
        List<(IPNetwork Mapped, IPNetwork Real)> map =
        [
            (IPNetwork.Parse("100.64.0.0/16"), IPNetwork.Parse("10.0.0.0/16")),
            (IPNetwork.Parse("100.65.1.0/24"), IPNetwork.Parse("10.0.5.0/24")),
            (IPNetwork.Parse("100.66.0.0/24"), IPNetwork.Parse("172.16.0.0/16")),
        ];
        Assert.Equal(IPAddress.Parse("100.64.6.7"), ClientNetMap.ToMapped(IPAddress.Parse("10.0.6.7"), map));
        // The /24 wins over the /16 that also contains the address.
        Assert.Equal(IPAddress.Parse("100.65.1.9"), ClientNetMap.ToMapped(IPAddress.Parse("10.0.5.9"), map));
        // Outside every real network, or past the end of a smaller mapped one.
        Assert.Null(ClientNetMap.ToMapped(IPAddress.Parse("192.168.0.1"), map));
        Assert.Null(ClientNetMap.ToMapped(IPAddress.Parse("172.16.1.1"), map));

        // Pairs are written real=mapped, and ToReal goes from mapped back to real.
        Assert.Equal("10.0.5.9", Networks.ToReal("100.65.1.9", "10.0.5.0/24=100.65.1.0/24, 10.0.0.0/16=100.64.0.0/16"));
        // A host name, or a map that does not parse, leaves the value as it is.
        Assert.Equal("server01", Networks.ToReal("server01", "10.0.5.0/24=100.65.1.0/24"));
        Assert.Equal("100.99.0.1", Networks.ToReal("100.99.0.1", "broken"));
    }

    [Fact]
    public void CollisionsAreTheClientNetworksOverlappingLocalOnes()
    {
        var local = new[] { IPNetwork.Parse("192.168.1.0/24"), IPNetwork.Parse("10.0.0.0/8") };
        var collisions = ClientNetManager.Collisions(["192.168.0.0/16", "10.20.30.0/24", "172.16.0.0/12", "bad"], local);
        // Containment counts both ways: the /16 holds a local /24, and the /24 lies inside the
        // local /8.
        Assert.Equal([IPNetwork.Parse("192.168.0.0/16"), IPNetwork.Parse("10.20.30.0/24")], collisions);
        // Adjacent networks do not overlap.
        Assert.False(Networks.Overlap(IPNetwork.Parse("10.0.0.0/24"), IPNetwork.Parse("10.0.1.0/24")));
    }
}
