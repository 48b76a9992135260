namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>A peer or local participant in a group-call video view.</summary>
public sealed record CallVideoTile(
    string Id,
    string Name,
    string Login,
    string Status,
    bool Muted,
    bool Video,
    bool Screen,
    bool Ringing);
