using System.Net;
using RDPConnManager.Link.ClientNet;
using RDPConnManager.Network;

namespace RDPConnManager.Tests;

public class NetworkEngineTests
{
    /// <summary>
    /// Only packets whose source is this address are routed; anything else read from the interface
    /// counts as unrouted.
    /// </summary>
    private static readonly uint Technician = IpPacket.ToUInt(IPAddress.Parse("100.127.0.2"));

    [Fact]
    public void PacketsFromTheTechnicianGoToTheLongestPrefix()
    {
        var nic = new FakeInterface();
        using var engine = new NetEngine(nic, Technician);
        var wide = new EngineAttachment("wide", [IPNetwork.Parse("10.0.0.0/16")]);
        var narrow = new EngineAttachment("narrow", [IPNetwork.Parse("10.0.5.0/24")]);
        engine.Add(wide);
        engine.Add(narrow);

        nic.Incoming.Add(Packets.Ip("100.127.0.2", "10.0.5.7"));
        nic.Incoming.Add(Packets.Ip("100.127.0.2", "10.0.6.1", 10));
        nic.Incoming.Add(Packets.Ip("100.127.0.9", "10.0.5.7"));   // not from the technician
        nic.Incoming.Add(Packets.Ip("100.127.0.2", "192.168.1.1")); // no route

        Assert.Equal(20, Read(narrow).Length);
        Assert.Equal(30, Read(wide).Length);
        // The engine reads the interface on its own thread, so the counter is waited for rather
        // than read at once.
        SpinWait.SpinUntil(() => Interlocked.Read(ref engine.Unrouted) == 2, 10000);
        Assert.Equal(2, Interlocked.Read(ref engine.Unrouted));
        // BytesUp counts whole packets, header included.
        Assert.Equal(30, Interlocked.Read(ref wide.BytesUp));

        engine.Remove("narrow");
        // With the /24 gone, the /16 catches the address the /24 used to take.
        Assert.Same(wide, engine.Route(IpPacket.ToUInt(IPAddress.Parse("10.0.5.7"))));
        Assert.Equal(1, engine.Count);
    }

    [Fact]
    public void OnlyPacketsForTheTechnicianFromTheAttachmentsOwnRoutesAreDelivered()
    {
        var nic = new FakeInterface();
        using var engine = new NetEngine(nic, Technician);
        var attachment = new EngineAttachment("a", [IPNetwork.Parse("10.0.5.0/24")]);
        engine.Add(attachment);

        Assert.True(engine.Deliver(attachment, Packets.Ip("10.0.5.7", "100.127.0.2")));
        Assert.False(engine.Deliver(attachment, Packets.Ip("10.0.6.7", "100.127.0.2")));
        Assert.False(engine.Deliver(attachment, Packets.Ip("10.0.5.7", "100.127.0.3")));
        // Twelve bytes cannot hold an IPv4 header.
        Assert.False(engine.Deliver(attachment, new byte[12]));

        Assert.Single(nic.Written);
        // Each refused packet counts as dropped, and only delivered bytes count as BytesDown.
        Assert.Equal(3, attachment.Dropped);
        Assert.Equal(20, attachment.BytesDown);
    }

    [Fact]
    public void AFullQueueDropsInsteadOfBlocking()
    {
        var nic = new FakeInterface();
        using var engine = new NetEngine(nic, Technician);
        // A queue of one holds the first packet, so the second is dropped instead of stalling the
        // interface reader.
        var attachment = new EngineAttachment("a", [IPNetwork.Parse("10.0.5.0/24")], queue: 1);
        engine.Add(attachment);

        nic.Incoming.Add(Packets.Ip("100.127.0.2", "10.0.5.7"));
        nic.Incoming.Add(Packets.Ip("100.127.0.2", "10.0.5.8"));
        Assert.True(SpinWait.SpinUntil(() => Interlocked.Read(ref attachment.Dropped) == 1, 10000));
        Assert.Equal(20, Read(attachment).Length);
    }

    private static byte[] Read(EngineAttachment attachment)
    {
        // A missing packet fails the test after two seconds instead of hanging it.
        using var timeout = new CancellationTokenSource(2000);
        return attachment.Outbound.Reader.ReadAsync(timeout.Token).AsTask().Result;
    }
}
