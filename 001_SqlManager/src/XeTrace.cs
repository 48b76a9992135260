using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Klient serwera (stacja, program, login) z liczbą sesji.</summary>
public sealed record XeClient(string Host, string Program, string Login, int Sessions, string Databases)
{
    /// <summary>Jednowierszowy opis pozycji na liście.</summary>
    public string Label => $"{(Host.Length > 0 ? Host : "(bez nazwy stacji)")}  ·  {(Program.Length > 0 ? Program : "(bez nazwy programu)")}  ·  {Login}";

    /// <summary>Podpis: ile sesji i na jakich bazach.</summary>
    public string Details => $"{Sessions} {(Sessions == 1 ? "sesja" : Sessions % 10 is >= 2 and <= 4 && Sessions % 100 is < 12 or > 14 ? "sesje" : "sesji")}"
        + (Databases.Length > 0 ? " · bazy: " + Databases : "");
}

/// <summary>Opcje nagrywania ruchu klienta przez XE.</summary>
public sealed class XeCaptureOptions
{
    public string? Host { get; init; }
    public string? Program { get; init; }
    public string? Login { get; init; }
    public string? Database { get; init; }
    public bool Statements { get; init; } = true;
}
/// <summary>Zdarzenie XE.</summary>
public sealed class XeEvent
{
    /// <summary>
    /// Cached on first read so the text scan and noise check run once per event. The inputs are
    /// init-only, so the cached values stay valid.
    /// </summary>
    private bool? _isWrite, _isNoise;
    /// <summary>
    /// Seq and Time together give the order of events in the list.
    /// </summary>
    public long Seq { get; init; }
    public DateTime Time { get; init; }
    public XeKind Kind { get; init; }
    public string Text { get; init; } = "";
    public string Database { get; init; } = "";
    public string? ObjectName { get; init; }
    public string? ObjectType { get; init; }
    public int NestLevel { get; init; }
    /// <summary>
    /// Duration and CPU are in microseconds. For example, 2500 µs shows as 2.5 ms in DurationMs and
    /// CpuMs.
    /// </summary>
    public long DurationUs { get; init; }
    public long CpuUs { get; init; }
    public long Reads { get; init; }
    public long Writes { get; init; }
    public long RowCount { get; init; }
    public int? ErrorNumber { get; init; }
    public int? Severity { get; init; }
    public int SessionId { get; init; }

    /// <summary>Godzina zdarzeń — w kolejności.</summary>
    public string TimeText => Time.ToString("HH:mm:ss.fff");

    /// <summary>Czas w ms — dokładniej niż sekundy.</summary>
    public double DurationMs => DurationUs / 1000.0;

    /// <summary>Procesor w ms.</summary>
    public double CpuMs => CpuUs / 1000.0;

    /// <summary>Czytelny opis rodzaju zdarzenia.</summary>
    public string KindText => Kind switch
    {
        XeKind.Batch => "wsad SQL",
        XeKind.Rpc => "wywołanie RPC",
        XeKind.Statement => ObjectType is { } t && t.StartsWith("TR", StringComparison.OrdinalIgnoreCase) ? "w wyzwalaczu"
            : ObjectType is { } x && (x.Contains("FUNC", StringComparison.OrdinalIgnoreCase) || x is "FN" or "TF" or "IF") ? "w funkcji" : "w procedurze",
        _ => "błąd",
    };

    /// <summary>Czy zdarzenie mówi o błędzie.</summary>
    public bool IsError => Kind == XeKind.Error;

    /// <summary>Czy zdarzenie zmienia coś w bazie — zapis albo definicja.</summary>
    public bool IsWrite => _isWrite ??= Kind != XeKind.Error && XeAnalysis.IsWriteStatement(Text);

    /// <summary>Pierwszy wiersz zdarzenia — żeby je poszukać.</summary>
    public string FirstLine
    {
        get
        {
            // Splitting on '\n' and trimming also removes a trailing '\r' from CRLF text. Blank
            // leading lines are skipped. Empty or whitespace-only text gives "".
            var line = Text.Split('\n')
                .Select(l => l.Trim())
                .FirstOrDefault(l => l.Length > 0) ?? "";
            // Lines are cut at 300 characters and marked with "…" so list rows stay short. A
            // 450-character line becomes its first 300 characters plus the ellipsis. A line of
            // exactly 300 characters is kept whole.
            return line.Length > 300 ? line[..300] + "…" : line;
        }
    }

    /// <summary>Czy zdarzenie to zapytanie, na które diagnostyka nie znajdzie wniosku.</summary>
    public bool IsNoise => _isNoise ??= XeAnalysis.IsNoise(this);
}
