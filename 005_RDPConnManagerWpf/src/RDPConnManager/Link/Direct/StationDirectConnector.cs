namespace RDPConnManager.Link.Direct;

/// <summary>One ICE server the station session may use to find a direct path.</summary>
public sealed class StationIceServer
{
    public List<string> Urls { get; init; } = [];
    public string? Username { get; init; }
    public string? Credential { get; init; }
}

/// <summary>How a direct path may be sought: the ICE servers, whether relayed (TURN) candidates are
/// allowed, and whether only server-reflexive candidates are offered.</summary>
public sealed class StationDirectOptions
{
    public List<StationIceServer> IceServers { get; init; } = [];
    public bool AllowTurn { get; init; }
    public bool SrflxOnly { get; init; }
}

/// <summary>
/// The offer of a direct (peer-to-peer) path next to the relay. The viewer announces its ICE
/// servers to the agent in the hello; the session stays on the relay, which carries the same
/// sealed messages, whenever no direct path is agreed.
/// </summary>
public sealed class StationDirectConnector(bool controlling, StationDirectOptions options)
{
    /// <summary>The viewer is the controlling ICE agent.</summary>
    public bool Controlling { get; } = controlling;

    public StationDirectOptions Options { get; } = options;

    /// <summary>The ICE server URLs offered, with TURN entries left out when relayed candidates are not allowed.</summary>
    public IReadOnlyList<string> OfferedUrls => Options.IceServers
        .SelectMany(s => s.Urls)
        .Where(u => Options.AllowTurn || !u.StartsWith("turn", StringComparison.OrdinalIgnoreCase))
        .ToList();
}
