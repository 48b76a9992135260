/*
 * Mutable formatter settings whose defaults are uppercase keywords, a four-space indent, commas
 * not first, one column per line and 120-character lines.
 */
namespace SqlManager;

public sealed class SqlFormatOptions
{
    public bool UppercaseKeywords { get; set; } = true;
    public int IndentSize { get; set; } = 4;
    public bool CommaFirst { get; set; } = false;
    public bool OneColumnPerLine { get; set; } = true;
    public int MaxLineLength { get; set; } = 120;
}
