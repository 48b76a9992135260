namespace SqlManager;

/// <summary>Kolumna porównywanej tabeli (sys.columns): typ, długość w bajtach (-1 = max) i cechy zapisu.</summary>
public sealed class DcColumn
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public int MaxLength { get; init; }
    public byte Precision { get; init; }
    public byte Scale { get; init; }
    public bool IsNullable { get; init; }
    public bool IsIdentity { get; init; }
    public bool IsComputed { get; init; }
    public bool IsClrType { get; init; }
    public bool IsRowVersion => Type is "timestamp" or "rowversion";
    /// <summary>Kolumna, której wartość można wpisać (INSERT/UPDATE); tożsamość przez IDENTITY_INSERT.</summary>
    public bool IsWritable => !IsComputed && !IsRowVersion;
    public bool IsCharacter => Type is "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext";

    public string TypeText => Type switch
    {
        "nvarchar" or "nchar" => $"{Type}({(MaxLength == -1 ? "max" : (MaxLength / 2).ToString())})",
        "varchar" or "char" or "varbinary" or "binary" => $"{Type}({(MaxLength == -1 ? "max" : MaxLength.ToString())})",
        "decimal" or "numeric" => $"{Type}({Precision},{Scale})",
        _ => Type,
    };

    public override string ToString() => Name;
}
