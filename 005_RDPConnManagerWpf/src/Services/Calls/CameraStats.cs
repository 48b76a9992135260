namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>What the camera is capturing right now: the capture size, the frame rate (and whether it
/// was measured), the active background effect, the capture level and the processing time per frame.</summary>
public sealed record CameraStats(int Width, int Height, int FrameRate, bool Measured, string Effect,
    int Level, int FrameMs);
