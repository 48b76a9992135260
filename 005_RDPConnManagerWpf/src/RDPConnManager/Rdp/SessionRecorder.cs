using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using RDPConnManager.Models;

namespace RDPConnManager.Rdp;

/// <summary>
/// Records an RDP session into H.264 segments (one-minute files) and hands them to the upload
/// callback. The screen is captured from the ActiveX surface itself.
///
/// The frames are encoded by a separate <see cref="_encoder"/> — one <see cref="H264SegmentWriter"/>
/// per segment. A segment is closed when its geometry changes or after 60 s; when encoding
/// fails it is dropped and its file removed, and the next frame starts a fresh writer.
/// </summary>
public sealed class SessionRecorder : IDisposable
{
    /// <summary>Maximum frames in the encoding queue — further frames are dropped.</summary>
    private const int MaxQueuedFrames = 4;

    /// <summary>Maximum segments not yet sent — the oldest are deleted.</summary>
    private const int MaxPendingSegments = 60;

    private static readonly TimeSpan ProblemRepeat = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LatestEvery = TimeSpan.FromSeconds(3);
    private const int SnapshotWidth = 1280;
    private const long SnapshotQuality = 60;

    private readonly RdpSessionControl _session;
    private readonly Action<RecordingSegment> _upload;
    private readonly Action<string> _problem;
    /// <summary>UI timer of the recording module — a sample reads the ActiveX surface, which is UI-thread only.</summary>
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Thread _encoder;
    private readonly string _directory;
    private readonly BlockingCollection<(Bitmap Frame, DateTime At)> _frames = new(MaxQueuedFrames);
    private readonly object _sync = new();
    private readonly Queue<(string Path, RecordingSegment Meta)> _pending = new();
    private readonly List<SessionSnapshot> _snapshots = [];

    private H264SegmentWriter? _writer;
    private DateTime _segmentStart;
    private Bitmap? _scaled;
    private int _seq;
    private volatile bool _stopped;
    private DateTime _started;
    private DateTime _lastSnapshot;
    private TimeSpan _snapshotEvery = TimeSpan.FromSeconds(30);
    private long _lastFingerprint;
    /// Last frame, reduced — every LatestEvery seconds.
    private Bitmap? _latest;
    private DateTime _latestAt;
    private long _latestFingerprint;
    private Task _uploadTask = Task.CompletedTask;
    private DateTime _lastProblem = DateTime.MinValue;

    public SessionRecorder(RdpSessionControl session, string sessionId, int fps,
                           Action<RecordingSegment> upload, Action<string> problem)
    {
        _session = session;
        SessionId = sessionId;
        _upload = upload;
        _problem = problem;
        Fps = SessionRecording.ClampFps(fps);
        _directory = Path.Combine(Path.GetTempPath(), "RDPConnManager", "recording", sessionId);
        Directory.CreateDirectory(_directory);

        _encoder = new Thread(EncodeLoop) { IsBackground = true, Name = "rcm-recorder", Priority = ThreadPriority.BelowNormal };
        _encoder.Start();
        // The interval is never below 40 ms, so the timer fires at most 25 times per second
        // whatever Fps holds.
        _timer = new System.Windows.Forms.Timer { Interval = Math.Max(40, 1000 / Fps) };
        _timer.Tick += (_, _) => Capture();
        _timer.Start();
        Capture();
    }

    public string SessionId { get; }
    public int Fps { get; }

    /// <summary>Diagnostics — frames encoded, segments sent, recording time.</summary>
    public int FramesCaptured { get; private set; }
    public int SegmentsSent { get; private set; }
    public TimeSpan Elapsed => _started == default ? TimeSpan.Zero : DateTime.UtcNow - _started;

    private void Capture()
    {
        // Checking the queue count here skips the capture itself, not just the enqueue, when the
        // encoder falls behind.
        if (_stopped || _frames.Count >= MaxQueuedFrames)
            return;
        Bitmap? frame;
        try { frame = _session.CaptureFrame(); }
        catch { return; }
        if (frame == null)
            return;
        if (_started == default)
            _started = DateTime.UtcNow;
        // TryAdd fails once CompleteAdding has run or the queue is full; the frame is then not
        // owned by anyone else and must be disposed here.
        if (!_frames.TryAdd((frame, DateTime.UtcNow)))
            frame.Dispose();
    }

    private void EncodeLoop()
    {
        // Nominal frame length, e.g. 5 fps gives 10,000,000 / 5 = 2,000,000 ticks (200 ms).
        long ticksPerFrame = TimeSpan.TicksPerSecond / Fps;
        try
        {
            foreach (var item in _frames.GetConsumingEnumerable())
            {
                var (captured, at) = item;
                try
                {
                    // Frames are encoded at no more than 1600 wide; a change in the fitted size
                    // closes the segment because a writer keeps one geometry.
                    var size = H264SegmentWriter.FitSize(captured.Size, 1600);
                    if (_writer != null && (_writer.Width != size.Width || _writer.Height != size.Height
                                            || (at - _segmentStart).TotalSeconds >= 60))
                        CloseSegment();
                    if (_writer == null)
                    {
                        _seq++;
                        _writer = new H264SegmentWriter(Path.Combine(_directory, SessionRecording.SegmentFileName(_seq)),
                                                        size.Width, size.Height, Fps, SessionRecording.Bitrate(Fps));
                        _segmentStart = at;
                    }
                    // Wall-clock time since the segment began, in ticks.
                    long mediaTime = (long)((at - _segmentStart).TotalMilliseconds * TimeSpan.TicksPerMillisecond);
                    // Each frame lasts until the next one is due on the wall clock, never less
                    // than one nominal frame. Example: at 5 fps a frame captured 1 s in, with 0.6
                    // s already written, gets 1.0 + 0.2 - 0.6 = 0.6 s, which keeps the video in
                    // step after dropped frames.
                    long frameTime = Math.Max(ticksPerFrame, mediaTime + ticksPerFrame - _writer.Duration);
                    _writer.WriteFrame(Scale(captured, size), frameTime);
                    FramesCaptured++;
                    // Snapshots are taken from the full-size captured frame, not the scaled copy.
                    TakeSnapshot(captured, at);
                }
                catch (Exception ex)
                {
                    Problem(L.F("core.recording.encodeError", ("error", ex.Message)));
                    // The frame that failed is not retried; the next frame opens a new segment
                    // with the next sequence number.
                    DropWriter();
                }
                finally
                {
                    // Scale may return this same bitmap or the shared _scaled buffer, so only the
                    // captured frame is disposed here.
                    captured.Dispose();
                }
            }
        }
        finally
        {
            // After _frames.CompleteAdding() the enumeration ends — the current
            // segment is closed before the session ends.
            CloseSegment();
            AddFinalSnapshot();
            _scaled?.Dispose();
        }
    }

    /// <summary>Two kinds of snapshot: a small latest one every <see cref="LatestEvery"/>, and a listed one
    /// every _snapshotEvery when it differs from the last — at most 16: beyond that every second
    /// one is dropped and the interval doubles.</summary>
    private void TakeSnapshot(Bitmap frame, DateTime at)
    {
        bool takeLatest = at - _latestAt >= LatestEvery;
        bool list = _lastSnapshot == default || at - _lastSnapshot >= _snapshotEvery;
        if (!takeLatest && !list)
            return;
        // Blank or nearly uniform screens never become the latest or listed snapshot.
        var (fingerprint, flat) = Fingerprint(frame);
        if (flat)
            return;
        try
        {
            if (takeLatest)
            {
                _latest?.Dispose();
                _latest = Shrink(frame);
                _latestAt = at;
                _latestFingerprint = fingerprint;
            }
            if (!list)
                return;
            if (_lastSnapshot != default && fingerprint == _lastFingerprint)
            {
                // Moving the time forward without adding keeps identical pictures out of the list.
                _lastSnapshot = at; // The picture hasn't changed — compare again after the interval.
                return;
            }
            // When the latest picture was just shrunk it is reused; otherwise a temporary one is
            // made and disposed here.
            using var shrunken = takeLatest ? null : Shrink(frame);
            AddSnapshot(shrunken ?? _latest!, at, fingerprint);
        }
        catch
        {
            // A failed snapshot is skipped; the next frame tries again.
        }
    }

    /// <summary>The last picture ends the list unless it is already there.</summary>
    private void AddFinalSnapshot()
    {
        try
        {
            // Added only when it differs from the last listed picture, or when nothing was listed
            // yet.
            if (_latest != null && (_lastSnapshot == default || _latestFingerprint != _lastFingerprint))
                AddSnapshot(_latest, _latestAt, _latestFingerprint, final: true);
        }
        catch
        {
            // A failed snapshot is skipped.
        }
        finally
        {
            _latest?.Dispose();
            _latest = null;
        }
    }

    private void AddSnapshot(Bitmap small, DateTime at, long fingerprint, bool final = false)
    {
        using var encoded = new MemoryStream();
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var quality = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(Encoder.Quality, SnapshotQuality) } };
        // The 614,400-byte limit below is 600 KiB of JPEG.
        small.Save(encoded, jpeg, quality);
        // An oversized picture is not kept.
        if (encoded.Length > 614400)
            return;

        lock (_snapshots)
        {
            _snapshots.Add(new SessionSnapshot { At = at.ToString("o"), Jpeg = Convert.ToBase64String(encoded.GetBuffer(), 0, (int)encoded.Length) });
            // Beyond the limit every second snapshot is dropped;
            // the last picture is always preserved.
            if (_snapshots.Count > 16)
            {
                // Keeps even indexes plus the newest: 17 entries become indexes 0,2,…,16, which is
                // 9 pictures.
                var kept = _snapshots.Where((_, i) => i % 2 == 0 || i == _snapshots.Count - 1).ToList();
                _snapshots.Clear();
                _snapshots.AddRange(kept);
                // The closing picture does not double the interval, since no further listed
                // snapshots follow it.
                if (!final)
                    _snapshotEvery += _snapshotEvery; // The interval doubles.
            }
        }
        _lastSnapshot = at;
        _lastFingerprint = fingerprint;
    }

    /// <summary>The frame reduced to <see cref="SnapshotWidth"/>.</summary>
    private static Bitmap Shrink(Bitmap frame)
    {
        var size = H264SegmentWriter.FitSize(frame.Size, SnapshotWidth);
        var small = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
        using var graphics = Graphics.FromImage(small);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        graphics.DrawImage(frame, new Rectangle(Point.Empty, size));
        return small;
    }

    /// <summary>A 16 x 9 grid of sampled pixels hashed into a key, so that an unchanged screen
    /// gives the same key. Flat when the brightness range is small (blank or black screens).</summary>
    private static (long Fingerprint, bool Flat) Fingerprint(Bitmap frame)
    {
        const int columns = 16, rows = 9;
        long key = 17;
        int min = 255, max = 0;
        for (int y = 0; y < rows; y++)
        for (int x = 0; x < columns; x++)
        {
            var pixel = frame.GetPixel((int)((x + 0.5) * frame.Width / columns),
                                       (int)((y + 0.5) * frame.Height / rows));
            // Each channel is cut to 3 bits (9 bits per sample), so small colour noise gives the
            // same key; overflow of the long just wraps.
            key = key * 31 + ((pixel.R >> 5) << 6 | (pixel.G >> 5) << 3 | pixel.B >> 5);
            // Luma with weights 0.299, 0.587, 0.114 on the 0–255 scale; a spread under 12 counts
            // as flat.
            int light = (pixel.R * 299 + pixel.G * 587 + pixel.B * 114) / 1000;
            min = Math.Min(min, light); max = Math.Max(max, light);
        }
        return (key, max - min < 12);
    }

    public List<SessionSnapshot> Snapshots
    {
        get { lock (_snapshots) return [.. _snapshots]; }
    }

    /// <summary>Waits for all frames to be coded and the last picture to be taken.</summary>
    public Task<List<SessionSnapshot>> FinalSnapshotsAsync() => Task.Run(() =>
    {
        // Returns after 20 s even if encoding has not finished, so the list may lack the final
        // picture.
        _encoder.Join(TimeSpan.FromSeconds(20));
        return Snapshots;
    });

    private Bitmap Scale(Bitmap source, Size size)
    {
        // When no scaling is needed the source itself is returned and must not be disposed by the
        // caller.
        if (source.Width == size.Width && source.Height == size.Height)
            return source;
        if (_scaled == null || _scaled.Width != size.Width || _scaled.Height != size.Height)
        {
            _scaled?.Dispose();
            _scaled = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgb);
        }
        using var graphics = Graphics.FromImage(_scaled);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        graphics.DrawImage(source, new Rectangle(Point.Empty, size));
        return _scaled;
    }

    /// <summary>Closes the current segment and puts it in the upload queue.</summary>
    private void CloseSegment()
    {
        var writer = _writer;
        _writer = null;
        if (writer == null)
            return;
        try
        {
            writer.Finish();
            var meta = new RecordingSegment
            {
                SessionId = SessionId,
                Seq = _seq,
                At = _segmentStart.ToString("o"),
                DurationMs = (int)(writer.Duration / TimeSpan.TicksPerMillisecond),
                Width = writer.Width,
                Height = writer.Height,
                Fps = Fps,
            };
            writer.Dispose();
            // A segment with no frames is deleted rather than uploaded.
            if (writer.Frames == 0)
            {
                TryDelete(writer.Path);
                return;
            }
            meta.Size = new FileInfo(writer.Path).Length;
            lock (_sync)
            {
                _pending.Enqueue((writer.Path, meta));
                // Beyond 60 unsent segments the oldest files are deleted, losing that footage.
                while (_pending.Count > MaxPendingSegments)
                    TryDelete(_pending.Dequeue().Path); // Better an incomplete record than a lack of storage.
            }
            Flush();
        }
        catch (Exception ex)
        {
            Problem(L.F("core.recording.segmentNotSaved", ("error", ex.Message)));
            TryDelete(writer.Path);
        }
    }

    /// <summary>Throws away the current (possibly broken) segment — the next one begins with a fresh writer.</summary>
    private void DropWriter()
    {
        var writer = _writer;
        _writer = null;
        if (writer == null)
            return;
        try { writer.Dispose(); } catch { }
        TryDelete(writer.Path);
    }

    /// <summary>Sends queued segments — in order, one at a time, after the previous send.</summary>
    public Task Flush()
    {
        lock (_sync)
        {
            if (_pending.Count == 0)
                return _uploadTask;
            // Each send is chained after the previous one, so segments never upload in parallel or
            // out of order.
            _uploadTask = _uploadTask.ContinueWith(_ => Send(), TaskScheduler.Default);
            return _uploadTask;
        }
    }

    private void Send()
    {
        while (true)
        {
            (string Path, RecordingSegment Meta) item;
            lock (_sync)
            {
                if (_pending.Count == 0)
                    return;
                // Peeked, not dequeued: a failed upload leaves the segment at the head for the
                // next attempt.
                item = _pending.Peek();
            }
            try
            {
                item.Meta.Data = File.ReadAllBytes(item.Path);
                _upload(item.Meta);
                // The bytes are released right after upload so queued metadata does not hold file
                // contents.
                item.Meta.Data = null;
                lock (_sync)
                    _pending.Dequeue();
                TryDelete(item.Path);
                SegmentsSent++;
            }
            catch (Exception ex)
            {
                item.Meta.Data = null;
                Problem(L.F("core.recording.segmentNotSent", ("error", ex.Message))); // Retried on the next Flush or Stop.
                return;
            }
        }
    }

    /// <summary>Recording problems do not stop the session: they are reported at most once per <see cref="ProblemRepeat"/>.</summary>
    private void Problem(string message)
    {
        // Not synchronized; it is called from the encoder and upload threads, so a report may
        // occasionally repeat.
        if (DateTime.UtcNow - _lastProblem < ProblemRepeat)
            return;
        _lastProblem = DateTime.UtcNow;
        _problem(message);
    }

    /// <summary>Stops capture, ends the last segment and waits for the uploads.</summary>
    public Task Stop()
    {
        // A second call only returns the current upload chain; it does not wait again for the
        // encoder.
        if (_stopped)
            return _uploadTask;
        _stopped = true;
        _timer.Stop();
        _frames.CompleteAdding();
        return Task.Run(() =>
        {
            _encoder.Join(TimeSpan.FromSeconds(20));
            // Upload waits are bounded: after 20 s for encoding and 30 s for sending, Stop
            // completes anyway.
            Flush().Wait(TimeSpan.FromSeconds(30));
            lock (_sync)
            {
                // The folder is deleted only when every segment was sent; otherwise the files stay
                // on disk.
                if (_pending.Count == 0)
                {
                    try
                    {
                        Directory.Delete(_directory, true);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        });
    }

    public void Dispose()
    {
        Stop();
        _timer.Dispose();
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
