using System.IO;

namespace SqlManager;

/// <summary>
/// Ustawienia eksportu (§5.5–§5.7).
/// </summary>
public sealed class ExportOptions
{
    /// <summary>Format eksportu.</summary>
    public ExportFormat Format { get; set; } = ExportFormat.Xlsx;

    /// <summary>Ścieżka pliku/folderu.</summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Semicolon suits locales where the comma is the decimal separator.
    /// </summary>
    public char CsvSeparator { get; set; } = ';';
    /// <summary>BOM UTF‑8 na początku CSV — domyślnie WŁĄCZONY: bez niego Excel
    /// traktuje plik jak ANSI-1250 i psuje polskie znaki.</summary>
    public bool CsvBom { get; set; } = true;
    /// <summary>Czy kolumny data/czas w Excelu mają być typowane (domyślnie tak).</summary>
    public bool XlDates { get; set; } = true;
    /// <summary>Nagłówek kolumn (domyślnie tak).</summary>
    public bool Header { get; set; } = true;

    /// <summary>
    /// Shallow copy is enough here: every field is a value type or an immutable string, so edits to
    /// the copy never reach the original.
    /// </summary>
    public ExportOptions Clone() => (ExportOptions)MemberwiseClone();
}

/// <summary>Wynik eksportu do raportu sukcesu: zbiorczy stan wszystkich plików eksportu.</summary>
public sealed record ExportResult(
    int ResultSets,
    long Rows,
    IReadOnlyList<string> Files,
    bool TruncatedToExcelLimit);
