/*
 * Data types for library queries and their parameters, serialized to library.json and to export
 * files. LibraryQuery.Clone copies a query together with each of its parameters, so a copy can be
 * edited without changing the original. QueryParameter.ParseOptions turns the Options text into
 * the value and label pairs that list parameters use.
 */
using System.Text.Json.Serialization;

namespace SqlManager;

/// <summary>
/// Zapisane zapytanie biblioteki wraz z parametrami.
/// </summary>
public sealed class LibraryQuery
{
    /// <summary>
    /// Every new instance gets a fresh 32-digit hexadecimal Id; deserialization replaces it with
    /// the stored one when the data has one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Description { get; set; }
    public string Sql { get; set; } = "";
    public List<QueryParameter> Parameters { get; set; } = new();

    /// <summary>
    /// Not serialized, so the flag is set only in code: true for built-in templates, false for
    /// loaded and imported queries.
    /// </summary>
    [JsonIgnore] public bool BuiltIn { get; set; }
    public DateTime? Created { get; set; }
    public DateTime? Modified { get; set; }
    public DateTime? LastUsed { get; set; }
    public int UseCount { get; set; }

    public LibraryQuery Clone(bool newId = false)
    {
        // Copies all fields and then gives the copy its own list of cloned parameters; strings are
        // shared, being immutable.
        var c = (LibraryQuery)MemberwiseClone();
        c.Parameters = Parameters.Select(p => p.Clone()).ToList();
        // A new Id is taken only on request; the callers shown all pass false and keep the
        // original Id.
        if (newId) c.Id = Guid.NewGuid().ToString("N");
        return c;
    }
}

public sealed class QueryParameter
{
    public string Name { get; set; } = "";
    public string Label { get; set; }
    public QueryParamType Type { get; set; }
    public string Default { get; set; }
    public string Description { get; set; }
    /// <summary>Lista wartości w postaci <c>wartość=etykieta</c>, rozdzielana średnikami.</summary>
    public string Options { get; set; }

    [JsonIgnore] public string DisplayLabel => string.IsNullOrWhiteSpace(Label) ? Name : Label;

    public QueryParameter Clone() => (QueryParameter)MemberwiseClone();

    /// <summary>Parsuje <see cref="Options"/> ("1=prawda;0=fałsz") na listę wartości. Zwraca pustą listę gdy nie podano.</summary>
    public List<(string Value, string Label)> ParseOptions()
    {
        var list = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(Options)) return list;
        foreach (var part in Options.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            // An option without = uses the same text as value and label. Only the first = splits,
            // so 1=tak; 0 gives the pairs 1 with tak and 0 with 0.
            if (eq < 0) list.Add((part, part));
            else list.Add((part[..eq].Trim(), part[(eq + 1)..].Trim()));
        }
        return list;
    }
}
