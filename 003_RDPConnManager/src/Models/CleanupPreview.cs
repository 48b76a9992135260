/*
 * Describes the kinds of stored data that can be cleaned up, and for each kind gives a title, a
 * description and a default age in days, along with a record for a cleanup preview. Kind strings
 * must match a constant exactly to be known. Unknown kinds fall back to the raw string as title,
 * an empty description and 365 days.
 */
using RDPConnManager.Core;

namespace RDPConnManager.Models;

/// <summary>Náhled vyčištění: kolik záznamů je celkem, kolik je starších a datum nejstaršího.</summary>
public sealed record CleanupPreview(string Kind, long Total, long Older, string? Oldest);

/// <summary>Druhy dat, která se dají vyčistit.</summary>
public static class CleanupKinds
{
    /// <summary>
    /// Matching in IsKnown and the switches below is exact and case-sensitive, so "Sessions" is
    /// unknown.
    /// </summary>
    public const string Sessions = "sessions";
    public const string Audit = "audit";
    public const string History = "history";
    public const string Recordings = "recordings";
    public const string TunnelStats = "tunnel-stats";
    public const string TunnelEvents = "tunnel-events";

    /// <summary>
    /// IsKnown checks only this array, so a new kind constant must be added here as well as to each
    /// switch.
    /// </summary>
    public static readonly string[] All = { Sessions, Audit, History, Recordings, TunnelStats, TunnelEvents };

    /// <summary>Je to známý druh?</summary>
    public static bool IsKnown(string? kind) => kind is not null && Array.Exists(All, k => k == kind);

    /// <summary>
    /// For a kind such as "foo", Title returns "foo" unchanged instead of an L.T result.
    /// </summary>
    public static string Title(string kind) => kind switch
    {
        Sessions     => L.T("core.cleanup.title.sessions"),
        Audit        => L.T("core.cleanup.title.audit"),
        History      => L.T("core.cleanup.title.history"),
        Recordings   => L.T("core.cleanup.title.recordings"),
        TunnelStats  => L.T("core.cleanup.title.tunnelStats"),
        TunnelEvents => L.T("core.cleanup.title.tunnelEvents"),
        _            => kind
    };

    public static string Description(string kind) => kind switch
    {
        Sessions     => L.T("core.cleanup.description.sessions"),
        Audit        => L.T("core.cleanup.description.audit"),
        History      => L.T("core.cleanup.description.history"),
        Recordings   => L.T("core.cleanup.description.recordings"),
        TunnelStats  => L.T("core.cleanup.description.tunnelStats"),
        TunnelEvents => L.T("core.cleanup.description.tunnelEvents"),
        _            => ""
    };

    /// <summary>Výchozí stáří v dnech, od kterého se data čistí.</summary>
    public static int DefaultDays(string kind) => kind switch
    {
        Sessions     => 90,
        Audit        => 365,
        History      => 365,
        Recordings   => 30,
        TunnelStats  => 93,
        TunnelEvents => 400,
        _            => 365
    };
}
