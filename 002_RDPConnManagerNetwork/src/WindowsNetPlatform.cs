using System.Net;
using System.Runtime.Versioning;

namespace RDPConnManager.Network;

/// <summary>The host side on Windows: the Wintun adapter, its address, routes and MTU through IP Helper.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsNetPlatform : INetPlatform
{
    private readonly string _directory;
    private WintunInterface? _interface;

    /// <param name="directory">Where wintun.dll sits; it is loaded from there only.</param>
    public WindowsNetPlatform(string directory) => _directory = directory;

    public IPacketInterface OpenInterface()
    {
        Wintun.UseDirectory(_directory);
        return _interface = WintunInterface.Open();
    }

    private ulong Luid => (_interface ?? throw new InvalidOperationException(WintunInterface.AdapterName)).Luid;

    public void SetAddress(IPAddress address) => IpHelper.SetAddress(Luid, address);
    public void RemoveAddress(IPAddress address) => IpHelper.RemoveAddress(Luid, address);
    public void AddRoute(IPNetwork network) => IpHelper.AddRoute(Luid, network);
    public void RemoveRoute(IPNetwork network) => IpHelper.RemoveRoute(Luid, network);
    public void SetMtu(int mtu) => IpHelper.SetMtu(Luid, mtu);
    public IReadOnlyCollection<IPAddress> Resolve(string host) => Dns.GetHostAddresses(host);
}
