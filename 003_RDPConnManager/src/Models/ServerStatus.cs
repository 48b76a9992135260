using System;
using System.Collections.Generic;

namespace RDPConnManager.Models;

/// <summary>
/// Live snapshot of the server, as a client sees it.
/// </summary>
public sealed record ServerStatus(
    string Version,
    string Machine,
    string Os,
    string StartedAt,
    long MemoryMb,
    string Database,
    int Users,
    List<OnlineUser> Online,
    int ActiveConnections,
    List<ServiceCheck> Services,
    int TunnelsUp,
    int TunnelsFailed,
    int TunnelsTotal,
    int GatewaysOnline,
    int GatewaysTotal,
    int AgentsOnline,
    int AgentsTotal,
    string LastBackup,
    string ClientVersion,
    double? DiskFreeGb,
    int LogWarningsToday,
    int LogErrorsToday);
