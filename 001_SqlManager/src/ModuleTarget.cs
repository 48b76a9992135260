namespace SqlManager;

/// <summary>
/// Kontekst modułu do którego użytkownik wgrywa SQL.
/// </summary>
public sealed record ModuleTarget(string Kind, string Schema, string Name);
