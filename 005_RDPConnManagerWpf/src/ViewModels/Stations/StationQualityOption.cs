namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>One choice of the video quality picker: the value sent and the label shown.</summary>
public sealed record StationQualityOption(int Value, string Label);
