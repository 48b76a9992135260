using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>One point of a tunnel's throughput/stability history (from the agent's ringbuffer).</summary>
public sealed record TunnelHistoryPoint(
    string At,
    long   Received,
    long   Sent,
    int    Connections,
    int    Failed,
    int?   ConnectMs,
    int    UpSeconds,
    int    Starts);

/// <summary>Passive host status as seen by the tunnel agent (no extra connections).</summary>
public sealed record HostHealth(
    string  NodeId,
    bool    Up,
    string? CheckedAt,
    int?    Ms,
    string? Error,
    string? Tunnel);

/// <summary>Who is on a session-pool tunnel right now (one row per holder/connection set).</summary>
public sealed record TunnelLeaseInfo(
    string Login,
    string ClientIp,
    string Target,
    int    Port,
    int    Connections,
    string LastActivity);

/// <summary>One session-pool tunnel's usage snapshot: who else holds it plus our own lease count.</summary>
public sealed record TunnelUsage(
    string             TunnelId,
    List<string>       Others,
    int                Own);

/// <summary>
/// A one-click tunnel template shipped with the client. Edited in JSON, never in the UI.
/// Server-side tunnels render the remote command from the node's SERVER-side salt
/// (open-tunnel / 2.0 RDP-Pass SSH); the port and agent URL are typed by the admin.
/// </summary>
public sealed record TunnelPreset(
    string     Key,
    string     Name,
    TunnelType Type,
    string?    Protocol,              // ssh | rdp | http | ws — how the target is reached
    string[]   Fields)                // subset of: local, remote, agentUrl, target, port
{
    public TunnelPreset(string key, string name, TunnelType type, string? protocol, string[] fields,
        string? extraLabel = null, string? startCommand = null, string? stopCommand = null,
        string? hint = null, TunnelLocation location = TunnelLocation.Server)
        : this(key, name, type, protocol, fields)
        => (ExtraLabel, StartCommand, StopCommand, Hint, Location) = (extraLabel, startCommand, stopCommand, hint, location);

    public string?    ExtraLabel   { get; init; }   // label override for the ExtraFlags box
    public string?    StartCommand { get; init; }   // template with {key}/{port} — from this salt's open-tunnel
    public string?    StopCommand  { get; init; }   // template with {key}/{port} — from this salt's close-tunnel
    public string?    Hint         { get; init; }   // short guidance shown under the form
    public TunnelLocation Location { get; init; } = TunnelLocation.Server;
}
