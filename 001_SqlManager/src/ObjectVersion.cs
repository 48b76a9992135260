namespace SqlManager;

/// <summary>Zapisana wersja definicji obiektu bazy: plik .sql w historii i opcjonalny commit Git.</summary>
public sealed class ObjectVersion
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public DateTime Time { get; set; }
    public string User { get; set; } = "";
    public string Reason { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string? GitCommit { get; set; }

    public string KindText => ObjectVersionStore.KindLabel(Kind);
    public string TimeText => Time.ToString("yyyy-MM-dd HH:mm:ss");
    public string ShortCommit => GitCommit is { Length: > 7 } c ? c[..7] : GitCommit ?? "";
}
