namespace RDPConnManager.Wpf.Services;

/// <summary>The icon and tone of a message dialog.</summary>
public enum DialogKind
{
    Info,
    Question,
    Warning,
    Error,
}
