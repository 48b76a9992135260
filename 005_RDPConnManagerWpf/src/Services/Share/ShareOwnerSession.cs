/*
 * Shares one RDP session control with remote viewers over a relay connection. StartAsync registers
 * the share through the API and connects; the constructor then hooks incoming messages and a 100
 * ms dispatcher timer. Each Tick captures the control, encodes the frame on a worker task and
 * posts a separately sealed copy to every viewer whose handshake finished. OnReceived adds and
 * removes viewers, answers the plain Hello that gives each viewer its cipher, and handles
 * encrypted acks, keyframe requests, pointer moves, control requests and input from the current
 * controller. _controller (0 for nobody) and _forceKey are shared between the timer, the encode
 * task and OnReceived.
 */
using System.Collections.Concurrent;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Data.Share;
using RDPConnManager.Rdp;

namespace RDPConnManager.Wpf.Services.Share;

/// <summary>
/// Captures the shared RDP client (<see cref="RdpSessionControl.CaptureFrame"/>, never the full screen, so other
/// monitors are not exposed), encodes tiles and fans them out over the relay. Viewers are keyed by their relay peer id.
/// </summary>
public sealed class ShareOwnerSession : IAsyncDisposable
{
    private const int MaxInFlight = 2;

    /// <summary><c>GA_ROOT</c> für <see cref="GetAncestor"/>.</summary>
    private const uint GaRoot = 2;

    /// <summary>
    /// Used with GetAncestor in OwnerTookOver to test whether the top-level window holding the
    /// session control is in the foreground.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint handle, uint flags);

    private readonly ApiConnectionStore _api;
    private readonly RdpSessionControl _session;
    private readonly byte[] _dataKey;
    private readonly ShareConnection _connection;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Keyed by relay peer id. It is read by the timer and the encode task while OnReceived adds
    /// and removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<ushort, Viewer> _viewers = new();
    private readonly ShareTileEncoder _encoder = new();
    private readonly System.Diagnostics.Stopwatch _statsClock = System.Diagnostics.Stopwatch.StartNew();
    private static readonly TimeSpan StalledAfter = TimeSpan.FromSeconds(5);
    /// <summary>
    /// True while an encode task runs, so Tick starts at most one encode at a time.
    /// </summary>
    private volatile bool _encoding;
    /// <summary>
    /// Set when CaptureFrame returns null and cleared on the next successful capture.
    /// </summary>
    private volatile bool _paused;
    /// <summary>
    /// Starts true so the first frame carries every tile. It is set again when a viewer's cipher is
    /// created, on a Keyframe request, on resume and after an encoding failure.
    /// </summary>
    private volatile bool _forceKey = true;
    /// <summary>
    /// Number of the last frame the encoder actually produced. It is written by the encode task and
    /// only moves forward when tiles were sent.
    /// </summary>
    private uint _frame;
    /// <summary>
    /// Last cursor state posted to viewers, compared in SendCursor to avoid repeats.
    /// </summary>
    private (int X, int Y, bool Inside) _cursor;
    private int _framesInSecond;
    private long _bytesAtSecond;
    private bool _ended;
    /// <summary>
    /// Peer id of the viewer holding control, or 0 when nobody does.
    /// </summary>
    private volatile ushort _controller;

    /// <summary>Wann und bei welcher Zeigerposition die Steuerung vergeben wurde, damit "Anbieter hat
    /// übernommen" erst nach dem Abklingen der automatischen Bewegungen beim Aufbau zählt.</summary>
    private DateTime _grantedAt;

    /// <summary>
    /// Reference point for the "moved into the session" test in OwnerTookOver. It moves while the
    /// pointer is outside the session.
    /// </summary>
    private System.Drawing.Point _grantCursor;
    private System.Drawing.Point _lastCursor;

    /// <summary>
    /// Both handlers are attached before _connection.Start, so no message or close arrives
    /// unhandled. The 100 ms timer caps capture at ten frames per second.
    /// </summary>
    private ShareOwnerSession(ApiConnectionStore api, RdpSessionControl session, byte[] dataKey, ShareInfo info, ShareConnection connection)
    {
        _api = api;
        _session = session;
        _dataKey = dataKey;
        Info = info;
        _connection = connection;
        _connection.Received += OnReceived;
        // A close without a reason still ends the share, using the generic text.
        _connection.Closed += reason => End(reason ?? L.T("remote.share.ended"));
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(100) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        _connection.Start();
    }

    public ShareInfo Info { get; }

    public bool AllowClipboard { get; set; } = true;

    public double Fps { get; private set; }

    public double Kbps { get; private set; }

    public string? PauseReason => _paused ? L.T("remote.share.paused") : null;

    /// <summary>
    /// Status per viewer: a stored error wins. Without a cipher the viewer is still connecting. No
    /// ack for more than five seconds counts as stalled, otherwise watching.
    /// </summary>
    public IReadOnlyList<ShareViewerState> Viewers => _viewers.Values
        .OrderBy(v => v.Id)
        .Select(v => new ShareViewerState(v.Id, v.Login, v.Name,
            v.Error ?? L.T(v.Cipher is null ? "remote.share.viewerConnecting"
                : DateTime.UtcNow - v.LastAck > StalledAfter ? "remote.share.viewerStalled" : "remote.share.viewerWatching"),
            v.Cipher?.Sas, v.LatencyMs, v.Id == _controller))
        .ToList();

    public event Action? Changed;
    public event Action<string>? Ended;

    /// <summary>Eine Ansicht möchte die Steuerung haben.</summary>
    public event Action<ushort, string>? ControlRequested;

    public event Action<int, int, bool, string>? Pointer;

    /// <summary>Was im Meldungsfenster der Freigabe steht.</summary>
    public event Action<string>? Activity;

    public string? ControllerName => _controller != 0 && _viewers.TryGetValue(_controller, out var v) ? v.Name : null;

    /// <summary>Meldet sich eine Ansicht mit diesem Login an, bekommt sie die Steuerung einmalig sofort.</summary>
    public string? AutoGrantLogin { get; set; }

    /// <summary>
    /// The share is registered on a worker thread. If connecting or constructing the session
    /// throws, the share is stopped without waiting and the exception is rethrown.
    /// </summary>
    public static async Task<ShareOwnerSession> StartAsync(ApiConnectionStore api, RdpSessionControl session, string nodeId, byte[] dataKey)
    {
        var info = await Task.Run(() => api.StartShare(nodeId));
        try
        {
            var connection = await ShareConnection.ConnectAsync(api.PrepareShare(info.Code, true), CancellationToken.None);
            return new ShareOwnerSession(api, session, dataKey, info, connection);
        }
        catch
        {
            _ = Task.Run(() => api.StopShare(info.Code));
            throw;
        }
    }

    /// <summary>Die Steuerung geht an eine bestimmte Ansicht. Eine bisherige Ansicht verliert sie dabei.</summary>
    public bool Grant(ushort peer)
    {
        // Control is refused once the share has ended, for unknown peers, and for viewers whose
        // handshake has not produced a cipher yet.
        if (_ended || !_viewers.TryGetValue(peer, out var viewer) || viewer.Cipher is not { } cipher) return false;
        // Granting to the current controller succeeds without sending another grant.
        if (_controller == peer) return true;
        if (_controller != 0) Revoke(L.F("remote.share.controlPassedTo", ("name", viewer.Name)));

        _controller = peer;
        // Time and cursor are recorded here because OwnerTookOver measures both from the moment of
        // the grant.
        _grantedAt = DateTime.UtcNow;
        _grantCursor = _lastCursor = System.Windows.Forms.Cursor.Position;
        // The grant carries one byte, 1 when clipboard use is allowed and 0 otherwise.
        _connection.Post(() => cipher.Seal(ShareMessageType.ControlGrant, peer, [AllowClipboard ? (byte)1 : (byte)0]));
        Activity?.Invoke(L.F("remote.share.activityControl", ("name", viewer.Name)));
        Changed?.Invoke();
        return true;
    }

    /// <summary>Ob der Anbieter die Sitzung selbst wieder bedient: frühestens zwei Sekunden nach der Vergabe, nur bei
    /// Eingaben seit der Vergabe und nur, wenn das Fenster der Sitzung im Vordergrund ist. Dann zählt eine deutliche
    /// Zeigerbewegung in die Sitzung hinein oder eine frische Eingabe bei ruhendem Zeiger und Fokus in der Sitzung.</summary>
    private bool OwnerTookOver()
    {
        var now = DateTime.UtcNow;
        var position = System.Windows.Forms.Cursor.Position;
        var fromPrevious = _lastCursor;
        _lastCursor = position;
        // _lastCursor is updated before the early returns, so the "pointer at rest" test always
        // compares with the previous tick.
        if (now - _grantedAt < TimeSpan.FromSeconds(2) || !_session.IsHandleCreated) return false;

        var idle = PresenceService.IdleTime();
        // Rejects when there was no input since about one second after the grant. Example: granted
        // 3 s ago, idle 2.5 s, 2.5 >= 3 - 1, so false.
        if (idle >= now - _grantedAt - TimeSpan.FromSeconds(1)) return false;
        if (GetForegroundWindow() != GetAncestor(_session.Handle, GaRoot)) return false;

        // Bewegungen außerhalb des Fensters verschieben den Bezugspunkt, damit nur eine Bewegung in die Sitzung hinein zählt.
        var dx = Math.Abs(position.X - _grantCursor.X) + Math.Abs(position.Y - _grantCursor.Y);
        // Distance is measured as |dx| + |dy| from the reference point. Example: reference
        // (100,100), pointer (120,110) gives 30 > 24, so it counts if the pointer moved since the
        // last tick and is now inside the client area.
        if (dx > 24 && position != fromPrevious)
        {
            if (_session.ClientRectangle.Contains(_session.PointToClient(position))) return true;
        }

        if (position != fromPrevious)
        {
            if (!_session.ClientRectangle.Contains(_session.PointToClient(position))) _grantCursor = position;
            return false;
        }

        // With the pointer at rest, only input within the last 400 ms while the session holds
        // focus counts, which catches keyboard use.
        return idle < TimeSpan.FromMilliseconds(400) && _session.ContainsFocus;
    }

    public void Revoke(string? reason)
    {
        // _controller is cleared before anything is sent, so Mouse and Key messages from the old
        // controller stop being injected at once.
        var previous = _controller;
        if (previous == 0) return;
        _controller = 0;
        // Held keys and buttons are released on the control's UI thread.
        if (!_session.IsDisposed) _session.BeginInvoke(_session.ReleaseRemoteInput);
        // The revoke message is only sent to a viewer that is still listed, has a cipher and while
        // the share has not ended. The activity line and Changed are raised in every case.
        if (_viewers.TryGetValue(previous, out var viewer) && viewer.Cipher is { } cipher && !_ended)
            _connection.Post(() => cipher.Seal(ShareMessageType.ControlRevoke, previous, ShareMessage.Text(reason ?? L.T("remote.share.ownerRevoked"))));
        Activity?.Invoke(viewer is null ? L.T("remote.share.activityControlEnd") : L.F("remote.share.activityControlEndFor", ("name", viewer.Name)));
        Changed?.Invoke();
    }

    /// <summary>Lehnt die Bitte einer Ansicht ab.</summary>
    public void Deny(ushort peer, string reason)
    {
        // A refusal reuses the ControlRevoke message type with the reason text and leaves
        // _controller unchanged.
        if (_viewers.TryGetValue(peer, out var viewer) && viewer.Cipher is { } cipher && !_ended)
            _connection.Post(() => cipher.Seal(ShareMessageType.ControlRevoke, peer, ShareMessage.Text(reason)));
    }

    // --- Frame capture & fan-out -------------------------------------------------------------------------------

    private void Tick()
    {
        // Statistics are refreshed before the _ended check, so the figures keep updating after the
        // share ended.
        UpdateStats();
        if (_ended) return;
        if (_session.IsDisposed) { End(L.T("remote.share.tabClosed")); return; }

        // The takeover check runs even while a frame is still encoding.
        if (_controller != 0 && OwnerTookOver()) Revoke(L.T("remote.share.ownerBack"));
        if (_encoding) return;

        // A viewer whose handshake or a message failed (Error set) gets no more frames.
        var ready = _viewers.Values.Where(v => v.Cipher is not null && v.Error is null).ToList();
        if (ready.Count == 0) return;

        // Only hold back while some ready viewer is both behind AND recently alive. A viewer that stopped
        // acknowledging a while ago does not hold back the remaining viewers.
        var now = DateTime.UtcNow;
        // Example: Sent 10 and Acked 8 with an ack 1 s ago holds back every viewer. With Acked 9,
        // or the last ack 6 s ago, sending goes on.
        if (ready.Any(v => v.Sent - v.Acked >= 2 && now - v.LastAck < StalledAfter)) return;

        // The cursor goes out before capture, so viewers see pointer movement even when the frame
        // has no changed tiles.
        SendCursor(ready);

        var bitmap = _session.CaptureFrame();
        if (bitmap is null)
        {
            // Pausing happens once per hidden period: control is revoked and each ready viewer
            // gets one Pause message. Later null captures return silently.
            if (!_paused)
            {
                _paused = true;
                Revoke(L.T("remote.share.hiddenAtOwner"));
                foreach (var viewer in ready)
                    _connection.Post(() => viewer.Cipher!.Seal(ShareMessageType.Pause, viewer.Id,
                        ShareMessage.Text(L.T("remote.share.hiddenAtOwner"))));
                Changed?.Invoke();
            }
            return;
        }

        if (_paused)
        {
            _paused = false;
            // After a pause the first frame is forced to be a keyframe, so every tile is sent
            // again.
            _forceKey = true;
            foreach (var viewer in ready) _connection.Post(() => viewer.Cipher!.Seal(ShareMessageType.Resume, viewer.Id, default));
            Changed?.Invoke();
        }

        _encoding = true;
        // The key flag, frame number and capture time are taken on the timer thread before the
        // task starts. The task also keeps this tick's snapshot of ready viewers.
        var key = _forceKey;
        _forceKey = false;
        var number = _frame + 1;
        var captured = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Task.Run(() =>
        {
            try
            {
                var frame = _encoder.Encode(bitmap, number, captured, key);
                // With no changed tiles on a non-key frame nothing is sent, and neither _frame nor
                // Sent moves.
                if (frame is null) return;
                _frame = number;
                // The frame is serialized once and sealed separately for each viewer inside the
                // posted callback.
                var payload = frame.Serialize();
                foreach (var viewer in ready)
                {
                    _connection.Post(() => viewer.Cipher!.Seal(ShareMessageType.Frame, viewer.Id, payload));
                    viewer.Sent = number;
                }
                Interlocked.Increment(ref _framesInSecond);
            }
            catch (Exception ex) when (ex is ExternalException or ArgumentException or InvalidOperationException)
            {
                // After a failed encode the next frame is a keyframe.
                _forceKey = true;
            }
            finally
            {
                // The bitmap is disposed and _encoding cleared in every case, so the next tick may
                // capture again.
                bitmap.Dispose();
                _encoding = false;
            }
        });
    }

    private void SendCursor(List<Viewer> ready)
    {
        var position = _session.PointToClient(System.Windows.Forms.Cursor.Position);
        var inside = _session.ClientRectangle.Contains(position);
        var current = (position.X, position.Y, inside);
        // Nothing is sent when the position is unchanged or when the pointer stays outside.
        // Leaving the client area sends exactly one "outside" update.
        if (current == _cursor || (!inside && !_cursor.Inside)) return;
        _cursor = current;
        var payload = SharePayload.Cursor(position.X, position.Y, inside);
        foreach (var viewer in ready) _connection.Post(() => viewer.Cipher!.Seal(ShareMessageType.Cursor, viewer.Id, payload));
    }

    private void UpdateStats()
    {
        // Runs at most once per second. Example: 12 frames in 1.2 s gives 10 fps, and 150,000
        // bytes in 1 s gives 1,200 kbps.
        if (_statsClock.ElapsedMilliseconds < 1000) return;
        var seconds = _statsClock.Elapsed.TotalSeconds;
        var bytes = _connection.BytesSent;
        Fps = Interlocked.Exchange(ref _framesInSecond, 0) / seconds;
        Kbps = (bytes - _bytesAtSecond) * 8 / 1000.0 / seconds;
        _bytesAtSecond = bytes;
        _statsClock.Restart();
        Changed?.Invoke();
    }

    private void OnReceived(ShareHeader header, byte[] body)
    {
        try
        {
            switch (header.Type)
            {
                case ShareMessageType.PeerJoin when header.Flags.HasFlag(ShareFlags.Plain):
                    // The join body is "login\nname". Without a newline the login is also used as
                    // the display name.
                    var info = Encoding.UTF8.GetString(body).Split('\n', 2);
                    _viewers[header.Peer] = new Viewer(header.Peer, info[0], info.Length > 1 ? info[1] : info[0],
                        new ShareHandshake(_dataKey, Info.Code));
                    break;

                case ShareMessageType.PeerLeave when header.Flags.HasFlag(ShareFlags.Plain):
                    // A leaving controller loses control without a revoke message, since nobody is
                    // there to receive it. Held input is still released.
                    if (_controller == header.Peer)
                    {
                        _controller = 0;
                        if (!_session.IsDisposed) _session.BeginInvoke(_session.ReleaseRemoteInput);
                    }
                    if (_viewers.TryGetValue(header.Peer, out var left))
                    {
                        // Sonst bliebe der zuletzt eingeblendete Zeiger als Geist liegen, wenn die Ansicht geht.
                        Pointer?.Invoke(0, 0, false, left.Name);
                        // The "left" activity is only reported for viewers that had finished the
                        // handshake.
                        if (left.Cipher is not null) Activity?.Invoke(L.F("remote.share.activityLeft", ("name", left.Name)));
                    }
                    _viewers.TryRemove(header.Peer, out var removed);
                    removed?.Cipher?.Dispose();
                    removed?.Handshake.Dispose();
                    break;

                case ShareMessageType.Hello when header.Flags.HasFlag(ShareFlags.Plain):
                    // Hello is handled only for a known viewer that has no cipher yet, so a
                    // repeated Hello is ignored.
                    if (!_viewers.TryGetValue(header.Peer, out var viewer) || viewer.Cipher is not null) break;
                    try
                    {
                        var viewerNonce = viewer.Handshake.VerifyHello(body, header.Peer, 2);
                        // The owner's reply goes out in plain form before the cipher is created,
                        // because the viewer needs it to derive the same keys.
                        _connection.Post(ShareMessage.Plain(ShareMessageType.Hello, header.Peer,
                            viewer.Handshake.OwnerHello(header.Peer, viewerNonce)));
                        viewer.Cipher = viewer.Handshake.CreateCipher(viewerNonce, true);
                        viewer.LastAck = DateTime.UtcNow;
                        // A new viewer has no earlier picture, so the next frame is forced to
                        // carry every tile.
                        _forceKey = true;
                        Activity?.Invoke(L.F("remote.share.activityJoined", ("name", viewer.Name)));
                        if (AutoGrantLogin is { } login && string.Equals(login, viewer.Login, StringComparison.OrdinalIgnoreCase) && !_session.IsDisposed)
                        {
                            // Nur einmal auslösen.
                            AutoGrantLogin = null;
                            var peer = viewer.Id;
                            // Grant runs on the control's UI thread, like grants from the UI.
                            _session.BeginInvoke(() => Grant(peer));
                        }
                    }
                    catch (CryptographicException ex)
                    {
                        // A failed handshake leaves the viewer without a cipher and with an error,
                        // so it never gets frames.
                        viewer.Error = ex.Message;
                    }
                    break;

                default:
                    // Encrypted messages from peers without a cipher are ignored. Failures in Open
                    // land in the outer catch and mark the viewer with an error.
                    if (_viewers.TryGetValue(header.Peer, out var ok) && ok.Cipher is { } cipher)
                    {
                        var payload = cipher.Open(header, body);
                        switch (header.Type)
                        {
                            case ShareMessageType.Ack:
                            {
                                var (frame, stamp) = SharePayload.ReadAck(payload);
                                // Math.Max keeps Acked from moving back when acks arrive out of
                                // order.
                                ok.Acked = Math.Max(ok.Acked, frame);
                                ok.LastAck = DateTime.UtcNow;
                                // Latency is now minus the timestamp carried in the ack, clamped
                                // at zero.
                                ok.LatencyMs = (int)Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - stamp);
                                break;
                            }
                            case ShareMessageType.Keyframe:
                                _forceKey = true;
                                break;
                            case ShareMessageType.Pointer:
                            {
                                var (x, y, inside) = SharePayload.ReadCursor(payload);
                                Pointer?.Invoke(x, y, inside, ok.Name);
                                // Pointer, mouse and key messages return instead of break, so
                                // Changed is not raised for each of these frequent messages.
                                return;
                            }
                            case ShareMessageType.ControlRequest:
                                // 1 bittet um die Steuerung, alles andere gibt sie zurück.
                                if (payload is [1]) ControlRequested?.Invoke(ok.Id, ok.Name);
                                else if (_controller == ok.Id) Revoke(L.T("remote.share.controlReturned"));
                                break;
                            // Input is injected only from the current controller, while not paused
                            // and while the control exists. Other input falls through and is
                            // dropped.
                            case ShareMessageType.Mouse when ok.Id == _controller && !_paused && !_session.IsDisposed:
                            {
                                var (kind, x, y, button, delta) = SharePayload.ReadMouse(payload);
                                _session.BeginInvoke(() =>
                                    _session.InjectMouse((RdpSessionControl.RemoteMouse)Math.Min(kind, (byte)0x03), x, y, button, delta));
                                return;
                            }
                            case ShareMessageType.Key when ok.Id == _controller && !_paused && !_session.IsDisposed:
                            {
                                var (vk, scan, extended, up) = SharePayload.ReadKey(payload);
                                _session.BeginInvoke(() => _session.InjectKey(vk, scan, extended, up));
                                return;
                            }
                        }
                    }
                    break;
            }
        }
        catch (Exception ex) when (ex is CryptographicException or InvalidDataException)
        {
            if (_viewers.TryGetValue(header.Peer, out var rejected)) rejected.Error = L.F("remote.share.badMessage", ("error", ex.Message));
        }
        Changed?.Invoke();
    }

    private void End(string reason)
    {
        // End raises Ended at most once, whether triggered by close, tab closing or disposal.
        if (_ended) return;
        _ended = true;
        Ended?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Marking the session ended first stops Tick, Grant, Revoke and Deny from sending while
        // the connection closes.
        _ended = true;
        _timer.Stop();
        if (_controller != 0 && !_session.IsDisposed) _session.BeginInvoke(_session.ReleaseRemoteInput);
        _controller = 0;
        var code = Info.Code;
        _ = Task.Run(() =>
        {
            // The share is stopped without waiting, and these two exception types are swallowed.
            try { _api.StopShare(code); }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) { }
        });
        await _connection.DisposeAsync();
        foreach (var v in _viewers.Values) { v.Cipher?.Dispose(); v.Handshake.Dispose(); }
        // The data key array passed to StartAsync is zeroed here, so the caller's copy is cleared
        // too.
        CryptographicOperations.ZeroMemory(_dataKey);
    }

    /// <summary>Ein Eintrag aus der Liste der Ansichten.</summary>
    private sealed class Viewer(ushort id, string login, string name, ShareHandshake handshake)
    {
        public ushort Id { get; } = id;
        public string Login { get; } = login;
        public string Name { get; } = name;
        public ShareHandshake Handshake { get; } = handshake;
        public ShareCipher? Cipher { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Sent is the last frame number posted to this viewer and Acked is the highest frame it
        /// acknowledged. Their difference drives the hold-back check in Tick.
        /// </summary>
        public uint Sent;
        public uint Acked;
        /// <summary>
        /// LastAck starts at creation time and is reset when the cipher is created, so a new viewer
        /// is not reported as stalled right away.
        /// </summary>
        public DateTime LastAck = DateTime.UtcNow;
        public int? LatencyMs;
    }
}
