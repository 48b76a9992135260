namespace RDPConnManager.Models;

/// <summary>
/// A user-defined (or built-in) report — a *named* analytics query.
///
/// Two execution modes:
///
/// • <b>builder</b> — the structured <see cref="Builder"/> spec is compiled into
///   parameterised SQL.
/// • <b>sql</b> — the admin's raw SQL, saved with the report; the result grid
///   exports / charts / schedules the same way.
/// </summary>
public sealed class ReportDefinition
{
    /// <summary>
    /// Defaults to a fresh GUID string, so a new definition has a unique key before it is saved;
    /// deserialised data overwrites it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string Name { get; set; } = "";

    public string? Description { get; set; }

    /// <summary>Grouping label in the Reports view (e.g. "Sessions", "Inventory", "Staff").</summary>
    public string? Category { get; set; }

    /// <summary>Card glyph (free text).</summary>
    public string? Icon { get; set; }

    /// <summary><c>builder</c> or <c>sql</c> — see the class doc.</summary>
    public string Mode { get; set; } = "builder"; // builder | sql

    /// <summary>Raw SQL when <see cref="Mode"/> is <c>sql</c>.</summary>
    public string? Sql { get; set; }

    /// <summary>The structured spec when <see cref="Mode"/> is <c>builder</c>.</summary>
    public ReportBuilderSpec? Builder { get; set; }

    /// <summary>Optional visualisation mapping (X axis + measures) for the chart view.</summary>
    public ReportChartSpec? Chart { get; set; }

    /// <summary>
    /// Default period: <c>day</c>, <c>week</c>, <c>month</c>, <c>quarter</c>,
    /// <c>year</c> or <c>all</c>.
    /// </summary>
    public string Period { get; set; } = "month";

    /// <summary>Shared reports are listed for every user.</summary>
    public bool Shared { get; set; }

    /// <summary>Marks the built-in starter reports.</summary>
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// Starts empty; nothing here fills it, so whoever creates the report must set the owner.
    /// </summary>
    public string Owner { get; set; } = "";

    /// <summary>Automation settings of the report.</summary>
    public ReportSchedule? Schedule { get; set; }

    /// <summary>
    /// Timestamps are kept as strings, not DateTime, so they round-trip through JSON exactly as
    /// stored.
    /// </summary>
    public string? CreatedAt { get; set; }

    public string? UpdatedAt { get; set; }
}

/// <summary>
/// The structured builder specification — a single-source, filterable, optionally
/// grouped aggregation. It is *data*, not SQL text.
/// </summary>
public sealed class ReportBuilderSpec
{
    /// <summary>Dataset key (e.g. <c>sessions</c>).</summary>
    public string Dataset { get; set; } = "";

    /// <summary>
    /// Entries with Aggregate set are measures and the rest are plain columns, so a mix of the two
    /// yields a grouped aggregation.
    /// </summary>
    public List<ReportColumnSpec> Columns { get; set; } = [];

    /// <summary>
    /// Each entry is one WHERE condition; an empty list leaves the dataset unfiltered apart from
    /// the period bound.
    /// </summary>
    public List<ReportFilterSpec> Filters { get; set; } = [];

    /// <summary>
    /// When <c>true</c> (the default) the dataset's time column is bounded by the
    /// run's from/to range.
    /// </summary>
    public bool UsePeriod { get; set; } = true;

    /// <summary>Output column/measure name to sort by; <c>null</c> keeps the query order.</summary>
    public string? OrderBy { get; set; }

    /// <summary>
    /// Only matters when OrderBy is set; false gives ascending order.
    /// </summary>
    public bool Descending { get; set; }

    /// <summary>Optional row cap.</summary>
    public int? Limit { get; set; }
}

/// <summary>
/// One output column: either a plain dataset column, or — when <see cref="Aggregate"/>
/// is set — an aggregate measure.
/// </summary>
public sealed record ReportColumnSpec(
    string Column,
    string? Aggregate = null,
    string? Label = null,
    string? Transform = null);

/// <summary>One WHERE condition: column, operator and value.</summary>
public sealed record ReportFilterSpec(string Column, string Op, string? Value);

/// <summary>Chart mapping: one category axis (X) + one or more measures (Y).</summary>
public sealed class ReportChartSpec
{
    public string? X { get; set; }

    /// <summary>
    /// One or more measure names; an empty list gives the chart nothing to plot.
    /// </summary>
    public List<string> Y { get; set; } = [];

    public string Type { get; set; } = "column";
}

/// <summary>Automation block: when and how a report is run and delivered.</summary>
public sealed class ReportSchedule
{
    public bool Enabled { get; set; }

    public string? Frequency { get; set; }

    public string? Time { get; set; }

    /// <summary>
    /// Stored as a plain int, so its range and meaning are set by whatever reads the schedule, not
    /// by this type.
    /// </summary>
    public int DayOfWeek { get; set; }

    public int DayOfMonth { get; set; }

    /// <summary>
    /// Nullable, unlike ReportDefinition.Period, so a schedule may leave its own period unset.
    /// </summary>
    public string? Period { get; set; }

    /// <summary>
    /// Nullable as well as possibly empty, so readers must handle both cases.
    /// </summary>
    public List<string>? Recipients { get; set; }

    public string? Attachment { get; set; }

    public List<string>? Channels { get; set; }

    public bool SkipEmpty { get; set; }

    public string? LastRunAt { get; set; }

    public string? LastResult { get; set; }

    public string? NextRunAt { get; set; }
}
