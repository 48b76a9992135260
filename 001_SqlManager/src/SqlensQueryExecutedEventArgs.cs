namespace SqlManager;

/// <summary>Wykonane zapytanie zgłaszane hostowi (dziennik audytu hosta).</summary>
public sealed class SqlensQueryExecutedEventArgs(string sql, string database, TimeSpan duration, int? rows, Exception? error) : EventArgs
{
    public string Sql { get; } = sql;
    public string Database { get; } = database;
    public TimeSpan Duration { get; } = duration;
    public int? Rows { get; } = rows;
    public Exception? Error { get; } = error;
    /// <summary>
    /// Filled through object initializers after construction, so a handler must treat each as
    /// possibly unset: null for the strings, false for the flags.
    /// </summary>
    public string? ConnectionName { get; init; }
    public string? Server { get; init; }
    public string? Kind { get; init; }
    public bool Cancelled { get; init; }
    public bool IsProduction { get; init; }
    public bool ModifiesData { get; init; }
}
