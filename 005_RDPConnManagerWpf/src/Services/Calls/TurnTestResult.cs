namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>Outcome of one TURN probe. RoundTripMs may be null.</summary>
/// <param name="Ok">True when the probe succeeded.</param>
/// <param name="Protocol">Protocol used, or null.</param>
/// <param name="RoundTripMs">Round-trip time in milliseconds, or null.</param>
/// <param name="Error">Failure message, or null on success.</param>
public sealed record TurnTestResult(
    bool Ok,
    string? Protocol,
    int? RoundTripMs,
    string? Error);
