namespace SqlManager;

// ---------- Deadlock: analiza powodu deadlocka ----------

/// <summary>Ramka stosu procesu z deadlock-graphu: procedura
/// (<paramref name="Proc"/>) i wiersz (<paramref name="Line"/>).</summary>
public sealed record DlFrame(string Proc, int Line);

/// <summary>
/// Proces z deadlock-graphu: sesja, program, login, stacja, blokada, na którą
/// czekał, bufor wejściowy i ramki stosu.
/// </summary>
public sealed class DlProcess
{
    public string Id { get; init; } = "";
    public int Spid { get; init; }
    public string Host { get; init; } = "";
    public string App { get; init; } = "";
    public string Login { get; init; } = "";
    public string Database { get; init; } = "";
    public string Isolation { get; init; } = "";
    public string WaitResource { get; init; } = "";
    /// <summary>Tryb blokady, na którą czekał proces.</summary>
    public string LockMode { get; init; } = "";
    public string TranName { get; init; } = "";
    public long WaitTimeMs { get; init; }
    public DateTime? TranStarted { get; init; }
    public DateTime? LastBatch { get; init; }
    public long LogUsed { get; init; }
    public string InputBuf { get; init; } = "";
    public List<DlFrame> Frames { get; } = [];
    public bool IsVictim { get; set; }
    public string Letter { get; set; } = "";

    /// <summary>
    /// Operator ERP XL z nazwy programu: pola rozdzielone dwukropkiem,
    /// operator w piątym polu.
    /// </summary>
    public string? XlOperator =>
        App.StartsWith("Comarch ERP XL", StringComparison.OrdinalIgnoreCase)
        && App.Split(':') is { Length: >= 6 } p && p[4].Trim() is { Length: > 0 } op ? op : null;

    /// <summary>
    /// For ERP XL programs the full name is shortened. An empty program name shows a placeholder.
    /// </summary>
    public string AppShort => App.StartsWith("Comarch ERP XL", StringComparison.OrdinalIgnoreCase)
        ? "ERP XL" : App.Length > 0 ? App : "(program nieznany)";

    /// <summary>
    /// Parts that are missing are dropped. The XL operator is shown instead of the login when it
    /// can be read from the program name.
    /// </summary>
    public string Who => string.Join(", ",
        new[] { (string?)AppShort,
            XlOperator is { } op ? "operator " + op : Login.Length > 0 ? "login " + Login : null,
            Host.Length > 0 ? "stacja " + Host : null }
        .Where(x => x is not null));

    /// <summary>Procedury z łańcucha (ramka adhoc/unknown nie jest winną procedurą).</summary>
    public IEnumerable<string> Procedures => Frames
        .Select(f => f.Proc)
        .Where(p => !p.Equals("adhoc", StringComparison.OrdinalIgnoreCase)
                 && !p.Equals("unknown", StringComparison.OrdinalIgnoreCase)
                 && p.Length > 0)
        .Distinct(StringComparer.OrdinalIgnoreCase);
}
