namespace SqlManager;

/// <summary>Fragment kodu rozwijany z klucza (np. „sel” + Tab): wbudowany albo własny użytkownika.</summary>
public sealed class SqlSnippet
{
    public string Key { get; set; } = "";
    public string Description { get; set; } = "";
    public string Body { get; set; } = "";
    public bool BuiltIn { get; set; }
}
