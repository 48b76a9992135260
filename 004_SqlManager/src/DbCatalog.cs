/*
 * Immutable descriptions of a column and of a procedure or function parameter, filled by
 * DbMetadata.LoadAsync and printed by ToString.
 */
namespace SqlManager;

/// <summary>Kolumna tabeli/widoku.</summary>
public sealed class DbColumn
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public bool Nullable { get; init; }

    /// <summary>
    /// Yields for example "Note (nvarchar(50), null)", or "Id (int)" when the column is not
    /// nullable.
    /// </summary>
    public override string ToString() => $"{Name} ({Type}{(Nullable ? ", null" : "")})";
}

/// <summary>Parametr procedury/funkcji.</summary>
public sealed class DbParameter
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    public bool IsOutput { get; init; }

    public override string ToString() => $"{Name} ({Type}{(IsOutput ? ", OUTPUT" : "")})";
}
