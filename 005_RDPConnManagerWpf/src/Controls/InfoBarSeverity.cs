namespace RDPConnManager.Wpf.Controls;

/// <summary>The tone of an <see cref="InfoBar"/> message.</summary>
public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error,
}
