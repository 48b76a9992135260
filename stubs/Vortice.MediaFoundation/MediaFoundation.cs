// Stand-in for Vortice.MediaFoundation (not served): attribute stores, media types, memory buffers and
// samples work; there is no codec, so start-up reports that Media Foundation is unavailable, no decoder
// transform is found, and the sink writer, source reader and transforms cannot be created.
using System.Runtime.InteropServices;

namespace Vortice.MediaFoundation;

/// <summary>HRESULT of a Media Foundation call.</summary>
public readonly record struct Result(int Code)
{
    public bool Failure => Code < 0;
    public bool Success => Code >= 0;

    public void CheckError()
    {
        if (Failure)
            throw new COMException("Media Foundation call failed.", Code);
    }
}

public enum VideoInterlaceMode { Unknown = 0, Progressive = 2 }

public enum SourceReaderIndex { FirstVideoStream = unchecked((int)0xFFFFFFFC) }

public enum SourceReaderControlFlag { None = 0 }

[Flags]
public enum SourceReaderFlag { None = 0, EndOfStream = 2 }

[Flags]
public enum EnumFlag { SyncMft = 1, AsyncMft = 2, Hardware = 4, SortAndFilter = 0x40 }

public enum TMessageType { CommandFlush = 0, NotifyBeginStreaming = 0x10000000, NotifyStartOfStream = 0x10000003 }

public enum MediaEventTypes { TransformNeedInput = 601, TransformHaveOutput = 602 }

/// <summary>MFT_REGISTER_TYPE_INFO.</summary>
public struct RegisterTypeInfo
{
    public Guid GuidMajorType;
    public Guid GuidSubtype;
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER.</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoDecoder = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
}

public static class TransformAttributeKeys
{
    public static readonly Guid TransformAsync = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid TransformAsyncUnlock = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    public static readonly Guid NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");
    public static readonly Guid DisableThrottling = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
}

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableVideoProcessing = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
}

/// <summary>Key-value store of a Media Foundation object.</summary>
public class IMFAttributes : IDisposable
{
    private readonly Dictionary<Guid, object> _values = [];

    public void Set(Guid key, uint value) => _values[key] = value;
    public void Set(Guid key, ulong value) => _values[key] = value;
    public void Set(Guid key, Guid value) => _values[key] = value;

    /// <summary>
    /// A value stored at the other integer width is converted here, and a value that is too large
    /// throws OverflowException. Media Foundation refuses any read of the wrong type with a type
    /// error.
    /// </summary>
    public ulong GetUInt64(Guid key) => Convert.ToUInt64(Get(key));
    public uint GetUInt32(Guid key) => Convert.ToUInt32(Get(key));
    public Guid GetGuid(Guid key) => (Guid)Get(key);
    public bool Contains(Guid key) => _values.ContainsKey(key);

    private object Get(Guid key) => _values.TryGetValue(key, out var value)
        ? value : throw new COMException("Attribute not found.", unchecked((int)0xC00D36E6));

    public virtual void Dispose() { }
}

public sealed class IMFMediaType : IMFAttributes;

/// <summary>Buffer in unmanaged memory.</summary>
public sealed class IMFMediaBuffer : IDisposable
{
    private readonly int _max;
    private IntPtr _data;

    internal IMFMediaBuffer(int max)
    {
        _max = max;
        _data = Marshal.AllocHGlobal(Math.Max(1, max));
    }

    /// <summary>
    /// Any length is accepted here. Media Foundation rejects a current length above the maximum
    /// length.
    /// </summary>
    public int CurrentLength { get; set; }

    public void Lock(out IntPtr data, out int maxLength, out int currentLength)
    {
        data = _data;
        maxLength = _max;
        currentLength = CurrentLength;
    }

    public void Unlock() { }

    public void Dispose()
    {
        if (_data != IntPtr.Zero)
            Marshal.FreeHGlobal(_data);
        _data = IntPtr.Zero;
    }
}

public sealed class IMFSample : IDisposable
{
    private readonly List<IMFMediaBuffer> _buffers = [];

    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) => _buffers.Add(buffer);

    /// <summary>One buffer holding the bytes of all buffers in order.</summary>
    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        // This always copies into a new buffer. Media Foundation returns the sample's own buffer
        // when the sample holds only one, so there, writes to the result reach the sample; here
        // they never do.
        var whole = new IMFMediaBuffer(_buffers.Sum(b => b.CurrentLength));
        whole.Lock(out var target, out _, out _);
        foreach (var buffer in _buffers)
        {
            buffer.Lock(out var source, out _, out var length);
            var bytes = new byte[length];
            Marshal.Copy(source, bytes, 0, length);
            Marshal.Copy(bytes, 0, target + whole.CurrentLength, length);
            whole.CurrentLength += length;
        }
        return whole;
    }

    public void Dispose() { }
}

#pragma warning disable CS0465 // Finalize is the sink writer's own call, as in Media Foundation.
public sealed class IMFSinkWriter : IDisposable
{
    public int AddStream(IMFMediaType type) => throw MediaFactory.NoCodec();
    public void SetInputMediaType(int stream, IMFMediaType type, IMFAttributes? encoding) => throw MediaFactory.NoCodec();
    public void BeginWriting() => throw MediaFactory.NoCodec();
    public void WriteSample(int stream, IMFSample sample) => throw MediaFactory.NoCodec();
    public void Finalize() => throw MediaFactory.NoCodec();
    public void Dispose() { }
}
#pragma warning restore CS0465

public sealed class IMFSourceReader : IDisposable
{
    public void SetCurrentMediaType(SourceReaderIndex stream, IMFMediaType type) => throw MediaFactory.NoCodec();
    public IMFMediaType GetCurrentMediaType(SourceReaderIndex stream) => throw MediaFactory.NoCodec();
    public IMFSample? ReadSample(SourceReaderIndex stream, SourceReaderControlFlag control,
        out int actualStream, out SourceReaderFlag flags, out long timestamp) => throw MediaFactory.NoCodec();
    public void Dispose() { }
}

/// <summary>A transform's activation object; this stand-in enumerates none.</summary>
public sealed class IMFActivate : IMFAttributes
{
    public T ActivateObject<T>() where T : class => throw MediaFactory.NoCodec();
    public void ShutdownObject() { }
}

public sealed class IMFTransform : IDisposable
{
    public IMFAttributes Attributes => throw MediaFactory.NoCodec();
    public T QueryInterface<T>() where T : class => throw MediaFactory.NoCodec();
    public void SetInputType(int inputStreamID, IMFMediaType type, int flags) => throw MediaFactory.NoCodec();
    public void SetOutputType(int outputStreamID, IMFMediaType type, int flags) => throw MediaFactory.NoCodec();
    public Result GetOutputAvailableType(int outputStreamID, int typeIndex, out IMFMediaType? type) => throw MediaFactory.NoCodec();
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamID) => throw MediaFactory.NoCodec();
    public void ProcessMessage(TMessageType message, nuint param) => throw MediaFactory.NoCodec();
    public Result ProcessInput(int inputStreamID, IMFSample sample, int flags) => throw MediaFactory.NoCodec();
    public Result ProcessOutput(int flags, OutputDataBuffer[] outputSamples, out int status) => throw MediaFactory.NoCodec();
    public void Dispose() { }
}

public sealed class IMFMediaEventGenerator : IDisposable
{
    public IMFMediaEvent GetEvent(int flags) => throw MediaFactory.NoCodec();
    public void Dispose() { }
}

public sealed class IMFMediaEvent : IDisposable
{
    public MediaEventTypes Type => throw MediaFactory.NoCodec();
    public void Dispose() { }
}

public static class MediaFactory
{
    /// <summary>MF_E_PLATFORM_NOT_INITIALIZED: this stand-in carries no codec.</summary>
    private const int PlatformNotInitialized = unchecked((int)0xC00D36BB);

    internal static COMException NoCodec() => new("Media Foundation is not available in this stand-in.", PlatformNotInitialized);

    /// <summary>
    /// Start-up and shutdown always report failure here, whereas Media Foundation succeeds where it
    /// is installed.
    /// </summary>
    public static Result MFStartup(bool lite) => new(PlatformNotInitialized);
    public static Result MFShutdown() => new(PlatformNotInitialized);

    /// <summary>The transforms of a category that take and give these types: none in this stand-in.</summary>
    public static IMFActivate[] MFTEnumEx(Guid category, EnumFlag flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType) => [];

    public static IMFAttributes MFCreateAttributes(int initialSize) => new();
    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new(maxLength);
    public static IMFSample MFCreateSample() => new();

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, object? byteStream, IMFAttributes? attributes) => throw NoCodec();
    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes) => throw NoCodec();

    /// <summary>Width in the high 32 bits, height in the low 32 bits.</summary>
    public static ulong PackSize(uint width, uint height) => ((ulong)width << 32) | height;
    public static ulong PackRatio(int numerator, int denominator) => ((ulong)(uint)numerator << 32) | (uint)denominator;

    public static void UnpackSize(ulong packed, out uint width, out uint height)
    {
        width = (uint)(packed >> 32);
        height = (uint)packed;
    }

    public static uint MFGetAttributeUInt32(IMFAttributes attributes, Guid key, uint fallback)
        => attributes.Contains(key) ? attributes.GetUInt32(key) : fallback;
}
