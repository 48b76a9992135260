/*
 * Immutable records that carry alert results and API request data, where ApiDiagnostics nests
 * per-method statistics and recent request entries, and its per-user list may be null.
 */
namespace RDPConnManager.Models;

public sealed record AlertChannelResult(string Channel, bool Ok, string Message);
public sealed record AlertEntry(string At, string Kind, string Title, string Text, bool Resolved, string Channels);

public sealed record ApiRequestEntry(string At, string Login, string Method, string Channel, string Ip,
    double Ms, int Bytes, string Error);

/// <summary>
/// Count, Errors and Bytes are long totals, while a single ApiRequestEntry stores Bytes as int.
/// </summary>
public sealed record ApiMethodStats(string Method, long Count, double AvgMs, double P95Ms, double MaxMs,
    long Errors, long Bytes, string LastAt);

public sealed record ApiDiagnostics(string Since, long Total, double PerMinute, double AvgMs, long Errors,
    List<ApiMethodStats> Methods, List<ApiUserStats>? Users, List<ApiRequestEntry> Recent);
