/*
 * Runs the viewer side of a screen-share session. After connecting, the viewer waits for a plain
 * Joined message, builds a handshake and repeats its Hello until the owner's Hello checks out and
 * a cipher exists. From then on, incoming messages are opened with that cipher and raised as
 * frame, cursor, pause and control events. Outgoing input is sealed and posted on the same
 * connection. The fields _cipher, _ended and HasControl decide what may be sent, and DisposeAsync
 * releases the crypto objects and wipes the data key.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RDPConnManager.Wpf.Services.Share;

/// <summary>One decoded tile of the shared screen, as Bgr32 pixels at its place in the frame.</summary>
public sealed record ShareDecodedTile(Int32Rect Rect, byte[] Pixels, int Stride);

/// <summary>
/// Number and CapturedMs are echoed back by Acknowledge. Width and Height are the full frame size
/// that Decode checks each tile against.
/// </summary>
public sealed record ShareDecodedFrame(uint Number, long CapturedMs, int Width, int Height,
    IReadOnlyList<ShareDecodedTile> Tiles);

/// <summary>Operator's end of a collaboration session.</summary>
public sealed class ShareViewerSession : IAsyncDisposable  {
    /// <summary>
    /// Win32 call that returns the virtual key in the low byte and the shift state in the high byte
    /// for the current keyboard layout, or -1 when no key produces the character.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "VkKeyScan",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern short VkKeyScan(char ch);

    /// <summary>
    /// Map type 0 converts a virtual key to its scan code.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MapVirtualKey")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    private readonly RDPConnManager.Data.Share.ShareConnection _connection;
    /// <summary>
    /// The array is stored as given and zeroed in DisposeAsync, so the caller's array is cleared as
    /// well.
    /// </summary>
    private readonly byte[] _dataKey;
    private readonly Stopwatch _statsClock = Stopwatch.StartNew();
    /// <summary>
    /// Created on the first Joined message. _cipher is set once the owner's Hello verifies, and
    /// while it is null nothing encrypted can be sent or read.
    /// </summary>
    private RDPConnManager.Data.Share.ShareHandshake? _handshake;
    private RDPConnManager.Data.Share.ShareCipher? _cipher;
    /// <summary>
    /// Peer id from the Joined header, used both to build and to verify Hello.
    /// </summary>
    private ushort _peer;
    /// <summary>
    /// Incremented with Interlocked on each frame and swapped back to zero by UpdateStats.
    /// </summary>
    private int _framesInSecond;
    private long _bytesAtSecond;
    /// <summary>
    /// Set by End or DisposeAsync. It stops sends and Hello retries, and it makes Ended fire at
    /// most once.
    /// </summary>
    private bool _ended;

    private ShareViewerSession(RDPConnManager.Data.Api.ShareInfo info,
        RDPConnManager.Data.Share.ShareConnection connection, byte[] dataKey)
    {
        Info = info;
        _connection = connection;
        _dataKey = dataKey;
        // Handlers are attached before Start is called.
        _connection.Received += OnReceived;
        // A close without a reason uses the localized view-ended text.
        _connection.Closed += reason => End(reason ?? L.T("remote.share.viewEnded"));
        _connection.Start();
    }

    public RDPConnManager.Data.Api.ShareInfo Info { get; }
    public string? Sas => _cipher?.Sas;
    /// <summary>
    /// Fps and Kbps are recomputed at most once a second, and only when an encrypted message
    /// arrives.
    /// </summary>
    public double Fps { get; private set; }
    public double Kbps { get; private set; }
    public event Action? Connected;
    public event Action<ShareDecodedFrame>? FrameReady;
    public event Action<int, int, bool>? CursorMoved;
    public event Action<string?>? PauseChanged;
    public event Action<string>? Ended;
    public event Action<bool, string?>? ControlChanged;  // (hay control, motivo si no)
    public bool HasControl { get; private set; }
    public bool ClipboardAllowed { get; private set; }

    /// <summary>Sends Ctrl+Alt+End to the server.</summary>
    public void SendCtrlAltDel()
    {
        (int Key, int Scan, bool Extended, bool Up)[] combo =
        [
            (17, 0x1D, false, false), (18, 0x38, false, false), (35, 0x4F, true, false),
            (35, 0x4F, true, true), (18, 0x38, false, true), (17, 0x1D, false, true),
        ];
        // Presses Ctrl, Alt and End, then releases them in reverse order. Each step goes through
        // SendKey, so nothing is sent without control.
        foreach (var (key, scan, extended, up) in combo)
        {
            SendKey(key, scan, extended, up);
        }
    }

    /// <summary>Types text on the server as virtual keystrokes, at most 2000 characters.</summary>
    public async Task TypeTextAsync(string text)
    {
        // ClipboardAllowed becomes true only through a ControlGrant payload of the single byte 1.
        if (!HasControl || !ClipboardAllowed)
        {
            return;
        }
        // HasControl is checked on every character, so a revoke in the middle of the text stops
        // typing.
        var clipped = text.Length > 2000 ? text[..2000] : text;
        for (var i = 0; i < clipped.Length && HasControl; i++)
        {
            var ch = clipped[i];
            // '\r' is skipped and '\n' is sent as '\r', so a CRLF pair gives one Enter.
            if (ch == '\r')
            {
                continue;
            }
            var vk = VkKeyScan(ch == '\n' ? '\r' : ch);
            if (vk == -1)
            {
                continue;
            }
            // For example, a VkKeyScan result of 0x0141 gives key 0x41 and modifiers 1, which
            // means Shift is held.
            var key = vk & 0xFF;
            var modifiers = (vk >> 8) & 0xFF;
            var pressed = new List<(int Key, int Scan)>();
            // Bits 1, 2 and 4 stand for Shift, Ctrl and Alt, each paired with its scan code. They
            // are pressed in that order and released in reverse order below.
            if ((modifiers & 1) != 0) pressed.Add((0x10, 0x2A));
            if ((modifiers & 2) != 0) pressed.Add((0x11, 0x1D));
            if ((modifiers & 4) != 0) pressed.Add((0x12, 0x38));
            foreach (var (modifier, scanCode) in pressed)
            {
                SendKey(modifier, scanCode, false, false);
            }
            var scan = (int)MapVirtualKey((uint)key, 0);
            SendKey(key, scan, false, false);
            SendKey(key, scan, false, true);
            for (var released = pressed.Count - 1; released >= 0; released--)
            {
                SendKey(pressed[released].Key, pressed[released].Scan, false, true);
            }
            // An 8 ms pause separates each character's keystrokes.
            await Task.Delay(8);
        }
    }


    private void Send(RDPConnManager.Data.Share.ShareMessageType type, byte[] payload)
    {
        // Drops the message silently before the handshake finishes or after the session ends. The
        // cipher is copied into a local, and sealing happens inside the callback given to Post.
        if (_cipher is not { } cipher || _ended)
        {
            return;
        }
        _connection.Post(() => cipher.Seal(type, 0, payload));
    }

    public void RequestControl()
    {
        // Only asks for control. HasControl changes only when a ControlGrant arrives.
        Send(RDPConnManager.Data.Share.ShareMessageType.ControlRequest,
            RDPConnManager.Data.Share.SharePayload.ControlRequest(true));
    }

    public void SendPointer(int x, int y, bool visible)
    {
        // Unlike mouse and key input, the pointer is sent without checking HasControl.
        Send(RDPConnManager.Data.Share.ShareMessageType.Pointer,
            RDPConnManager.Data.Share.SharePayload.Pointer(x, y, visible));
    }

    public void SendMouse(byte kind, int x, int y, byte button, int delta)
    {
        if (HasControl)
        {
            Send(RDPConnManager.Data.Share.ShareMessageType.Mouse,
                RDPConnManager.Data.Share.SharePayload.Mouse(kind, x, y, button, delta));
        }
    }

    public void SendKey(int virtualKey, int scanCode, bool extended, bool up)
    {
        if (HasControl)
        {
            Send(RDPConnManager.Data.Share.ShareMessageType.Key,
                RDPConnManager.Data.Share.SharePayload.Key(virtualKey, scanCode, extended, up));
        }
    }


    /// <summary>Gives control back.</summary>
    public void ReleaseControl()
    {
        if (!HasControl)
        {
            return;
        }
        // Control is cleared locally and the event raised right away, without waiting for a reply
        // from the owner.
        Send(RDPConnManager.Data.Share.ShareMessageType.ControlRequest,
            RDPConnManager.Data.Share.SharePayload.ControlRequest(false));
        HasControl = false;
        ControlChanged?.Invoke(false, L.T("remote.share.controlReturned"));
    }

    /// <summary>Joins by the displayed code and connects to the share.</summary>
    public static async Task<ShareViewerSession> JoinAsync(RDPConnManager.Data.Api.ApiConnectionStore api, string code,
        byte[] dataKey)
    {
        // JoinShare is synchronous, so it runs on the thread pool.
        var info = await Task.Run(() => api.JoinShare(code));
        return await ConnectAsync(api, info, dataKey);
    }

    public static async Task<ShareViewerSession> ConnectAsync(RDPConnManager.Data.Api.ApiConnectionStore api,
        RDPConnManager.Data.Api.ShareInfo info, byte[] dataKey)
    {
        // Connects without cancellation, using what PrepareShare returns for this code.
        var connection = await RDPConnManager.Data.Share.ShareConnection.ConnectAsync(
            api.PrepareShare(info.Code, false), CancellationToken.None);
        var session = new ShareViewerSession(info, connection, dataKey);
        // The Hello retry loop is started without being awaited.
        _ = session.RepeatHelloAsync();
        return session;
    }

    private async Task RepeatHelloAsync()
    {
        // Tries up to 30 times, 2 s apart, for about 60 s in total. Hello is resent only after
        // Joined has created the handshake, and the session ends if there is still no cipher when
        // the loop runs out.
        for (var i = 0; i < 30 && _cipher is null && !_ended; i++)
        {
            if (_handshake is not null)
            {
                _connection.Post(RDPConnManager.Data.Share.ShareMessage.Plain(
                    RDPConnManager.Data.Share.ShareMessageType.Hello, 0, _handshake.ViewerHello(_peer)));
            }
            await Task.Delay(2000);
        }
        if (_cipher is null && !_ended)
        {
            End(L.T("remote.share.ownerNotResponding"));
        }
    }

    private void OnReceived(RDPConnManager.Data.Share.ShareHeader header, byte[] body)
    {
        try
        {
            // Plain messages serve only the handshake. Any other message that arrives before the
            // cipher exists is dropped below.
            if (header.Flags.HasFlag(RDPConnManager.Data.Share.ShareFlags.Plain))
            {
                // Only the first Joined is used; a later Joined does not reset the handshake.
                if (header.Type == RDPConnManager.Data.Share.ShareMessageType.Joined
                    && _handshake is null)
                {
                    _peer = header.Peer;
                    _handshake = new RDPConnManager.Data.Share.ShareHandshake(_dataKey, Info.Code);
                    _connection.Post(RDPConnManager.Data.Share.ShareMessage.Plain(
                        RDPConnManager.Data.Share.ShareMessageType.Hello, 0, _handshake.ViewerHello(_peer)));
                }
                else if (header.Type == RDPConnManager.Data.Share.ShareMessageType.Hello
                    && _handshake is not null && _cipher is null)
                {
                    // Once the owner's Hello verifies, a keyframe is requested right away so the
                    // first frame shown is complete.
                    var key = _handshake.VerifyHello(body, _peer, 1);
                    _cipher = _handshake.CreateCipher(key, false);
                    var readCipher = _cipher;
                    _connection.Post(() => readCipher.Seal(
                        RDPConnManager.Data.Share.ShareMessageType.Keyframe, 0, []));
                    Connected?.Invoke();
                }
                return;
            }
            if (_cipher is null)
            {
                return;
            }
            // Open throws CryptographicException when a message fails to authenticate, which leads
            // to the handler that ends the session.
            var payload = _cipher.Open(header, body);
            switch (header.Type)
            {
                case RDPConnManager.Data.Share.ShareMessageType.Frame:
                    FrameReady?.Invoke(Decode(RDPConnManager.Data.Share.ShareFrame.Parse(payload)));
                    Interlocked.Increment(ref _framesInSecond);
                    break;
                case RDPConnManager.Data.Share.ShareMessageType.Cursor:
                    var (cursorX, cursorY, visible) = RDPConnManager.Data.Share.SharePayload.ReadCursor(payload);
                    CursorMoved?.Invoke(cursorX, cursorY, visible);
                    break;
                case RDPConnManager.Data.Share.ShareMessageType.Pause:
                    PauseChanged?.Invoke(Encoding.UTF8.GetString(payload));
                    break;
                case RDPConnManager.Data.Share.ShareMessageType.Resume:
                    PauseChanged?.Invoke(null);
                    break;
                case RDPConnManager.Data.Share.ShareMessageType.ControlGrant:
                    // Any payload other than exactly one byte equal to 1 leaves clipboard typing
                    // blocked.
                    ClipboardAllowed = payload != null && payload.Length == 1 && payload[0] == 1;
                    HasControl = true;
                    ControlChanged?.Invoke(true, null);
                    break;
                case RDPConnManager.Data.Share.ShareMessageType.ControlRevoke:
                    HasControl = false;
                    ControlChanged?.Invoke(false, Encoding.UTF8.GetString(payload));
                    break;
            }
            // Runs after every opened message, including types without a case here.
            UpdateStats();
        }
        catch (System.Security.Cryptography.CryptographicException error)
        {
            // A packet that fails authentication ends the session.
            End(L.F("remote.share.securityAbort", ("error", error.Message)));
            // The returned task is not awaited.
            _connection.DisposeAsync();
        }
        catch (Exception error) when (error is InvalidDataException or NotSupportedException or FileFormatException)
        {
            // A malformed tile does not end the session; a keyframe is requested instead.
            if (_cipher is not null)
            {
                // The cipher is copied into a local so the callback keeps using it.
                var gapCipher = _cipher;
                _connection.Post(() => gapCipher.Seal(
                    RDPConnManager.Data.Share.ShareMessageType.Keyframe, 0, []));
            }
        }
    }

    /// <summary>Decodes the tiles of a frame into Bgr32 pixels, dropping tiles that fall outside it.</summary>
    public static ShareDecodedFrame Decode(RDPConnManager.Data.Share.ShareFrame frame)
    {
        // OnLoad reads each tile fully, so its stream can be disposed right away. Tiles in other
        // formats are converted to Bgr32.
        var tiles = new List<ShareDecodedTile>(frame.Tiles.Count);
        foreach (var part in frame.Tiles)
        {
            using var stream = new MemoryStream(part.Data);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            BitmapSource image = decoder.Frames[0];
            if (image.Format != System.Windows.Media.PixelFormats.Bgr32)
            {
                image = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgr32, null, 0);
            }
            // For example, a 64×64 tile whose image is only 60×64 copies 60×64 pixels, with a
            // stride of 240 and 15360 bytes.
            var width = Math.Min(image.PixelWidth, part.Width);
            var height = Math.Min(image.PixelHeight, part.Height);
            var stride = width * 4;
            var pixels = new byte[stride * height];
            image.CopyPixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
            // A tile that extends past the frame is dropped whole, not cropped. For example, a
            // 60-wide tile at X=1900 in a 1920-wide frame reaches 1960 and is dropped.
            if (part.X + width <= frame.Width && part.Y + height <= frame.Height)
            {
                tiles.Add(new ShareDecodedTile(new Int32Rect(part.X, part.Y, width, height), pixels, stride));
            }
        }
        return new ShareDecodedFrame(frame.Number, frame.CapturedMs, frame.Width, frame.Height, tiles);
    }

    /// <summary>Acknowledges a frame to the owner once it has been shown.</summary>
    public void Acknowledge(ShareDecodedFrame frame)
    {
        // Sends nothing before the handshake finishes or after the session ends.
        if (_cipher is { } cipher && !_ended)
        {
            _connection.Post(() => cipher.Seal(RDPConnManager.Data.Share.ShareMessageType.Ack, 0,
                    RDPConnManager.Data.Share.SharePayload.Ack(frame.Number, frame.CapturedMs)));
        }
    }


    public void RequestKeyframe()
    {
        if (_cipher is { } cipher && !_ended)
        {
            _connection.Post(() => cipher.Seal(RDPConnManager.Data.Share.ShareMessageType.Keyframe, 0, []));
        }
    }

    private void UpdateStats()
    {
        if (_statsClock.ElapsedMilliseconds < 1000)
        {
            return;
        }
        // For example, 45 frames over 1.5 s give 30 fps, and 300000 new bytes over 1.5 s give
        // 300000×8/1000/1.5 = 1600 kbps.
        var seconds = _statsClock.Elapsed.TotalSeconds;
        var bytes = _connection.BytesReceived;
        Fps = Interlocked.Exchange(ref _framesInSecond, 0) / seconds;
        Kbps = (bytes - _bytesAtSecond) * 8 / 1000.0 / seconds;
        _bytesAtSecond = bytes;
        _statsClock.Restart();
    }

    private void End(string reason)
    {
        if (_ended)
        {
            return;
        }
        // The flag is set before raising Ended, so a handler that causes another close does not
        // raise Ended again.
        _ended = true;
        Ended?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so no further sends or Hello retries happen while the connection is being
        // disposed.
        _ended = true;
        await _connection.DisposeAsync();
        _cipher?.Dispose();
        _handshake?.Dispose();
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(_dataKey);
    }
}
