using System.Collections.Concurrent;
using System.Net;
using RDPConnManager.Network;

namespace RDPConnManager.Tests;

/// <summary>A virtual interface in memory: packets queued by the test are read by the engine, written ones are kept.</summary>
internal sealed class FakeInterface : IPacketInterface
{
    public readonly BlockingCollection<byte[]> Incoming = new();
    public readonly BlockingCollection<byte[]> Written = new();
    public bool Disposed;

    public int Read(byte[] buffer, int timeoutMs)
    {
        if (Disposed) return -1;
        if (!Incoming.TryTake(out var packet, timeoutMs)) return 0;
        packet.CopyTo(buffer, 0);
        return packet.Length;
    }

    public void Write(ReadOnlySpan<byte> packet) => Written.Add(packet.ToArray());

    public void Dispose() => Disposed = true;
}

/// <summary>A host that records what the service asks of it; <see cref="FailOpen"/> makes the adapter fail.</summary>
internal sealed class FakePlatform : INetPlatform
{
    public readonly FakeInterface Interface = new();
    public readonly List<string> Calls = new();
    public bool FailOpen;

    public IPacketInterface OpenInterface() =>
        FailOpen ? throw new System.ComponentModel.Win32Exception(2) : Interface;
    public void SetAddress(IPAddress address) => Calls.Add("address " + address);
    public void RemoveAddress(IPAddress address) => Calls.Add("-address " + address);
    public void AddRoute(IPNetwork network) => Calls.Add("route " + network);
    public void RemoveRoute(IPNetwork network) => Calls.Add("-route " + network);
    public void SetMtu(int mtu) => Calls.Add("mtu " + mtu);
    public IReadOnlyCollection<IPAddress> Resolve(string host) => [];
}

internal static class Packets
{
    /// <summary>A bare IPv4 header (protocol 17) with the given addresses and payload length.</summary>
    public static byte[] Ip(string source, string destination, int payload = 0)
    {
        var packet = new byte[20 + payload];
        packet[0] = 0x45;
        packet[2] = (byte)(packet.Length >> 8);
        packet[3] = (byte)packet.Length;
        packet[9] = 17;
        IPAddress.Parse(source).GetAddressBytes().CopyTo(packet, 12);
        IPAddress.Parse(destination).GetAddressBytes().CopyTo(packet, 16);
        return packet;
    }
}
