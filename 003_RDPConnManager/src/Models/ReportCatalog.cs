namespace RDPConnManager.Models;

/// <summary>
/// A dataset the report builder may reference, with its whitelisted columns.
/// </summary>
/// <param name="Category">Grouping label for the Reports and builder dataset pickers.</param>
/// <param name="TimeColumn">Column the report period is mapped onto (from/to); may be <c>null</c>.</param>
public sealed record ReportDataset(
    string Name,
    string Title,
    string Description,
    string Category,
    string? TimeColumn,
    bool AdminOnly,
    List<ReportDatasetColumn> Columns);

/// <summary>
/// Type is free text; nothing here limits which type names are allowed.
/// </summary>
public sealed record ReportDatasetColumn(string Name, string Type, string Description);
