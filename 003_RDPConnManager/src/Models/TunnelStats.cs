/*
 * Immutable snapshot of tunnel byte and connection counters, with optional gateway totals, plus a
 * helper that formats byte counts for display.
 */
namespace RDPConnManager.Models;

public sealed record TunnelStats(
    long    Received,
    long    Sent,
    int     Connections,
    int     ActiveConnections,
    int     FailedConnections,
    string  LastConnectAt,
    int?    LastConnectMs,
    int     Starts,
    long?   GatewayRx,
    long?   GatewayTx,
    string? CountingSince)
{
    /// <summary>
    /// Uses the largest binary unit the value reaches, so 2048 gives "2 kB" and 1_572_864 gives
    /// "1.5 MB". Negative values fall through to plain bytes.
    /// </summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        >= 1_073_741_824L => $"{bytes / 1_073_741_824.0:0.00} GB",
        >= 1_048_576L     => $"{bytes / 1_048_576.0:0.0} MB",
        >= 1024L          => $"{bytes / 1024.0:0} kB",
        _                 => $"{bytes} B",
    };
}
