// The station viewer's H.264 decoder over Media Foundation: a decoder transform (MFT) found by
// MFTEnumEx, fed Annex-B access units and drained into top-down BGRA pictures.
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace RDPConnManager.Stations.Media;

/// <summary>What Media Foundation offers on this machine.</summary>
public sealed record MediaFoundationProbe(bool Available, bool Decoder, string? Error);

public static class MediaFoundationRuntime
{
    /// <summary>Video decoders that take H.264.</summary>
    internal static readonly RegisterTypeInfo H264Input = new() { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = VideoFormatGuids.H264 };

    // Media Foundation stays started for the process once the probe has started it.
    private static readonly Lazy<MediaFoundationProbe> Result = new(() =>
    {
        var started = MediaFactory.MFStartup(false);
        if (started.Failure)
            return new MediaFoundationProbe(false, false, "0x" + started.Code.ToString("X8"));
        var decoders = MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoDecoder,
            EnumFlag.SyncMft | EnumFlag.AsyncMft | EnumFlag.Hardware | EnumFlag.SortAndFilter, H264Input, null);
        foreach (var decoder in decoders)
            decoder.Dispose();
        return new MediaFoundationProbe(true, decoders.Length > 0, decoders.Length > 0 ? null : "H.264");
    });

    /// <summary>Starts Media Foundation once and reports whether an H.264 decoder transform can be found.</summary>
    public static MediaFoundationProbe Probe() => Result.Value;
}

/// <summary>
/// One H.264 decoding session: Annex-B access units in, BGRA pictures out. A hardware decoder is
/// tried first when <c>hardware</c> is set.
/// </summary>
public sealed class H264Decoder : IDisposable
{
    private const int NeedMoreInput = unchecked((int)0xC00D6D72);   // MF_E_TRANSFORM_NEED_MORE_INPUT
    private const int StreamChange = unchecked((int)0xC00D6D61);    // MF_E_TRANSFORM_STREAM_CHANGE
    private const int NotAccepting = unchecked((int)0xC00D36B5);    // MF_E_NOTACCEPTING
    private const int ProvidesSamples = 0x100 | 0x200;              // MFT_OUTPUT_STREAM_(CAN_)PROVIDES_SAMPLES

    private readonly IMFActivate _activate;
    private readonly IMFTransform _transform;
    // Hardware decoders are asynchronous: they say by events when they take input and have output.
    private readonly IMFMediaEventGenerator? _events;
    private bool _started;
    private int _inputRequests;
    private int _width, _height;
    private int _outWidth, _outHeight, _stride;
    private bool _nv12;
    private byte[] _copy = [];

    public H264Decoder(bool hardware)
    {
        // Each start is counted by Media Foundation; Dispose shuts down this one.
        MediaFactory.MFStartup(false).CheckError();
        _started = true;
        try
        {
            (_activate, IsHardware) = (hardware ? Find(EnumFlag.Hardware | EnumFlag.SortAndFilter) : null) is { } gpu
                ? (gpu, true)
                : (Find(EnumFlag.SyncMft | EnumFlag.SortAndFilter) ?? throw new NotSupportedException("Media Foundation: H.264"), false);
            _transform = _activate.ActivateObject<IMFTransform>();
            var attributes = _transform.Attributes;
            if (MediaFactory.MFGetAttributeUInt32(attributes, TransformAttributeKeys.TransformAsync, 0) != 0)
            {
                attributes.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
                _events = _transform.QueryInterface<IMFMediaEventGenerator>();
            }
            // One picture out for each access unit in, without waiting to reorder.
            attributes.Set(TransformAttributeKeys.LowLatency, 1u);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public bool IsHardware { get; }

    public string Kind => IsHardware ? "Media Foundation (GPU)" : "Media Foundation";

    private static IMFActivate? Find(EnumFlag flags)
    {
        var found = MediaFactory.MFTEnumEx(TransformCategoryGuids.VideoDecoder, flags, MediaFoundationRuntime.H264Input, null);
        for (var i = 1; i < found.Length; i++)
            found[i].Dispose();
        return found.Length > 0 ? found[0] : null;
    }

    /// <summary>Decodes one access unit into <paramref name="pixels"/> (width × height × 4 bytes);
    /// false while the decoder still needs input before its next picture.</summary>
    public bool Decode(byte[] data, long timeMs, int width, int height, byte[] pixels)
    {
        if (width != _width || height != _height)
            SetTypes(width, height);

        using var buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
        buffer.Lock(out var target, out _, out _);
        try { Marshal.Copy(data, 0, target, data.Length); }
        finally { buffer.Unlock(); }
        buffer.CurrentLength = data.Length;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        // Sample times are in 100-ns units.
        sample.SampleTime = timeMs * 10_000;

        var decoded = false;
        if (_events is not null)
        {
            // Input only once the transform asks for it, then until it asks again; pictures it
            // announces meanwhile are taken.
            while (_inputRequests == 0)
                decoded |= NextEvent(pixels);
            _transform.ProcessInput(0, sample, 0).CheckError();
            _inputRequests--;
            while (_inputRequests == 0)
                decoded |= NextEvent(pixels);
            return decoded;
        }

        var input = _transform.ProcessInput(0, sample, 0);
        if (input.Code == NotAccepting)
        {
            // Pictures still inside are taken first, then the unit goes in.
            decoded = Drain(pixels);
            input = _transform.ProcessInput(0, sample, 0);
        }
        input.CheckError();
        return Drain(pixels) | decoded;
    }

    /// <summary>Waits for the asynchronous transform's next event: a request for input or a picture.</summary>
    private bool NextEvent(byte[] pixels)
    {
        using var next = _events!.GetEvent(0);
        if (next.Type == MediaEventTypes.TransformNeedInput)
            _inputRequests++;
        if (next.Type != MediaEventTypes.TransformHaveOutput)
            return false;
        var result = Output(pixels);
        return (result == StreamChange ? Output(pixels) : result) == 0;
    }

    /// <summary>Takes every picture the synchronous transform has ready; true when one was written.</summary>
    private bool Drain(byte[] pixels)
    {
        var decoded = false;
        while (true)
        {
            var result = Output(pixels);
            if (result == 0)
                decoded = true;
            else if (result == NeedMoreInput)
                return decoded;
        }
    }

    /// <summary>One ProcessOutput call: 0 when a picture was written to <paramref name="pixels"/>,
    /// the stream-change code after the output type was set again, need-more-input otherwise.</summary>
    private int Output(byte[] pixels)
    {
        var info = _transform.GetOutputStreamInfo(0);
        IMFSample? own = null;
        if ((info.Flags & ProvidesSamples) == 0)
        {
            // The transform fills a sample of ours.
            own = MediaFactory.MFCreateSample();
            using var buffer = MediaFactory.MFCreateMemoryBuffer(info.Size);
            own.AddBuffer(buffer);
        }
        OutputDataBuffer[] output = [new() { StreamID = 0, Sample = own }];
        try
        {
            var result = _transform.ProcessOutput(0, output, out _);
            if (result.Code == StreamChange)
            {
                // The stream's own size (often padded to whole macroblocks) is known now.
                SetOutputType();
                return StreamChange;
            }
            if (result.Code == NeedMoreInput)
                return NeedMoreInput;
            result.CheckError();
            using var picture = output[0].Sample!.ConvertToContiguousBuffer();
            picture.Lock(out var source, out _, out var length);
            try
            {
                if (_copy.Length < length)
                    _copy = new byte[length];
                Marshal.Copy(source, _copy, 0, length);
            }
            finally { picture.Unlock(); }
            Convert(_copy, pixels);
            return 0;
        }
        finally
        {
            if (!ReferenceEquals(output[0].Sample, own))
                output[0].Sample?.Dispose();
            own?.Dispose();
        }
    }

    /// <summary>H.264 in, the tile size; the output type follows.</summary>
    private void SetTypes(int width, int height)
    {
        if (_width != 0)
            _transform.ProcessMessage(TMessageType.CommandFlush, 0);
        _inputRequests = 0;
        using (var input = MediaFactory.MFCreateMediaType())
        {
            input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            input.Set(MediaTypeAttributeKeys.FrameSize, MediaFactory.PackSize((uint)width, (uint)height));
            _transform.SetInputType(0, input, 0);
        }
        (_width, _height) = (width, height);
        SetOutputType();
        _transform.ProcessMessage(TMessageType.NotifyBeginStreaming, 0);
        _transform.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
    }

    /// <summary>RGB32 where the transform offers it, else NV12 (which decoders always offer),
    /// converted here; the output size and stride are read back from the type that was set.</summary>
    private void SetOutputType()
    {
        IMFMediaType? chosen = null;
        for (var i = 0; _transform.GetOutputAvailableType(0, i, out var offered).Success; i++)
        {
            var subtype = offered!.GetGuid(MediaTypeAttributeKeys.Subtype);
            if (subtype == VideoFormatGuids.Rgb32 || (subtype == VideoFormatGuids.NV12 && chosen is null))
            {
                chosen?.Dispose();
                chosen = offered;
                if (subtype == VideoFormatGuids.Rgb32)
                    break;
            }
            else
                offered.Dispose();
        }
        if (chosen is null)
            throw new NotSupportedException("Media Foundation: H.264 → RGB32/NV12");
        using (chosen)
        {
            _transform.SetOutputType(0, chosen, 0);
            _nv12 = chosen.GetGuid(MediaTypeAttributeKeys.Subtype) == VideoFormatGuids.NV12;
            MediaFactory.UnpackSize(chosen.GetUInt64(MediaTypeAttributeKeys.FrameSize), out var w, out var h);
            (_outWidth, _outHeight) = ((int)w, (int)h);
            _stride = (int)MediaFactory.MFGetAttributeUInt32(chosen, MediaTypeAttributeKeys.DefaultStride, w * (_nv12 ? 1u : 4u));
        }
    }

    /// <summary>The decoded picture into the tile's top-down BGRA rows; a negative stride means bottom-up rows.</summary>
    private void Convert(byte[] frame, byte[] pixels)
    {
        int width = Math.Min(_width, _outWidth), height = Math.Min(_height, _outHeight);
        // A locked buffer holds its rows at the type's default stride.
        var stride = Math.Abs(_stride);
        for (var y = 0; y < height; y++)
        {
            var row = _stride < 0 ? _outHeight - 1 - y : y;
            if (!_nv12)
            {
                Buffer.BlockCopy(frame, row * stride, pixels, y * _width * 4, width * 4);
                continue;
            }
            // NV12: a full-size luma plane, then interleaved U/V at half size (BT.601, video range).
            int luma = row * stride, chroma = stride * _outHeight + row / 2 * stride;
            for (var x = 0; x < width; x++)
            {
                int c = 298 * (frame[luma + x] - 16), u = frame[chroma + (x & ~1)] - 128, v = frame[chroma + (x | 1)] - 128;
                var at = (y * _width + x) * 4;
                pixels[at] = Clamp(c + 516 * u);
                pixels[at + 1] = Clamp(c - 100 * u - 208 * v);
                pixels[at + 2] = Clamp(c + 409 * v);
                pixels[at + 3] = 255;
            }
        }
    }

    private static byte Clamp(int value) => (byte)Math.Clamp((value + 128) >> 8, 0, 255);

    /// <summary>Drops the pending pictures; the next picture must be a key frame.</summary>
    public void Flush()
    {
        if (_width == 0)
            return;
        _transform.ProcessMessage(TMessageType.CommandFlush, 0);
        // A new start: an asynchronous transform asks for input again.
        _inputRequests = 0;
        _transform.ProcessMessage(TMessageType.NotifyStartOfStream, 0);
    }

    public void Dispose()
    {
        _events?.Dispose();
        _transform?.Dispose();
        if (_activate is not null)
        {
            _activate.ShutdownObject();
            _activate.Dispose();
        }
        if (_started)
        {
            _started = false;
            MediaFactory.MFShutdown();
        }
    }
}
