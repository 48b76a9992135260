namespace SqlManager;

using System.Collections.Generic;

/// <summary>
/// Describes the editable table; when Error is set, FullName is null and the key and read-only sets
/// are empty.
/// </summary>
public sealed record EditTarget(
    string? FullName,
    IReadOnlyList<string> KeyColumns,
    IReadOnlySet<string> ReadOnlyColumns,
    string? Error)
{
    /// <summary>
    /// Gives a failed target with no name, no key columns and no read-only columns, carrying only
    /// the error text.
    /// </summary>
    public static EditTarget Fail(string error) => new(null, [], new HashSet<string>(), error);
}

/// <summary>Описание одной пачки UPDATE: набор изменённых колонок и ключ (старые значения первичного ключа).</summary>
public sealed record RowUpdate(
    IReadOnlyList<(string Column, object? Value)> Set,
    IReadOnlyList<(string Column, object? Value)> Key);
