using System.Collections.Concurrent;
using System.Data;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Jedna sekcja raportu – ikona, tytuł, SQL, opcjonalna wskazówka.</summary>
public sealed record XRaySection(string Title, string Glyph, string Sql, string? Hint = null);

/// <summary>Powiązany obiekt wraz z rolami powiązania.</summary>
public sealed record XRayLink(int Typ, int Numer, string Name, IReadOnlyList<string> Roles)
{
    public string TypeLabel
    {
        get
        {
            // A null GID falls back to showing the raw type number, so an unknown type still gets
            // a readable label instead of failing.
            var g = XlTypes.GetGid(Typ);
            return g is null ? $"GID {Typ}" : g.Code + " – " + g.Name;
        }
    }
}

/// <summary>Kandydat do raportu: typ, numer i nazwa obiektu.</summary>
public sealed record XRayCandidate(int Typ, int Numer, string Name)
{
    public string TypeLabel
    {
        get
        {
            var g = XlTypes.GetGid(Typ);
            return g is null ? $"GID {Typ}" : g.Code + " – " + g.Name;
        }
    }
}

/// <summary>Wynik pojedynczej sekcji raportu – tabela albo błąd.</summary>
public sealed class XRaySectionResult
{
    public required XRaySection Section { get; init; }
    public DataTable? Table { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Zero both when the section failed with an error and when the query returned no rows. Check
    /// Error to tell them apart.
    /// </summary>
    public int Rows => Table?.Rows.Count ?? 0;
}

/// <summary>Pełny raport X-Ray dla jednego obiektu.</summary>
public sealed class XRayResult
{
    public int Typ { get; init; }
    public int Numer { get; init; }
    public string Name { get; init; } = "";
    public string TypeLabel { get; init; } = "";
    public string Kind { get; init; } = "";
    /// <summary>
    /// Label/value pairs are kept in insertion order.
    /// </summary>
    public List<(string Label, string Value)> Facts { get; } = [];
    public List<XRayLink> Links { get; } = [];
    /// <summary>
    /// Set when loading the linked records failed. Links may then be empty even though the record
    /// has links.
    /// </summary>
    public string? LinksError { get; set; }
    public List<XRaySectionResult> Sections { get; } = [];
    public TimeSpan Elapsed { get; set; }
}
