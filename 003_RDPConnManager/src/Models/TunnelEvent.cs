namespace RDPConnManager.Models;

/// <summary>
/// An event in a tunnel's lifetime.
/// </summary>
public sealed record TunnelEvent(
    string TunnelId, string At, string Kind, string Message,
    int? UpSeconds, string? Where);
