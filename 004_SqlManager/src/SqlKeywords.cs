namespace SqlManager;

/// <summary>
/// T-SQL word lists shared by the editor's completion, object-name quoting and alias choice.
/// Keywords and functions come from the formatter's own sets, so both always agree.
/// </summary>
public static class SqlKeywords
{
    /// <summary>Reserved and contextual keywords, upper case, sorted.</summary>
    public static IReadOnlyList<string> Keywords { get; } =
        [.. SqlFormatter.Reserved.Concat(SqlFormatter.Contextual).Distinct().Order(StringComparer.Ordinal)];

    /// <summary>Built-in functions, then the @@ system functions.</summary>
    public static IReadOnlyList<string> Functions { get; } =
    [
        .. SqlFormatter.Builtins.Order(StringComparer.Ordinal),
        "@@CONNECTIONS", "@@CPU_BUSY", "@@DATEFIRST", "@@DBTS", "@@ERROR", "@@FETCH_STATUS", "@@IDENTITY",
        "@@LANGUAGE", "@@LOCK_TIMEOUT", "@@MAX_CONNECTIONS", "@@NESTLEVEL", "@@OPTIONS", "@@PROCID",
        "@@ROWCOUNT", "@@SERVERNAME", "@@SERVICENAME", "@@SPID", "@@TRANCOUNT", "@@VERSION",
    ];

    public static IReadOnlyList<string> DataTypes { get; } =
    [
        "bigint", "binary", "bit", "char", "cursor", "date", "datetime", "datetime2", "datetimeoffset", "decimal",
        "float", "geography", "geometry", "hierarchyid", "image", "int", "money", "nchar", "ntext", "numeric",
        "nvarchar", "real", "rowversion", "smalldatetime", "smallint", "smallmoney", "sql_variant", "sysname",
        "table", "text", "time", "timestamp", "tinyint", "uniqueidentifier", "varbinary", "varchar", "xml",
    ];

    /// <summary>True for a T-SQL reserved word in any letter case; such a name must be bracketed.</summary>
    public static bool IsReserved(string word) => SqlFormatter.Reserved.Contains(word.ToUpperInvariant());
}
