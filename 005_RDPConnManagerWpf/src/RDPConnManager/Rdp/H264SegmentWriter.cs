/*
 * Encodes a sequence of equally sized bitmaps into an H.264 MP4 file through the Media Foundation
 * sink writer, and reads the first frame of a video back as a bitmap. The constructor starts Media
 * Foundation once per process, declares an H.264 output stream plus an RGB32 input of the same
 * size and rate, and begins writing. Each WriteFrame copies a bitmap into a reused byte array,
 * wraps it in a sample stamped with the running time, and advances that time. Finish finalizes the
 * file once, and Dispose calls it before releasing the writer. FitSize and ReadFirstFrame work
 * without an instance.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

namespace RDPConnManager.Rdp;

/// <summary>H.264/MP4-Sink-Writer über Media Foundation: schreibt RGB32-Frames einer Aufnahme in eine MP4-Datei.</summary>
public sealed class H264SegmentWriter : IDisposable
{
    public string Path { get; }
    public int Width { get; }
    public int Height { get; }
    public int Fps { get; }
    public int Frames { get; private set; }
    /// <summary>Abgedeckte Gesamtdauer [100-ns] der bisher geschriebenen Frames.</summary>
    public long Duration => _nextTime;

    /// <summary>
    /// Shared by all instances and by ReadFirstFrame; 0 until the first EnsureStarted call, 1
    /// afterwards.
    /// </summary>
    private static int _started;
    private readonly IMFSinkWriter _writer;
    private readonly int _stream;
    /// <summary>
    /// Frame length in 100-ns units: at 30 fps this is 10,000,000 / 30 = 333,333 by integer
    /// division. An fps of 0 throws DivideByZeroException.
    /// </summary>
    private readonly long _frameDuration;
    /// <summary>
    /// Holds one tightly packed RGB32 frame and is reused for every frame; 1920x1080 needs
    /// 8,294,400 bytes.
    /// </summary>
    private readonly byte[] _rgb;
    /// <summary>
    /// Start time of the next sample, which is also the total length already written.
    /// </summary>
    private long _nextTime;
    private bool _finalized;

    public H264SegmentWriter(string path, int width, int height, int fps, int bitrate)
    {
        EnsureStarted();
        Path = path;
        Width = width;
        Height = height;
        Fps = fps;
        _frameDuration = 10_000_000L / fps;
        _rgb = new byte[width * height * 4];
        // Two attributes are set below, hence the capacity of 2.
        using var attrs = MediaFactory.MFCreateAttributes(2);
        attrs.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
        attrs.Set(SinkWriterAttributeKeys.DisableThrottling, 1u); // Encoder läuft lockstep mit den Capture-Ticks
        _writer = MediaFactory.MFCreateSinkWriterFromURL(path, null, attrs);
        using (var outType = MediaFactory.MFCreateMediaType())
        {
            outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            outType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
            outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)bitrate);
            outType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            outType.Set(MediaTypeAttributeKeys.FrameSize, MediaFactory.PackSize((uint)width, (uint)height));
            outType.Set(MediaTypeAttributeKeys.FrameRate, MediaFactory.PackRatio(fps, 1));
            outType.Set(MediaTypeAttributeKeys.PixelAspectRatio, MediaFactory.PackRatio(1, 1));
            // The returned stream index is the one used by SetInputMediaType and WriteSample.
            _stream = _writer.AddStream(outType);
        }
        // The input type matches the output in size and rate and differs only in subtype, so the
        // writer has to convert RGB32 to H.264 itself.
        using (var inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
            inType.Set(MediaTypeAttributeKeys.FrameSize, MediaFactory.PackSize((uint)width, (uint)height));
            inType.Set(MediaTypeAttributeKeys.FrameRate, MediaFactory.PackRatio(fps, 1));
            inType.Set(MediaTypeAttributeKeys.PixelAspectRatio, MediaFactory.PackRatio(1, 1));
            // A positive stride of width*4 means rows run top-down with no padding, which is
            // exactly how WriteFrame packs _rgb.
            inType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)(width * 4));
            _writer.SetInputMediaType(_stream, inType, null);
        }
        // Both stream types must already be set before BeginWriting; WriteSample is only valid
        // after this call.
        _writer.BeginWriting();
    }

    /// <summary>
    /// Uses the default duration of one frame at Fps.
    /// </summary>
    public void WriteFrame(Bitmap frame) => WriteFrame(frame, _frameDuration);

    /// <summary>
    /// Timestamps accumulate, so a longer duration stretches this frame and pushes back the next
    /// one.
    /// </summary>
    public void WriteFrame(Bitmap frame, long duration)
    {
        // The frame size must match exactly; FitSize gives suitable dimensions to scale to
        // beforehand.
        if (frame.Width != Width || frame.Height != Height)
            throw new ArgumentException(L.T("core.recording.frameSize"));
        var data = frame.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            // Copying row by row drops any padding in data.Stride, so _rgb holds exactly Width*4
            // bytes per row.
            var rowBytes = Width * 4;
            for (var y = 0; y < Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, _rgb, y * rowBytes, rowBytes);
        }
        finally { frame.UnlockBits(data); }
        // A new buffer is created for every frame and disposed when the method ends.
        using var mbuf = MediaFactory.MFCreateMemoryBuffer(_rgb.Length);
        mbuf.Lock(out var ptr, out _, out _);
        try { Marshal.Copy(_rgb, 0, ptr, _rgb.Length); }
        finally { mbuf.Unlock(); }
        // The new buffer starts with a current length of 0, so the valid byte count has to be set
        // before the sample is written.
        mbuf.CurrentLength = _rgb.Length;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(mbuf);
        sample.SampleTime = _nextTime;
        sample.SampleDuration = duration;
        _writer.WriteSample(_stream, sample);
        // At 30 fps, the third frame therefore starts at 666,666.
        _nextTime += duration;
        Frames++;
    }

    /// <summary>Schließt die Datei ab (Moov); idempotent, auch nach Fehler zu rufen.</summary>
    public void Finish()
    {
        if (_finalized)
            return;
        // The flag is set before Finalize, so a Finalize that throws is not tried again by a later
        // Finish or Dispose.
        _finalized = true;
        // With no frame written, Finalize is not called.
        if (Frames > 0)
            _writer.Finalize();
    }

    public void Dispose()
    {
        // The finally block releases the writer even when Finish throws.
        try { Finish(); }
        finally { _writer.Dispose(); }
    }

    private static void EnsureStarted()
    {
        // Exchange returns the previous value, so only the first caller on any thread sees 0 and
        // calls MFStartup.
        if (Interlocked.Exchange(ref _started, 1) == 0)
            // Einmaliger Start; Media Foundation bleibt bis zum Prozessende aktiv
            MediaFactory.MFStartup(false).CheckError();
    }

    /// <summary>Größe für den MP4-Encoder: maximal <paramref name="maxWidth"/> breit, Seiten gerade.</summary>
    public static Size FitSize(Size source, int maxWidth)
    {
        // Skaliert nur herunter; gerade Seiten für 4:2:0-H.264
        var scale = Math.Min(1.0, (double)maxWidth / Math.Max(1, source.Width));
        // Max(1, …) above guards against a zero width. Here "& ~1" rounds down to an even number
        // with a minimum of 2. For example, 2560x1440 with maxWidth 1920 gives a scale of 0.75 and
        // a result of 1920x1080, while 1025x769 stays at scale 1 and becomes 1024x768.
        var w = Math.Max(2, (int)Math.Round(source.Width * scale)) & ~1;
        var h = Math.Max(2, (int)Math.Round(source.Height * scale)) & ~1;
        return new Size(w, h);
    }

    /// <summary>Erstes Bild einer Videodatei (Thumbnail); <c>null</c>, wenn keines enthalten ist.</summary>
    public static Bitmap? ReadFirstFrame(string path)
    {
        EnsureStarted();
        using var attrs = MediaFactory.MFCreateAttributes(1);
        // Video processing lets the reader convert decoded frames into the RGB32 format requested
        // below.
        attrs.Set(SourceReaderAttributeKeys.EnableVideoProcessing, 1u);
        using var reader = MediaFactory.MFCreateSourceReaderFromURL(path, attrs);
        using (var want = MediaFactory.MFCreateMediaType())
        {
            want.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            want.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
            reader.SetCurrentMediaType(SourceReaderIndex.FirstVideoStream, want);
        }
        using var cur = reader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);
        // The size is read from the media type the reader actually negotiated.
        MediaFactory.UnpackSize(cur.GetUInt64(MediaTypeAttributeKeys.FrameSize), out var width, out var height);
        // If no stride attribute is present, width*4 is assumed; a negative value marks bottom-up
        // rows.
        var stride = (int)MediaFactory.MFGetAttributeUInt32(cur, MediaTypeAttributeKeys.DefaultStride, width * 4);
        using var sample = reader.ReadSample(SourceReaderIndex.FirstVideoStream, SourceReaderControlFlag.None,
            out _, out var flags, out _);
        // A null sample means no frame could be read, for example from an empty stream.
        if (sample == null)
            return null;
        // Joins a multi-buffer sample into one block so rows can be addressed by offset.
        using var buf = sample.ConvertToContiguousBuffer();
        buf.Lock(out var ptr, out _, out var length);
        try
        {
            var bmp = new Bitmap((int)width, (int)height, PixelFormat.Format32bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, (int)width, (int)height), ImageLockMode.WriteOnly,
                PixelFormat.Format32bppRgb);
            try
            {
                var rowBytes = (int)width * 4;
                // Limits reading to the rows the buffer really holds; rows beyond that stay
                // unwritten in the bitmap.
                var rows = Math.Min((int)height, length / rowBytes);
                for (var y = 0; y < rows; y++)
                {
                    // Negativer Stride: Zeilen liegen unten-nach-oben im Puffer
                    var src = stride >= 0 ? y : (int)height - 1 - y;
                    // The row is staged in a managed array because Marshal.Copy has no
                    // pointer-to-pointer overload.
                    var row = new byte[rowBytes];
                    Marshal.Copy(ptr + src * rowBytes, row, 0, rowBytes);
                    // The destination uses the bitmap's own stride, which can differ from
                    // rowBytes.
                    Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, rowBytes);
                }
            }
            finally { bmp.UnlockBits(data); }
            // The caller owns the returned bitmap. The source buffer is unlocked in the outer
            // finally after this return.
            return bmp;
        }
        finally { buf.Unlock(); }
    }
}
