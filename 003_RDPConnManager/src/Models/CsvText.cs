namespace RDPConnManager.Models;

/// <summary>CSV cells that spreadsheets read back as the same text.</summary>
public static class CsvText
{
    /// <summary>The value as a cell: quoted, with quotes doubled, when it holds the separator, a quote or a line break.</summary>
    public static string Cell(string? value, char separator)
    {
        var text = value ?? "";
        return text.IndexOfAny([separator, '"', '\r', '\n']) >= 0 ? Quote(text) : text;
    }

    /// <summary>A semicolon-separated cell; <paramref name="always"/> quotes it even when it needs no quotes.</summary>
    public static string Quoted(string? value, bool always)
        => always ? Quote(value ?? "") : Cell(value, ';');

    private static string Quote(string text) => "\"" + text.Replace("\"", "\"\"") + "\"";
}
