namespace SqlManager;

/// <summary>Rozwinięta treść fragmentu: tekst, pozycja kursora ($CURSOR$) i punkty wstawienia.</summary>
public sealed record SnippetExpansion(string Text, int? Cursor, IReadOnlyList<SnippetField> Fields);
