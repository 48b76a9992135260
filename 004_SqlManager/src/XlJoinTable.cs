namespace SqlManager;

/// <summary>
/// One table of the FROM clause built for a join path — the raw name, its schema and the
/// qualifier it is rendered with.
/// </summary>
public sealed record XlJoinTable(string Table, string Schema, string Qualifier);
