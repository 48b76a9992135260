namespace RDPConnManager.Wpf.ViewModels;

/// <summary>What the tabs need from an open client card.</summary>
public interface IClientCard
{
    event EventHandler? TitleChanged;
    event EventHandler? CloseRequested;

    string ClientId { get; }
    bool IsDirty { get; }
    bool Save();
    void ReloadAll(bool force = false);
    void FocusName();
    /// <summary>Shows the named item (and its entity) on the card.</summary>
    void Reveal(string kind, string id, string? entityType = null, string? entityId = null);
}
