namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>Local and peer tiles for group-call video views.</summary>
public sealed record CallVideoLayout(
    CallVideoTile Me,
    IReadOnlyList<CallVideoTile> Peers,
    bool MediaFlags);
