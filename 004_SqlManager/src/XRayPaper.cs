/*
 * Declares the settings for an X-Ray report and a record describing one section's table ready for
 * display. Both only carry data. Every option defaults through its initializer, so an object
 * created with no initializers is already complete.
 */
using System.Collections.Generic;

namespace SqlManager;

/// <summary>Opcje raportu X-Raya.</summary>
public sealed class XRayReportOptions
{
    public bool IncludeSql { get; init; } = false;
    public HashSet<string> Sections { get; init; } = new();
    public bool Links { get; init; } = true;
    public bool Diff { get; init; } = true;
    public bool SkipEmptyColumns { get; init; } = true;
    public int MaxRows { get; init; } = 200;
    public string? Comment { get; init; }
}

/// <summary>Tabela sekcji przygotowana do wyświetlenia w raporcie.</summary>
public sealed record XRayTableView(
    IReadOnlyList<string> Columns,
    IReadOnlyList<bool> Numeric,
    IReadOnlyList<string[]> Rows,
    int HiddenColumns,
    int TotalRows,
    bool Truncated);
