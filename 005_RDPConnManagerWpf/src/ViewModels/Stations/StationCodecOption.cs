namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>One choice of the video codec picker: the value sent and the label shown.</summary>
public sealed record StationCodecOption(string Value, string Label);
