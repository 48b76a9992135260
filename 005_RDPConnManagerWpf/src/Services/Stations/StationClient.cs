using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RDPConnManager.Data.Api;
using RDPConnManager.Link;
using RDPConnManager.Link.Direct;
using RDPConnManager.Link.Stations;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Stations;

/// <summary>Decoded remote reality for one image tile, off-screen and complete
/// enough for WPF to present in a single visual pass.</summary>
public sealed record StationDecodedTile(
    Int32Rect Rect,
    byte[] Pixels,
    int Stride);

/// <summary>A wire frame and its tile images, decoded together on the background.
/// The frame remains the input-mapping authority; the images make its pixels real.</summary>
public sealed record StationDecodedFrame(
    RemoteFrame Frame,
    IReadOnlyList<StationDecodedTile> Tiles)
{
    /// <summary>
    /// Set only on the H.264 path, where it returns the pooled RGB buffer; raw-tile frames leave it
    /// null.
    /// </summary>
    public Action Recycle { get; init; }
}

/// <summary>Live station viewer over the relay. One instance per open viewer
/// (the station-id window mutex keeps the id single). Holds two keys: the
/// server key the agent authenticates with, and the session key both ends derive
/// from their own ECDH – the relay only ever carries ciphertext.</summary>
public sealed class StationClient : IAsyncDisposable
{
    private readonly ApiConnectionStore _api;
    private StationViewerSession _session;
    /// <summary>Persistent Media Foundation H.264 decoder, created when the first
    /// video frame arrives.</summary>
    private StationVideoDecoder _video;
    /// <summary>Single end terminator. A WPF window close, an explicit button or
    /// Escape can arrive on different paths; idle and consent cleanup must not
    /// talk to the relay/controller twice.</summary>
    private int _ended;

    private StationClient(ApiConnectionStore api, StationInfo station,
        StationConnectResult connect, StationViewerSession session)
    {
        _api = api; Station = station; Connect = connect; _session = session;
    }

    public StationInfo Station { get; }
    public StationConnectResult Connect { get; }
    public StationViewerSession Session => _session
        ?? throw new ObjectDisposedException(nameof(StationClient));
    public StationPermissions Permissions => (StationPermissions)Connect.Permissions;

    /// <summary>Connect as the admin identity, wait (consent) and end the handshake.</summary>
    public static Task<StationClient> ConnectAsync(ApiConnectionStore api, StationInfo station,
        string kind, StationViewSettings settings, Action<string> status, CancellationToken cancel) =>
        ConnectCoreAsync(api, key =>
            (station, api.ConnectStation(station.Id, key, kind)),
            settings, status, cancel);

    /// <summary>Ad-hoc connect by code printed on the remote computer ("Connect by
    /// code"): the server finds the station, creates a provisional station with
    /// default access and issues a ticket.</summary>
    public static Task<StationClient> ConnectByCodeAsync(ApiConnectionStore api, string code,
        string stationId, string kind, StationViewSettings settings,
        Action<string> status, CancellationToken cancel)
    {
        status(L.T("stations.adhoc.waitingStation"));
        return ConnectCoreAsync(api, key =>
        {
            StationAdhocConnect c = api.ConnectStationByCode(code, key, kind, stationId);
            return (c.Station, c.Connect);
        }, settings, status, cancel);
    }

    /// <summary>Key-agreement handshake, relay connection and the consent wait.
    /// <paramref name="request"/> asks the server (ticket or ad-hoc code) and
    /// returns the station info together with the response.</summary>
    private static async Task<StationClient> ConnectCoreAsync(ApiConnectionStore api,
        Func<string, (StationInfo Station, StationConnectResult Connect)> request,
        StationViewSettings settings, Action<string> status, CancellationToken cancel)
    {
        // The public key is created before the server request because the request carries it; the
        // session id is known only from the reply.
        StationHandshake handshake = new("");
        StationInfo station;
        StationConnectResult connect;
        try
        {
            (station, connect) = await Task.Run(() =>
                request(Convert.ToBase64String(handshake.PublicKey)), cancel);
        }
        catch
        {
            // On any request failure the key pair is disposed here; after a successful request the
            // session takes over the handshake.
            handshake.Dispose();
            throw;
        }
        handshake.SessionId = connect.SessionId;

        status(connect.Mode == StationAccessMode.Consent
            ? L.F("stations.client.waitingConsent", ("seconds", connect.ConsentSeconds))
            : L.T("stations.client.connecting"));

        StationViewerSession session;
        try
        {
            session = await StationViewerSession.ConnectAsync(new Uri(connect.RelayUrl),
                connect.Ticket, handshake, Convert.FromBase64String(connect.StationKey),
                settings, connect.RelayTlsPin, cancel, DirectConnector(connect));
        }
        catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException)
        {
            handshake.Dispose();
            throw new InvalidOperationException(
                L.F("stations.client.relayFailed", ("error", ex.Message)), ex);
        }
        // The extra 20 seconds cover relay and agent startup beyond the consent window, e.g. 30 s
        // consent gives a 50 s wait.
        TimeSpan connectWait = TimeSpan.FromSeconds(connect.ConsentSeconds + 20);
        DateTime started = DateTime.UtcNow;
        // WaitConnectedAsync can abort (timeout, agent gone) – poll the server session
        // state as well, so the admin sees decline / timeout / busy / failure.
        Task waiting = session.WaitConnectedAsync(connectWait, cancel);
        while (!waiting.IsCompleted)
        {
            // Each loop waits at most one second, so a decline or busy state shows up within about
            // a second.
            await Task.WhenAny(waiting, Task.Delay(1000, cancel));
            if (waiting.IsCompleted) break;
            StationSessionState state;
            try
            {
                state = await Task.Run(() => api.GetStationSession(connect.SessionId), cancel);
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
            {
                // A failed status poll is ignored; the relay wait still limits the whole attempt.
                continue;
            }
            catch (OperationCanceledException)
            {
                await AbandonAsync(api, connect, session);
                throw;
            }
            // Any other state, including one still pending, keeps the loop waiting.
            string refused = state.State switch
            {
                "declined" => L.T("stations.client.declined"),
                "timeout" => L.T("stations.client.consentTimeout"),
                "busy" => L.T("stations.client.busy"),
                "no-user" => L.T("stations.client.noUser"),
                "failed" => L.F("stations.client.failed", ("error", state.Message ?? "?")),
                _ => null,
            };
            if (refused is not null)
            {
                await session.DisposeAsync();
                throw new InvalidOperationException(refused);
            }
            if (connect.Mode == StationAccessMode.Consent)
                status(L.F("stations.client.waitingConsent",
                    ("seconds", Math.Max(0, connect.ConsentSeconds - (int)(DateTime.UtcNow - started).TotalSeconds))));
        }
        // Awaiting again brings out the wait's own exception, so a timeout or lost agent reaches
        // the caller as InvalidOperationException.
        try { await waiting; }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            await session.DisposeAsync();
            throw new InvalidOperationException(ex.Message, ex);
        }
        catch (OperationCanceledException)
        {
            await AbandonAsync(api, connect, session);
            throw;
        }
        return new StationClient(api, station, connect, session);
    }

    /// <summary>Closes the relay session and ends the server session of an attempt
    /// that was cancelled before it connected.</summary>
    private static async Task AbandonAsync(ApiConnectionStore api, StationConnectResult connect,
        StationViewerSession session)
    {
        await session.DisposeAsync();
        await Task.Run(() =>
        {
            try { api.EndStationSession(connect.SessionId); }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException or UnauthorizedAccessException) { }
        });
    }

    /// <summary>
    /// A null connector means relay only: used when the server sends no ICE servers, the user
    /// turned direct off, or the environment variable is 1, true or yes.
    /// </summary>
    private static StationDirectConnector DirectConnector(StationConnectResult connect) =>
        connect.IceServers is null || !WpfSettings.Current.StationDirect
            || Environment.GetEnvironmentVariable("RCM_STATION_NO_DIRECT") is "1" or "true" or "yes"
            ? null
            : new StationDirectConnector(true, new StationDirectOptions
            {
                IceServers = connect.IceServers.Select(s => new StationIceServer
                {
                    Urls = s.Urls,
                    Username = s.Username,
                    Credential = s.Credential,
                }).ToList(),
                AllowTurn = connect.IceServers.Any(s => s.Username is not null),
                SrflxOnly = connect.SrflxOnly,
            });

    public StationVideoDecoder Video => _video;

    /// <summary>H.264 tiles go through Media Foundation off the network/UI thread.
    /// Raw tiles keep the original synchronous WPF conversion path.</summary>
    public void Decode(RemoteFrame frame, Action<StationDecodedFrame> show)
    {
        if (!frame.IsH264)
        {
            // Raw tiles are decoded on the calling thread and passed to show before this returns.
            show(Decode(frame));
            return;
        }
        if (_video is null)
        {
            StationViewerSession session = Session;
            // The decoder is made lazily and subscribed once; later frames reuse it and its
            // reference chain.
            _video = new StationVideoDecoder(session.Acknowledge, session.RequestKeyframe);
            _video.Decoded += show;
        }
        _video.Enqueue(frame);
    }

    public static StationDecodedFrame Decode(RemoteFrame frame)
    {
        List<StationDecodedTile> tiles = new(frame.Tiles.Count);
        foreach (RemoteTile tile in frame.Tiles)
        {
            // Only image codecs 1 and 2 are decoded here; other tiles are skipped.
            if (tile.Codec is not (1 or 2))
                continue;
            using MemoryStream stream = new(tile.Data);
            BitmapSource source = BitmapDecoder.Create(stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];
            // Tiles are brought to Bgr32 so the fixed four-bytes-per-pixel stride below holds.
            if (source.Format != PixelFormats.Bgr32)
                source = new FormatConvertedBitmap(source, PixelFormats.Bgr32, null, 0);
            // Clamping to both the image size and the announced tile size keeps CopyPixels inside
            // the source and limits the tile to its announced size.
            int width = Math.Min(source.PixelWidth, tile.Width);
            int height = Math.Min(source.PixelHeight, tile.Height);
            if (width <= 0 || height <= 0)
                continue;
            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            source.CopyPixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
            tiles.Add(new StationDecodedTile(new Int32Rect(tile.X, tile.Y, width, height), pixels, stride));
        }
        return new StationDecodedFrame(frame, tiles);
    }

    public void Audit(string action, string details)
    {
        // An audit may be slow or fail and must remain lossy.
        _ = Task.Run(() =>
        {
            try { _api.AuditStation(Connect.SessionId, action, details); }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException or UnauthorizedAccessException) { }
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller runs the teardown; later calls, whatever path they come from,
        // return at once.
        if (Interlocked.Exchange(ref _ended, 1) != 0)
            return;
        // The video worker is stopped before the session goes, so acknowledgements and keyframe
        // requests reach a live session.
        if (_video is not null)
            await _video.DisposeAsync();
        StationViewerSession session = _session;
        if (session is not null)
        {
            await session.DisconnectAsync(); // cuts the agent
            await session.DisposeAsync();
        }
        _session = null;
        // The server session is ended even when the relay session was already gone; failures are
        // swallowed so disposal always completes.
        await Task.Run(() =>
        {
            try { _api.EndStationSession(Connect.SessionId); }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException or UnauthorizedAccessException) { }
        });
    }
}

/// <summary>Single persistent H.264 decoder for one viewer, plus a whole-tile RGB
/// pool. If the backlog exceeds MaxBacklog frames, pending encoded frames are
/// acknowledged (never presented), the decoder is flushed and decoding waits for
/// the next IDR instead of following a frozen reference chain.</summary>
public sealed class StationVideoDecoder : IAsyncDisposable
{
    public const int MaxBacklog = 6;
    /// <summary>Largest H.264 picture (level 6.2 MaxFS of 139264 macroblocks of 16x16).</summary>
    private const long MaxFramePixels = 139264L * 256;
    private readonly System.Threading.Channels.Channel<RemoteFrame> _queue =
        System.Threading.Channels.Channel.CreateUnbounded<RemoteFrame>(new()
        { SingleReader = true });
    private readonly Action<RemoteFrame> _acknowledge;
    private readonly Action _requestKeyframe;
    private readonly Stack<byte[]> _pool = new();
    private readonly Thread _worker;
    private RDPConnManager.Stations.Media.H264Decoder _decoder;
    private bool _hardwareFailed;
    /// <summary>
    /// Starts true: no frame is shown until the first key frame is decoded.
    /// </summary>
    private bool _waitForIdr = true;
    private int _backlog;
    private volatile string _kind;

    public StationVideoDecoder(Action<RemoteFrame> acknowledge, Action requestKeyframe)
    {
        _acknowledge = acknowledge;
        _requestKeyframe = requestKeyframe;
        _worker = new Thread(Run) { IsBackground = true, Name = "rcm-station-h264" };
        _worker.Start();
    }

    public event Action<StationDecodedFrame> Decoded;
    public string Kind => _kind;
    public static bool Supported
    {
        get
        {
            try
            {
                var probe = RDPConnManager.Stations.Media.MediaFoundationRuntime.Probe();
                return probe is not null && probe.Available && probe.Decoder;
            }
            catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException) { return false; }
        }
    }

    public void Enqueue(RemoteFrame frame)
    {
        // Counted before the write, so the worker sees the backlog including frames not yet read.
        Interlocked.Increment(ref _backlog);
        if (!_queue.Writer.TryWrite(frame)) _acknowledge(frame);
    }

    private void Run()
    {
        while (_queue.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
        {
            while (_queue.Reader.TryRead(out RemoteFrame frame))
            {
                Interlocked.Decrement(ref _backlog);
                // More than six frames still queued behind this one means decoding has fallen
                // behind; everything queued is acknowledged unshown.
                if (Volatile.Read(ref _backlog) > MaxBacklog)
                {
                    _acknowledge(frame);
                    while (_queue.Reader.TryRead(out RemoteFrame skipped))
                    {
                        Interlocked.Decrement(ref _backlog);
                        _acknowledge(skipped);
                    }
                    // A flush drops the reference chain, so the skipped frames cannot leave a
                    // damaged picture behind; Restart then asks for a key frame.
                    Restart(flushOnly: true);
                    continue;
                }
                Process(frame);
            }
        }
        // Reached only after the channel is completed in DisposeAsync.
        _decoder?.Dispose();
    }

    private void Restart(bool flushOnly)
    {
        try
        {
            // A flush keeps the instance but discards the H.264 DPB. A sequence,
            // dimension or codec change has to recreate the instance. Both require
            // an already-decoded IDR before presentation resumes. A damaged decoder
            // is discarded rather than reused for the rest of the connection.
            if (flushOnly && _decoder is not null)
                _decoder.Flush();
            else
            {
                _decoder?.Dispose();
                _decoder = null;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _decoder?.Dispose();
            _decoder = null;
        }
        // Whatever path Restart took, presentation waits for a new key frame and one is requested.
        _waitForIdr = true;
        _requestKeyframe();
    }

    private void Process(RemoteFrame frame)
    {
        // Only the first H.264 tile of a frame is decoded; its Width/Height is the
        // decoded output size.
        RemoteTile tile = frame.Tiles.FirstOrDefault(t => t.Codec == 16);
        // Frames before a key frame, or without an H.264 tile, are acknowledged so the sender's
        // flow does not stall.
        if (tile is null || (_waitForIdr && !frame.Key))
        {
            _acknowledge(frame);
            return;
        }
        int width = tile.Width, height = tile.Height;
        if (width <= 0 || height <= 0 || (long)width * height > MaxFramePixels)
        {
            _acknowledge(frame);
            return;
        }
        byte[] pixels = Rent(width * height * 4);
        bool decoded;
        try
        {
            // After a hardware failure the decoder is recreated with hardware off for the rest of
            // this viewer.
            _decoder ??= new RDPConnManager.Stations.Media.H264Decoder(!_hardwareFailed);
            _kind = _decoder.Kind;
            decoded = _decoder.Decode(tile.Data, frame.CapturedMs, width, height, pixels);
            // Cleared on any frame decoded without an exception; only a key frame reaches here
            // while waiting.
            _waitForIdr = false;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The hardware flag is read before Restart disposes the decoder.
            if (_decoder?.IsHardware == true) _hardwareFailed = true;
            Return(pixels);
            _acknowledge(frame);
            Restart(flushOnly: false);
            return;
        }
        // No output yet, or nobody to present it: the rented RGB buffer goes back
        // to the pool.
        if (!decoded || Decoded is null)
        {
            Return(pixels);
            _acknowledge(frame);
            return;
        }
        // The receiver owns the buffer now and must call Recycle when done; the frame is not
        // acknowledged here.
        Decoded(new StationDecodedFrame(frame,
            new[]
            {
                new StationDecodedTile(new Int32Rect(0, 0, width, height),
                    pixels, width * 4),
            })
        {
            Recycle = () => Return(pixels),
        });
    }

    private byte[] Rent(int size)
    {
        lock (_pool)
        {
            // Buffers of another size are dropped from the pool, so a resolution change clears old
            // sizes.
            while (_pool.Count > 0)
            {
                byte[] buffer = _pool.Pop();
                if (buffer.Length == size) return buffer;
            }
        }
        return new byte[size];
    }

    private void Return(byte[] buffer)
    {
        lock (_pool)
        {
            // At most four buffers are kept; extra ones are left to the garbage collector.
            if (_pool.Count < 4) _pool.Push(buffer);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Complete the channel before Join so a worker idle on the empty queue
        // cannot be mistaken for one that is blocked in Media Foundation.
        _queue.Writer.TryComplete();
        // The join is limited to two seconds so disposal cannot hang on a stuck decoder; the
        // background thread cannot keep the process alive.
        await Task.Run(() => _worker.Join(TimeSpan.FromSeconds(2)));
    }
}
