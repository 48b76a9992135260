namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>Result of a speaker-to-mic echo measurement.</summary>
/// <param name="Ok">True when the test succeeded.</param>
/// <param name="PeakLevel">Peak mic level observed during the test.</param>
/// <param name="Error">Failure reason, or null on success.</param>
public sealed record EchoTestResult(
    bool Ok,
    double PeakLevel,
    string? Error);
