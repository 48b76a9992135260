namespace SqlManager;

// ---------- Szukaj wartości w danych ----------
public sealed record DataSearchColumn(string Name, string Type, int MaxLength, byte Precision, byte Scale)
{
    /// <summary>nvarchar(max) ma max_length = -1</summary>
    public bool IsMax => MaxLength < 0;

    /// <summary>decimal/numeric z precyzją i skalą, inne typy samą nazwą</summary>
    public string TypeText => Type is "decimal" or "numeric" ? $"{Type}({Precision},{Scale})" : Type;
}

/// <summary>
/// Wpisana wartość rozpoznana w jednej lub kilku postaciach: liczba całkowita,
/// dziesiętna, data (także jako data XL), GUID albo tekst.
/// </summary>
public sealed class DataSearchValue
{
    public string Raw { get; init; } = "";
    /// <summary>Jak rozpoznano – do nagłówka SELECT-a z podglądem trafień.</summary>
    public string KindText { get; init; } = "";
    /// <summary>Data jako liczba dni XL – dla kolumn int/bigint rozpoznanych jako data XL.</summary>
    public int XlDays { get; init; }
    public long? Integer { get; init; }
    public decimal? Decimal { get; init; }
    public DateTime? Date { get; init; }
    /// <summary>Zakres TimeStamp XL (data z godziną) dla tego dnia.</summary>
    public (int Lo, int Hi)? XlTimestampRange { get; init; }
    public Guid? Guid { get; init; }

    /// <summary>
    /// The kind follows a fixed priority: integer, then decimal, date, GUID, and text last. A value
    /// set as both integer and decimal counts as Integer.
    /// </summary>
    public DataSearchKind Kind => Integer is not null ? DataSearchKind.Integer
        : Decimal is not null ? DataSearchKind.Decimal
        : Date is not null ? DataSearchKind.Date
        : Guid is not null ? DataSearchKind.Guid
        : DataSearchKind.Text;
}

/// <summary>
/// Jeden predykat = jedna kolumna. Dwie postaci: <see cref="ParamSql"/> do
/// wykonania (z parametrami) i <see cref="LiteralSql"/> do pokazania w edytorze;
/// <see cref="Note"/> – opcjonalny komentarz przy predykacie.
/// </summary>
public sealed record DataSearchPredicate(DataSearchColumn Column, string ParamSql, string LiteralSql, string? Note = null);
