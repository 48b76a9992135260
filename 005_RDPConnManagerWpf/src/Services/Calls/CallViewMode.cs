namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>What the engine's page shows in an attached view; the page receives the name in lower case.</summary>
public enum CallViewMode
{
    Hidden,
    /// <summary>The local camera preview.</summary>
    Preview,
    /// <summary>The call's video tiles.</summary>
    Call,
}
