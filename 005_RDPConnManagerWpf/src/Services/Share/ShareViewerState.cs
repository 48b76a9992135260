namespace RDPConnManager.Wpf.Services.Share;

/// <summary>One viewer of a served share as the owner's panel shows it: relay peer id, who it is,
/// its state text, the short authentication string once the key exchange is done, and whether it
/// holds the control.</summary>
public sealed record ShareViewerState(ushort Id, string Login, string Name, string Status, string? Sas, int? LatencyMs, bool HasControl);
