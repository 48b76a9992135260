using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace RDPConnManager.Rdp;

/// <summary>Loopback-Verbindungen: ermittelt den Besitzprozess des Gegenparts und prüft,
/// ob er in derselben Windows-Sitzung läuft wie dieser Prozess.
/// </summary>
public static class LoopbackPeer
{
    /// <summary>
    /// Only IPv4 is queried, matching the check in OwnerPid that rejects other families.
    /// </summary>
    private const int AfInet = 2; // AF_INET

    // IPv4-TCP-Tabelle mit Besitzer-PID (TCP_TABLE_OWNER_PID_ALL).
    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int af, int tableClass, uint reserved);

    private const int TcpTableOwnerPidAll = 5;

    [DllImport("kernel32.dll", EntryPoint = "ProcessIdToSessionId", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    /// <summary>PID des Prozesses, dem die Loopback-Verbindung <paramref name="peer"/>→<paramref name="localPort"/> gehört, anhand der TCP-Tabelle.
    /// <c>null</c>, wenn nicht ermittelbar.
    /// </summary>
    public static uint? OwnerPid(IPEndPoint peer, int localPort)
    {
        // Nicht-Loopback oder nicht IPv4 → null
        if (!IPAddress.IsLoopback(peer.Address) || peer.Address.AddressFamily != AddressFamily.InterNetwork)
            return null;

        var size = 0;
        // The first call with no buffer only reports the required size.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
        // The table can grow between calls; up to three attempts with the updated size, then null.
        for (var attempt = 0; attempt < 3 && size > 0; attempt++)
        {
            var ptr = Marshal.AllocHGlobal(size);
            try
            {
                var result = GetExtendedTcpTable(ptr, ref size, false, AfInet, TcpTableOwnerPidAll, 0);
                if (result == 122) // ERROR_INSUFFICIENT_BUFFER
                    continue;
                if (result != 0)
                    return null;

                // The table begins with a 4-byte row count, followed by the rows.
                var count = Marshal.ReadInt32(ptr);
                // MIB_TCPROW_OWNER_PID = 24 Byte: State(4), LocalAddr(4), LocalPort(4), RemoteAddr(4), RemotePort(4), OwningPid(4). Ports in Netzwerk-Byte-Reihenfolge
                for (var i = 0; i < count; i++)
                {
                    var row = ptr + 4 + (i * 24);
                    // The local endpoint of the row must be the peer's port and its remote
                    // endpoint our port, which makes it the peer's side of the connection.
                    var localMatch = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness((ushort)Marshal.ReadInt32(row + 8)) == peer.Port;
                    var remoteMatch = System.Buffers.Binary.BinaryPrimitives.ReverseEndianness((ushort)Marshal.ReadInt32(row + 16)) == localPort;
                    if (localMatch && remoteMatch)
                        return (uint)Marshal.ReadInt32(row + 20);
                }
                return null;
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }
        return null;
    }

    /// <summary><c>true</c> nur, wenn der Besitzprozess der Peer-Verbindung dieser Prozess ist oder in derselben Windows-Sitzung läuft.
    /// Nicht ermittelbarer Besitzer ergibt <c>false</c>.
    /// </summary>
    public static bool IsSameSession(IPEndPoint peer, int localPort)
    {
        var owner = OwnerPid(peer, localPort);
        if (owner is not { } pid) return false;
        // Our own process is accepted without querying sessions.
        if ((int)pid == Environment.ProcessId) return true;
        // Any failing session lookup results in false.
        return ProcessIdToSessionId(pid, out var ownerSession) && ProcessIdToSessionId((uint)Environment.ProcessId, out var mySession) && ownerSession == mySession;
    }
}
