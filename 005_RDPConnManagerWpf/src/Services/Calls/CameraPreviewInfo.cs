namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>Format of a started camera preview.</summary>
public sealed record CameraPreviewInfo(int Width, int Height, int FrameRate, string Label);
