namespace RDPConnManager.Link.Stations;

/// <summary>What the viewer asks of the station's screen stream: the codec (<c>h264</c> or
/// <c>jpeg</c>), the picture quality 1–100, and whether input is sent at all.</summary>
public sealed record StationViewSettings(string Codec = "jpeg", int Quality = 70, bool ViewOnly = false);
