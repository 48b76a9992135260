namespace RDPConnManager.Models;

/// <summary>The result of one execution: a tabular grid plus a little run metadata.</summary>
public sealed class ReportResult
{
    /// <summary>
    /// Order matters: each row array is read by position against this list.
    /// </summary>
    public List<ReportResultColumn> Columns { get; set; } = [];

    /// <summary>
    /// Rows as positional value arrays (index-aligned to <see cref="Columns"/>).
    /// </summary>
    public List<object?[]> Rows { get; set; } = [];

    /// <summary>True when the row cap cut the result short.</summary>
    public bool Truncated { get; set; }

    /// <summary>
    /// Elapsed run time in milliseconds; an int holds roughly 24 days before overflowing.
    /// </summary>
    public int Milliseconds { get; set; }

    /// <summary>The SQL that ran (raw as typed, or the built builder SQL).</summary>
    public string Sql { get; set; } = "";

    /// <summary>Resolved range the run used — echoed so the UI can show "from X to Y".</summary>
    public string? From { get; set; }

    /// <summary>
    /// Pairs with From; both stay null when the run used no time bound.
    /// </summary>
    public string? To { get; set; }

    public string? PeriodText { get; set; }
}

/// <summary>A result column; <see cref="Label"/> carries the display name.</summary>
public sealed record ReportResultColumn(string Name, string Type)
{
    /// <summary>
    /// Optional init-only property, so it stays out of the positional constructor and can be set
    /// with an object initialiser.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>The display header: the label when present, else the column name.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Header => string.IsNullOrEmpty(Label) ? Name : Label;
}
