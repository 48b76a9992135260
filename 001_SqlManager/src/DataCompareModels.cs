using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Wszystkie kolumny unikalnej (lub podstawowej) definicji.</summary>
public sealed record DcUniqueKey(string Name, bool IsPrimaryKey, IReadOnlyList<string> Columns, bool HasNullable);

/// <summary>Struktura tabeli potrzebna do porównania: kolumny i unikalne definicje.</summary>
public sealed class DcTableInfo
{
    public required string Schema { get; init; }
    public required string Name { get; init; }
    public List<DcColumn> Columns { get; } = [];
    public List<DcUniqueKey> Keys { get; } = [];
    public int TriggerCount { get; set; }
    public int ForeignKeyCount { get; set; }
    /// <summary>Przybliżona liczba wierszy.</summary>
    public long RowEstimate { get; set; }

    /// <summary>
    /// Each part is quoted separately so that a dot inside a schema or table name does not split
    /// the name.
    /// </summary>
    public string FullName => DataCompare.Q(Schema) + "." + DataCompare.Q(Name);

    /// <summary>
    /// Name lookup ignores case, matching the case-insensitive sets in DcTableSpec.
    /// </summary>
    public DcColumn? Column(string name) => Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first identity column, or null when the table has none.
    /// </summary>
    public DcColumn? IdentityColumn => Columns.FirstOrDefault(c => c.IsIdentity);

    /// <summary>Wybór definicji do dopasowania: PK, w przeciwnym razie unikalna bez nullable, w ostateczności jakakolwiek.</summary>
    public DcUniqueKey? DefaultKey =>
        Keys.FirstOrDefault(k => k.IsPrimaryKey) ??
        Keys.FirstOrDefault(k => !k.HasNullable) ??
        Keys.FirstOrDefault();
}

/// <summary>Tabela do wyboru na liście (po dwóch stronach jednocześnie).</summary>
public sealed class DcTableEntry : System.ComponentModel.INotifyPropertyChanged
{
    private bool _selected;
    private string _settingsText = "";

    public required string Schema { get; init; }
    public required string Name { get; init; }
    public long SourceRows { get; init; }
    public long TargetRows { get; init; }

    public string DisplayName => Schema + "." + Name;
    /// <summary>
    /// Shows one number when both sides agree, for example "1 234", and otherwise source / target,
    /// for example "1 234 / 1 240".
    /// </summary>
    public string RowsText => SourceRows == TargetRows
        ? SourceRows.ToString("N0", DataCompare.Pl)
        : SourceRows.ToString("N0", DataCompare.Pl) + " / " + TargetRows.ToString("N0", DataCompare.Pl);

    public bool Selected
    {
        get => _selected;
        set
        {
            // The equality guard stops a PropertyChanged loop when a two-way binding writes the
            // same value back.
            if (_selected == value) return;
            _selected = value;
            OnChanged(nameof(Selected));
        }
    }

    /// <summary>Krótki opis ustawień tabeli (wykluczone kolumny, klucz, filtr) – żeby nie trzeba było ich pamiętać.</summary>
    public string SettingsText
    {
        get => _settingsText;
        set
        {
            // The equality guard raises the event only on a real change.
            if (_settingsText == value) return;
            _settingsText = value;
            OnChanged(nameof(SettingsText));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged([System.Runtime.CompilerServices.CallerMemberName] string? p = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(p));
}

/// <summary>Ustawienia porównania pojedynczej tabeli.</summary>
public sealed class DcTableSpec
{
    public required string Schema { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Each part is quoted separately so that a dot inside a schema or table name does not split
    /// the name.
    /// </summary>
    public string FullName => DataCompare.Q(Schema) + "." + DataCompare.Q(Name);

    /// <summary>Kolumny wykluczone ręcznie z porównania.</summary>
    public HashSet<string> Excluded { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Nazwy ręcznie wybranego klucza; null = klucz wykryty automatycznie.</summary>
    public List<string>? KeyColumns { get; set; }

    /// <summary>Wymuszone włączenia kolumn technicznych (z listy wykluczonych w oknie kolumn).</summary>
    public HashSet<string> ForceIncluded { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Warunek WHERE nałożony po obu stronach (ten sam predykat dla źródła i celu).</summary>
    public string? Where { get; set; }

    /// <summary>Czy kolumna jest wykluczona z porównania (wyjątek lub technical).</summary>
    public bool IsExcluded(DcColumn c, bool skipTechnical) =>
        Excluded.Contains(c.Name) || (skipTechnical && DataCompare.IsTechnical(c) && !ForceIncluded.Contains(c.Name));
}

/// <summary>Opcje całego porównania.</summary>
public sealed class DcOptions
{
    /// <summary>Limit wierszy na tabelę. 0 = bez limitu.</summary>
    public long RowLimit { get; init; } = 1_000_000;

    /// <summary>Maksymalna liczba różnic zapamiętywanych w pamięci na tabelę.</summary>
    public int MaxStoredDiffs { get; init; } = 500_000;

    /// <summary>Pomijaj kolumny techniczne (daty audytu).</summary>
    public bool SkipTechnical { get; init; } = true;

    /// <summary>
    /// When set, values that differ only in letter case or trailing spaces count as equal.
    /// </summary>
    public bool IgnoreCaseAndTrailingSpaces { get; init; }

    /// <summary>Odczyt w READ UNCOMMITTED (WITH (NOLOCK)) – bez blokad.</summary>
    public bool NoLock { get; init; }
}

/// <summary>Pojedyncza różnica dla wiersza.</summary>
public sealed class DcDiffRow
{
    public required DcRowStatus Status { get; init; }

    /// <summary>Wartości z tabeli źródłowej (null przy OnlyInTarget).</summary>
    public object?[]? Source { get; init; }

    /// <summary>Wartości z tabeli docelowej (null przy OnlyInSource).</summary>
    public object?[]? Target { get; init; }

    /// <summary>Indeksy kolumn (w kolejności porównania) różniących się wartościami.</summary>
    public int[]? Changed { get; init; }

    /// <summary>
    /// Any status other than the two one-sided ones is shown as a differing row.
    /// </summary>
    public string StatusText => Status switch
    {
        DcRowStatus.OnlyInSource => "Tylko w źródle",
        DcRowStatus.OnlyInTarget => "Tylko w celu",
        _ => "Różni się"
    };

    /// <summary>Wiersz z wartościami klucza do wyświetlania (ze źródła, a gdy go brak – z celu).</summary>
    public object?[]? KeyRow => Source ?? Target;
}

/// <summary>Wynik porównania jednej tabeli.</summary>
public sealed class DcTableResult : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>Kolumny wspólne, w kolejności źródła (kolejność indeksów wartości w wierszach).</summary>
    public List<DcColumn> Columns { get; } = [];
    /// <summary>Kolumny celu odpowiadające Columns (ten sam indeks → ta sama logiczna kolumna).</summary>
    public List<DcColumn> TargetColumns { get; } = [];
    /// <summary>true dla porównywanych kolumn (Columns), false dla pominiętych.</summary>
    public bool[] Compared { get; set; } = [];
    public required DcTableSpec Spec { get; init; }
    public DcTableInfo? SourceInfo { get; set; }
    public DcTableInfo? TargetInfo { get; set; }

    public string KeyName { get; set; } = "";
    public int KeyCount { get; set; }
    public long SourceRows { get; set; }
    public long TargetRows { get; set; }
    public long Identical { get; set; }
    public long OnlyInSource { get; set; }
    public long OnlyInTarget { get; set; }
    public long Different { get; set; }
    public bool RowsTruncated { get; set; }
    /// <summary>Porównanie w części tabeli (limit wierszy): PartialAtKey = ostatni klucz w porównaniu.</summary>
    public bool Partial { get; set; }
    public string? PartialAtKey { get; set; }
    public bool Cancelled { get; set; }
    public string? Error { get; set; }
    public TimeSpan Elapsed { get; set; }

    public List<string> SourceOnlyColumns { get; } = [];
    public List<string> TargetOnlyColumns { get; } = [];
    public List<string> ExcludedColumns { get; } = [];

    public List<DcDiffRow> Rows { get; } = [];

    public string DisplayName => Spec.Schema + "." + Spec.Name;
    /// <summary>
    /// Identical rows are not counted; a table with zero rows on both sides reports no differences.
    /// </summary>
    public bool HasDifferences => OnlyInSource + OnlyInTarget + Different > 0;
    public bool Ok => Error == null && !Cancelled;
    /// <summary>
    /// Error takes precedence over Cancelled, and both take precedence over the difference state;
    /// the "częściowo" suffix only qualifies the result.
    /// </summary>
    public string StatusText => Error != null ? "Błąd" : Cancelled ? "Przerwano" :
        HasDifferences ? (Partial ? "Różnice (częściowo)" : "Różnice") :
        (Partial ? "Identyczne (częściowo)" : "Identyczne");

    /// <summary>Wszystkie ostrzeżenia w jednej linii (do skryptu i okna szczegółów).</summary>
    public string NoteText
    {
        get
        {
            var notes = new List<string>();
            if (Error != null) notes.Add(Error);
            // PartialAtKey marks where the comparison stopped, so only rows up to and including
            // that key were checked on both sides.
            if (Partial) notes.Add("osiągnięto limit wierszy – porównano do klucza " + PartialAtKey);
            // Once MaxStoredDiffs is reached the counters keep growing but Rows stops, so a script
            // built from Rows would miss changes.
            if (RowsTruncated) notes.Add("nie zapamiętano wszystkich różnic (limit pamięci) – skrypt niepełny");
            // The key is listed only when there is no error, because after a failure KeyName may
            // describe a key that was never used.
            if (KeyName.Length > 0 && Error == null) notes.Add("klucz: " + KeyName);
            if (ExcludedColumns.Count > 0) notes.Add("pominięte: " + string.Join(", ", ExcludedColumns));
            if (SourceOnlyColumns.Count > 0) notes.Add("kolumny tylko w źródle: " + string.Join(", ", SourceOnlyColumns));
            if (TargetOnlyColumns.Count > 0) notes.Add("kolumny tylko w celu: " + string.Join(", ", TargetOnlyColumns));
            if (!string.IsNullOrWhiteSpace(Spec.Where)) notes.Add("WHERE " + Spec.Where.Trim());
            return string.Join("; ", notes);
        }
    }

    /// <summary>Czy tabela idzie do generowania skryptu (zaznaczenie na liście wyników).</summary>
    private bool _include = true;
    public bool Include
    {
        get => _include;
        set
        {
            // The equality guard raises the event only on a real change.
            if (_include == value) return;
            _include = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Include)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Wymusza odświeżenie wszystkich pól (INotifyPropertyChanged z pustym name).</summary>
    public void NotifyAll() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(null));

    /// <summary>Tekst klucza wiersza (np. dla listy i filtra).</summary>
    public string KeyText(DcDiffRow row)
    {
        // KeyRow is never null in practice because a diff row always carries at least one side; a
        // row with both Source and Target null would throw here.
        var vals = row.KeyRow!;
        var sb = new StringBuilder();
        for (int i = 0; i < KeyCount; i++)
        {
            if (i > 0) sb.Append(", ");
            // Key values are read from the first KeyCount slots of the row, so the key columns
            // must come first in the value order; values longer than 60 are shortened for display.
            sb.Append(DataCompare.Display(vals[i], 60));
        }
        return sb.ToString();
    }
}

/// <summary>Postęp pracy.</summary>
public readonly record struct DcProgress(int TableIndex, int TableCount, string Table,
    long SourceRows, long TargetRows, long SourceEstimate, long TargetEstimate, long Differences);
