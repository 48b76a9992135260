namespace SqlManager;

/// <summary>Status pozycji porównania.</summary>
public enum SchemaDiffStatus { OnlyInSource = 0, Different = 1, OnlyInTarget = 2 }
public enum SchemaObjectType { Table, View, Procedure, ScalarFunction, TableFunction, Trigger }
public enum DiffKind { Same, Added, Removed, Changed, Info }
/// <summary>
/// The order of the values sets the order of parts in the table summary.
/// </summary>
public enum TablePart { Column, ColumnOrder, PrimaryKey, Index, ForeignKey, Check }

/// <summary>Zmiana w tabeli: '+' tylko w źródle, '-' tylko w celu, '~' różnica.</summary>
public sealed record TableChange(TablePart Part, char Kind, string Key, string Text, object? Source, object? Target);
/// <summary>
/// Line numbers start at 1; the side the line is missing from is null, and Info lines have neither
/// number.
/// </summary>
public sealed record DiffLine(DiffKind Kind, int? SourceNo, int? TargetNo, string Text);

/// <summary>Pojedyncza pozycja porównania — obiekt tylko w źródle, tylko w celu lub różniący się.</summary>
public sealed class SchemaDiffItem
{
    public SchemaDiffStatus Status { get; set; }
    public SchemaObjectType Type { get; set; }
    public string Schema { get; set; } = "dbo";
    public string Name { get; set; } = "";
    /// <summary>
    /// Schema and name are not quoted here; this is used for display and sorting only.
    /// </summary>
    public string DisplayName => Schema + "." + Name;
    public string Summary { get; set; } = "";   // opis różnic do tabeli
    public bool Include { get; set; }
    public SchemaTable? SourceTable { get; set; }
    public SchemaTable? TargetTable { get; set; }
    public SchemaModule? SourceModule { get; set; }
    public SchemaModule? TargetModule { get; set; }
    /// <summary>
    /// Filled only for tables that differ; stays empty for modules and for tables on one side only.
    /// </summary>
    public List<TableChange> Changes { get; } = new(); // zmiany w tabeli

    public string StatusText => SchemaCompare.StatusLabel(Status);
    public string TypeText => SchemaCompare.TypeLabel(Type);
    public bool IsTable => Type == SchemaObjectType.Table;
}

/// <summary>Wynik porównania: pozycje z różnicami i liczba identycznych obiektów.</summary>
public sealed class SchemaCompareResult
{
    public List<SchemaDiffItem> Items { get; } = new();
    /// <summary>
    /// Objects found equal on both sides; they get no item.
    /// </summary>
    public int Identical { get; set; }
}

public sealed class SchemaCompareOptions
{
    /// <summary>Porównanie definicji modułów bez rozróżniania białych znaków i wielkości liter.</summary>
    public bool IgnoreWhitespaceAndCase { get; set; }

    /// <summary>Różna kolejność kolumn tabeli traktowana jako różnica.</summary>
    public bool ColumnOrder { get; set; } = true;

}
