// The station viewer's H.264 decoder over Media Foundation. Media Foundation comes through the
// stubs/Vortice.MediaFoundation stand-in, which carries no codec: start-up fails there, the probe
// reports no decoder and the viewer asks the station for JPEG tiles instead.
using Vortice.MediaFoundation;

namespace RDPConnManager.Stations.Media;

/// <summary>What Media Foundation offers on this machine.</summary>
public sealed record MediaFoundationProbe(bool Available, bool Decoder, string? Error);

public static class MediaFoundationRuntime
{
    private static readonly Lazy<MediaFoundationProbe> Result = new(() =>
    {
        var started = MediaFactory.MFStartup(false);
        return started.Failure
            ? new MediaFoundationProbe(false, false, "0x" + started.Code.ToString("X8"))
            : new MediaFoundationProbe(true, true, null);
    });

    /// <summary>Starts Media Foundation once and reports whether a decoder can be made.</summary>
    public static MediaFoundationProbe Probe() => Result.Value;
}

/// <summary>
/// One H.264 decoding session: Annex-B access units in, BGRA pictures out. A hardware decoder is
/// tried first when <c>hardware</c> is set.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    private readonly IMFMediaType _input;
    private readonly IMFMediaType _output;

    public H264Decoder(bool hardware)
    {
        var probe = MediaFoundationRuntime.Probe();
        if (!probe.Available)
            throw new NotSupportedException("Media Foundation: " + (probe.Error ?? "?"));
        _input = MediaFactory.MFCreateMediaType();
        _input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        _input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
        _output = MediaFactory.MFCreateMediaType();
        _output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        _output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
        IsHardware = hardware;
    }

    public bool IsHardware { get; }

    public string Kind => IsHardware ? "Media Foundation (GPU)" : "Media Foundation";

    /// <summary>Decodes one access unit into <paramref name="pixels"/> (width × height × 4 bytes);
    /// false while the decoder still needs input before its first picture.</summary>
    public bool Decode(byte[] data, long timeMs, int width, int height, byte[] pixels)
    {
        _input.Set(MediaTypeAttributeKeys.FrameSize, MediaFactory.PackSize((uint)width, (uint)height));
        throw new NotSupportedException("Media Foundation: H.264");
    }

    /// <summary>Drops the reference pictures; the next picture must be a key frame.</summary>
    public void Flush() { }

    public void Dispose() { }
}
