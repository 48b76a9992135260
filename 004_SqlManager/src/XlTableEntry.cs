namespace SqlManager;

/// <summary>Pozycja indeksu „Tabele bazy danych": nazwa sql, prefiks kolumn, opis tabeli.</summary>
public sealed record XlTableEntry(string Name, string Prefix, string Description);
