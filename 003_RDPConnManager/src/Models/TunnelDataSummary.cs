namespace RDPConnManager.Models;

/// <summary>Co je uložené o tunelu.</summary>
public sealed record TunnelDataSummary(string TunnelId, long StatsRows, string? StatsFrom, string? StatsTo, long EventRows, string? EventsFrom, string? EventsTo);

/// <summary>Kolik se smazalo kvůli „Obnov data".</summary>
public sealed record TunnelDataReset(int Counters, int StatsRows, int EventRows);
