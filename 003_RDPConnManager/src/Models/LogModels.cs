using System.Collections.Generic;

namespace RDPConnManager.Models;

/// <summary>
/// One log file on the server.
/// </summary>
public sealed record LogFileInfo(string Name, long Size, string Modified);

/// <summary>
/// The tail of one log file. <see cref="Truncated"/> is true when not the
/// whole file was returned.
/// </summary>
public sealed record LogChunk(
    string Source,
    List<string> Lines,
    bool Truncated,
    long Size);

/// <summary>
/// One tunnel's logs: the server's log and the gateway's log for the same
/// tunnel. GatewayError is set when the gateway side could not be read.
/// </summary>
public sealed record TunnelLog(
    string Name,
    List<string> Server,
    List<string> Gateway,
    string? GatewayError);
