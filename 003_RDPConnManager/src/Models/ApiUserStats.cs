namespace RDPConnManager.Models;

/// <summary>Connections for a login: count, total time, errors and channels used.</summary>
public sealed record ApiUserStats(string Login, long Count, double TotalMs,
    long Errors, string Channels, string LastIp, string LastAt);

/// <summary>Filters for API calls log</summary>
public sealed record ApiRequestFilter(string? Text = null, bool ErrorsOnly = false,
    double MinMs = 0, int Top = 500);
