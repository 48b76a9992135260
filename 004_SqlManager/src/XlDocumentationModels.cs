using System.IO.Compression;
using System.Text.RegularExpressions;

namespace SqlManager;

public sealed class XlColumnDoc
{
    public string SqlName { get; init; } = "";
    public string SqlType { get; init; } = "";
    public bool IsKey { get; init; }
    public string Description { get; init; } = "";
    /// <summary>Pełniejszy opis (często listy wartości: „1 - zwykły, 2 - abonamentowy…").</summary>
    public string LongDescription { get; init; } = "";
    public string Group { get; init; } = "";
    public string Initial { get; init; } = "";
    public string Options { get; init; } = "";

    /// <summary>Pełny tekst: opis skrócony (gdy bywa) plus pełny; gdy pełny zaczyna się od skróconego, sam pełny.</summary>
    public string FullText => Description.Length == 0 ? LongDescription
        : LongDescription.Length == 0 ? Description
        : LongDescription.StartsWith(Description) ? LongDescription
        : Description + Environment.NewLine + LongDescription;

    /// <summary>Tekst do rzucania w wiersz: krótkie linie (listy wartości, właściwości) zlepia w jedną,
    /// żeby zostawić wiersze sensowną wysokość — ale tylko gdy to rzeczywiście krótkie wpisy, nie zdania rozbite na linie.</summary>
    public string DisplayText
    {
        get
        {
            // Splits on Environment.NewLine, so text with other line endings stays one line and is
            // never joined.
            var lines = FullText.Split(Environment.NewLine).Where(l => l.Trim().Length > 0).ToList();
            // Joins only when there are more than 6 non-blank lines averaging at most 28
            // characters, e.g. 8 lines of about 12 characters each; the average counts untrimmed
            // lengths.
            return lines.Count > 6 && lines.Average(l => l.Length) <= 28
                ? string.Join("   ·   ", lines.Select(l => l.Trim()))
                : FullText;
        }
    }
}

public sealed class XlIndexDoc
{
    public string SqlName { get; init; } = "";
    public List<string> Columns { get; } = new();
    public bool Primary { get; init; }
    public bool Unique { get; init; }
    public string Options { get; init; } = "";
    public string Description { get; init; } = "";
    public string ColumnsText => string.Join(", ", Columns);
    public string Kind => Primary ? "klucz główny" : Unique ? "unikalny" : "";
}

public sealed class XlRelationDoc
{
    /// <summary>true = ta tabela jest nadrzędna względem <see cref="Other"/> (klucz obcy w drugiej tabeli).</summary>
    public bool Outgoing { get; init; }
    public string Direction => Outgoing ? "→ podrzędna" : "← nadrzędna";
    public string Other { get; init; } = "";
    public string Type { get; init; } = "";
    public string Join { get; init; } = "";
}

public sealed class XlTableDoc
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string LongDescription { get; init; } = "";
    public string Prefix { get; init; } = "";
    public string Aliases { get; init; } = "";
    public string Owner { get; init; } = "";
    /// <summary>
    /// Lookups by column name ignore case, matching the case-insensitive caching in XlColumnInfo.
    /// </summary>
    public Dictionary<string, XlColumnDoc> Columns { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<XlColumnDoc> ColumnList { get; } = new();
    public List<XlIndexDoc> Indexes { get; } = new();
    public List<XlRelationDoc> Relations { get; } = new();

    /// <summary>Opis/tekst kolumny wg dokumentacji; pełny (łącznie z listami wartości) albo skrócony (pierwsza linia).</summary>
    public string? ColumnText(string column, bool full = false)
    {
        if (!Columns.TryGetValue(column, out var doc)) return null;
        // Short text falls back to the first line of the long description when the short one is
        // empty.
        var txt = full ? doc.FullText : doc.Description.Length > 0 ? doc.Description : FirstLine(doc.LongDescription);
        // With no text at all, the group name is used; null only when that is empty too.
        if (txt.Length == 0 && doc.Group.Length > 0) txt = doc.Group;
        return txt.Length == 0 ? null : txt;
    }
    private static string FirstLine(string s) { var i = s.IndexOfAny(['\r', '\n']); return (i < 0 ? s : s[..i]).Trim(); }
}
