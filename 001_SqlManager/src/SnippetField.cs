namespace SqlManager;

/// <summary>Punkt wstawienia ${n:domyślna} / $n$: numer oraz offset i długość w rozwiniętym tekście.</summary>
public sealed record SnippetField(int Number, int Offset, int Length);
