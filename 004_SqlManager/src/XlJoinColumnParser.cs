/*
 * Immutable records describe join suggestions; the table suggestion composes "table alias ON
 * condition" text and can prefix a schema when inserted.
 */
namespace SqlManager;

public sealed record XlJoinTableSuggestion(
    string Table,
    string Alias,
    string Condition,
    string Detail,
    string Tooltip,
    XlJoinTable? Other,
    bool FromDocumentation)
{
    public string Text =>
        $"{Table} {Alias} ON {Condition}";

    /// <summary>
    /// A null or empty schema yields the bare text; schema "dbo" gives "dbo.T a ON cond".
    /// </summary>
    public string InsertText(string schema) =>
        (string.IsNullOrEmpty(schema) ? "" : schema + ".") + Text;
}

public sealed record XlJoinCondition(
    string Condition,
    string Detail,
    string Tooltip,
    XlJoinTable? Other,
    bool FromDocumentation);
