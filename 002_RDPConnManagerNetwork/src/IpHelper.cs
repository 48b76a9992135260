/*
 * Configures an IPv4 address, routes and the MTU on a network interface identified by its LUID, by
 * calling the Windows IP Helper API with hand-built byte rows. Each row is filled with defaults by
 * the matching Initialize function, and then the key fields are written at fixed offsets. The
 * Create and Delete calls take those rows directly. Adding something that already exists counts as
 * success, so setup can be repeated. SetMtu falls back to running netsh when the API calls fail.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using RDPConnManager.Link.ClientNet;

namespace RDPConnManager.Network;

internal static class IpHelper
{
    /// <summary>
    /// The address family written into every socket address field. The codes 5010 and 1168 are the
    /// statuses treated as already-exists and not-found further down.
    /// </summary>
    private const ushort AfInet = 2;
    private const int ErrorObjectAlreadyExists = 5010;
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// Each group gives a native row's total size, then the byte offsets of the fields written
    /// here. Rows are plain byte arrays, so these numbers alone decide where each value lands.
    /// </summary>
    private const int UnicastSize = 80, UnicastAddress = 0, UnicastLuid = 32, UnicastPrefix = 60,
        UnicastDadState = 64, DadPreferred = 4;
    private const int ForwardSize = 104, ForwardLuid = 0, ForwardPrefix = 12, ForwardPrefixLength = 40,
        ForwardNextHop = 44, ForwardMetric = 84, ForwardProtocol = 88, ProtocolNetMgmt = 3;
    private const int InterfaceSize = 168, InterfaceFamily = 0, InterfaceLuid = 8, InterfaceAutoMetric = 44,
        InterfaceSitePrefix = 144, InterfaceMetric = 148, InterfaceMtu = 152;

    [DllImport("iphlpapi.dll")]
    private static extern void InitializeUnicastIpAddressEntry(byte[] row);

    [DllImport("iphlpapi.dll")]
    private static extern int CreateUnicastIpAddressEntry(byte[] row);

    [DllImport("iphlpapi.dll")]
    private static extern int DeleteUnicastIpAddressEntry(byte[] row);

    [DllImport("iphlpapi.dll")]
    private static extern void InitializeIpForwardEntry(byte[] row);

    [DllImport("iphlpapi.dll")]
    private static extern int CreateIpForwardEntry2(byte[] row);

    [DllImport("iphlpapi.dll")]
    private static extern int DeleteIpForwardEntry2(byte[] row);

    [DllImport("iphlpapi.dll")]
    private static extern void InitializeIpInterfaceEntry(byte[] row);

    [DllImport("iphlpapi.dll")]
    private static extern int GetIpInterfaceEntry(byte[] row);

    [DllImport("iphlpapi.dll")]
    private static extern int SetIpInterfaceEntry(byte[] row);

    [DllImport("iphlpapi.dll")]
    private static extern int ConvertInterfaceLuidToIndex(ref ulong luid, out uint index);

    /// <summary>
    /// Writes a socket-address field: the family goes at the offset and the address at offset+4,
    /// leaving the two bytes between them zero. The address is written big-endian, so the most
    /// significant byte of IpPacket.ToUInt's value comes first.
    /// </summary>
    private static void WriteIpv4(byte[] row, int offset, IPAddress address)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(offset), AfInet);
        BinaryPrimitives.WriteUInt32BigEndian(row.AsSpan(offset + 4), IpPacket.ToUInt(address));
    }

    /// <summary>
    /// Adds the address as a single-host /32 on the interface and writes the preferred DAD state
    /// into the row. A status of 0 or already-exists returns normally; any other status throws
    /// Win32Exception.
    /// </summary>
    public static void SetAddress(ulong luid, IPAddress address)
    {
        byte[] row = new byte[UnicastSize];
        InitializeUnicastIpAddressEntry(row);
        WriteIpv4(row, UnicastAddress, address);
        BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(UnicastLuid), luid);
        row[UnicastPrefix] = 32;
        BinaryPrimitives.WriteInt32LittleEndian(row.AsSpan(UnicastDadState), DadPreferred);
        int status = CreateUnicastIpAddressEntry(row);
        if (status is not (0 or ErrorObjectAlreadyExists))
            throw new Win32Exception(status);
    }

    /// <summary>
    /// Builds the same key fields as SetAddress, so the delete matches the row that was added; its
    /// status is ignored.
    /// </summary>
    public static void RemoveAddress(ulong luid, IPAddress address)
    {
        byte[] row = new byte[UnicastSize];
        InitializeUnicastIpAddressEntry(row);
        WriteIpv4(row, UnicastAddress, address);
        BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(UnicastLuid), luid);
        row[UnicastPrefix] = 32;
        DeleteUnicastIpAddressEntry(row);
    }

    private static byte[] RouteRow(ulong luid, System.Net.IPNetwork network)
    {
        byte[] row = new byte[ForwardSize];
        InitializeIpForwardEntry(row);
        BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(ForwardLuid), luid);
        WriteIpv4(row, ForwardPrefix, ClientNetMap.Normalize(network).BaseAddress);
        row[ForwardPrefixLength] = (byte)network.PrefixLength;
        WriteIpv4(row, ForwardNextHop, IPAddress.Any);
        BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(ForwardMetric), 0u);
        BinaryPrimitives.WriteInt32LittleEndian(row.AsSpan(ForwardProtocol), ProtocolNetMgmt);
        return row;
    }

    public static void AddRoute(ulong luid, System.Net.IPNetwork network)
    {
        int status = CreateIpForwardEntry2(RouteRow(luid, network));
        if (status is not (0 or ErrorObjectAlreadyExists))
            throw new Win32Exception(status);
    }

    /// <summary>
    /// Unlike AddRoute, this never throws: success and not-found pass silently, and any other
    /// status is only traced.
    /// </summary>
    public static void RemoveRoute(ulong luid, System.Net.IPNetwork network)
    {
        int status = DeleteIpForwardEntry2(RouteRow(luid, network));
        switch (status)
        {
            case 0:
            case ErrorNotFound:
                break;
            default:
                Trace.WriteLine($"DeleteIpForwardEntry2 {network}: {status}");
                break;
        }
    }

    /// <summary>
    /// Sets only the family and LUID before GetIpInterfaceEntry fills in the rest of the row. The
    /// MTU, a fixed metric of 5 with automatic metric off, and a zero site prefix are then written
    /// back with SetIpInterfaceEntry.
    /// </summary>
    public static void SetMtu(ulong luid, int mtu)
    {
        byte[] row = new byte[InterfaceSize];
        InitializeIpInterfaceEntry(row);
        BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(InterfaceFamily), AfInet);
        BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(InterfaceLuid), luid);

        int status = GetIpInterfaceEntry(row);
        if (status == 0)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(InterfaceMtu), (uint)mtu);
            row[InterfaceAutoMetric] = 0;
            BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(InterfaceMetric), 5u);
            BinaryPrimitives.WriteUInt32LittleEndian(row.AsSpan(InterfaceSitePrefix), 0u);
            status = SetIpInterfaceEntry(row);
        }

        // A failure of either the get or the set leads here. The LUID is converted to an interface
        // index for netsh. If that conversion or netsh fails, the original API status is thrown,
        // not netsh's exit code.
        if (status != 0)
        {
            ulong luidCopy = luid;
            if (ConvertInterfaceLuidToIndex(ref luidCopy, out uint index) != 0)
                throw new Win32Exception(status);

            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netsh.exe"))
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // Each argument is added separately to ArgumentList, so no command-line quoting is
            // needed.
            foreach (string argument in new[]
                     {
                         "interface", "ipv4", "set", "subinterface",
                         index.ToString(), $"mtu={mtu}", "store=active"
                     })
                info.ArgumentList.Add(argument);

            using Process? process = Process.Start(info);
            process?.WaitForExit(10000);
            if (process is null || process.ExitCode != 0)
                throw new Win32Exception(status);
        }
    }
}
