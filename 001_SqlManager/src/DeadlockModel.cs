using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlManager;

/// <summary>Zasób, na który deadlock czekał — klucz, strona albo inny obiekt.</summary>
public sealed class DlResource
{
    /// <summary>Tryb w jakim czekano (X, U, S…).</summary>
    public string Mode { get; init; } = "";

    /// <summary>Typ zasobu wg XML-a raportu.</summary>
    public string Kind { get; init; } = "";

    /// <summary>Tabela, której dotyczy zasób.</summary>
    public string Object { get; init; } = "";

    /// <summary>Indeks.</summary>
    public string Index { get; init; } = "";

    /// <summary>Baza danych (ID lub nazwa, jak podał SQL Server).</summary>
    public string Database { get; init; } = "";

    /// <summary>Szczegół — identyfikator strony, klucza itp.</summary>
    public string Detail { get; init; } = "";

    /// <summary>Kto trzymał blokadę na tym zasobie (identyfikator procesu).</summary>
    public List<(string ProcessId, string Mode)> Owners { get; } = new();

    /// <summary>Kto na nią czekał — zapytanie i tryb.</summary>
    public List<(string ProcessId, string Mode, string Statement)> Waiters { get; } = new();

    /// <summary>Opis zasobu po polsku.</summary>
    public string Label
    {
        get
        {
            // Placeholder keeps the label readable when the report gives no object name; Database
            // and Detail get no such fallback and may leave a bare word.
            string table = Object.Length > 0 ? Object : "(obiekt nieznany)";
            // Leading space is part of the suffix so an empty index adds nothing to the pagelock
            // and hobtlock texts.
            string idx = Index.Length > 0 ? $" (indeks {Index})" : "";
            // Kind values are matched case-sensitively as the report spells them; any unknown kind
            // falls to the last arm, which yields an empty string when both Kind and Object are
            // empty.
            return Kind switch
            {
                "keylock" => Index.Length > 0 ? $"klucz indeksu {Index} tabeli {table}" : $"klucz indeksu tabeli {table}",
                "pagelock" => $"stronę {Detail} tabeli {table}{idx}",
                "ridlock" => $"wiersz (RID {Detail}) tabeli {table}",
                "objectlock" => $"całą tabelę {table}",
                "hobtlock" => $"partycję tabeli {table}{idx}",
                "databaselock" => $"bazę {Database}",
                "metadatalock" => ("metadane " + Detail).Trim(),
                "exchangeEvent" => "wymianę danych między wątkami zapytania równoległego",
                "threadpool" => "wolny wątek roboczy serwera",
                "applock" => ("blokadę aplikacyjną " + Detail).Trim(),
                _ => (Kind + " " + table).Trim(),
            };
        }
    }

    /// <summary>Obiekt i indeks w jednej komórce tabeli; bez obiektu — opis zasobu.</summary>
    public string TableIndex => Object.Length > 0
        ? (Index.Length > 0 ? Object + " › " + Index : Object)
        : Label;
}

/// <summary>Jeden raport deadlocka.</summary>
public sealed class DeadlockReport
{
    /// <summary>Czas zdarzenia.</summary>
    public DateTime Time { get; init; }

    /// <summary>Procesy uczestniczące w zatorze.</summary>
    public List<DlProcess> Processes { get; } = new();

    /// <summary>Zasoby, na które wątki czekały.</summary>
    public List<DlResource> Resources { get; } = new();

    /// <summary>XML deadlocka w surowej postaci.</summary>
    public string Xml { get; init; } = "";

    /// <summary>
    /// A report may name more than one victim; Victim below takes only the first of these.
    /// </summary>
    public IEnumerable<DlProcess> Victims => Processes.Where(p => p.IsVictim);

    /// <summary>Pierwsza ofiara z listy procesów.</summary>
    public DlProcess? Victim => Processes.FirstOrDefault(p => p.IsVictim);

    /// <summary>Tabele, na których rozegrał się zator — bez powtórzeń, po kolejności wystąpienia.</summary>
    public List<string> Tables => Resources.Where(r => r.Object.Length > 0).Select(r => r.Object).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// Falls back to resource labels when no resource names a table, so the cell is never blank
    /// while resources exist; empty only when Resources is empty too. Labels are de-duplicated
    /// case-sensitively, unlike table names.
    /// </summary>
    public string TablesText => Tables.Count > 0 ? string.Join(", ", Tables) : string.Join(", ", Resources.Select(r => r.Label).Distinct());

    /// <summary>
    /// Fixed format, independent of the current culture, e.g. 2024-03-05 14:07:09.
    /// </summary>
    public string TimeText => Time.ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// Null when no process is flagged as victim, so the placeholder is shown instead.
    /// </summary>
    public string VictimText => Victim?.Who ?? "(brak ofiary w raporcie)";
    /// <summary>Baza albo bazy, których dotyczy zator.</summary>
    public string Databases => string.Join(", ", Processes.Select(p => p.Database)
        .Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
}

/// <summary>Wynik wczytania listy deadlocków.</summary>
public sealed class DeadlockLoad
{
    /// <summary>Skąd wzięła się lista — nazwa ścieżki albo tabeli.</summary>
    public string Source { get; set; } = "";
    /// <summary>
    /// Holds only the reports that were read; unreadable entries are counted in Skipped, not kept
    /// here.
    /// </summary>
    public List<DeadlockReport> Reports { get; } = new();

    /// <summary>Ostrzeżenie do pokazania w stopce.</summary>
    public string? Warning { get; set; }

    /// <summary>Najstarsze zdarzenie na liście — pokazuje, jak daleko sięga zapamiętana historia.</summary>
    public DateTime? Oldest { get; set; }

    /// <summary>Ile wpisów pominięto, bo nie dawało się ich odczytać.</summary>
    public int Skipped { get; set; }
}
