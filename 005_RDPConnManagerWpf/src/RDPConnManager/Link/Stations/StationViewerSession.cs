using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using RDPConnManager.Link.Direct;

namespace RDPConnManager.Link.Stations;

/// <summary>
/// The viewer's end of a station session over the relay WebSocket. Until the agent answers, only
/// its hello travels in clear (its ephemeral key and the station-key signature); every later
/// message is sealed with <see cref="StationCipher"/>, one byte of type followed by its body.
/// </summary>
public sealed class StationViewerSession : IAsyncDisposable
{
    /// <summary>Message types. Viewer to agent 0x10–0x1F, agent to viewer 0x20–0x2F, the clear hello 0x01.</summary>
    public enum Message : byte
    {
        AgentHello = 0x01,
        Settings = 0x10, Ack = 0x11, Keyframe = 0x12, Pointer = 0x13, Key = 0x14, Chat = 0x15,
        ListFiles = 0x16, Download = 0x17, UploadStart = 0x18, UploadChunk = 0x19, UploadEnd = 0x1A,
        Disconnect = 0x1F,
        Frame = 0x20, AgentChat = 0x21, FileList = 0x22, DownloadChunk = 0x23, DownloadEnd = 0x24,
        UploadResult = 0x25, Bye = 0x2F,
    }

    /// <summary>
    /// Each upload chunk carries a 4-byte id and up to 49152 data bytes, so its plain message is at
    /// most 49157 bytes before sealing.
    /// </summary>
    private const int ChunkSize = 48 * 1024;
    private readonly ClientWebSocket _socket;
    private readonly StationHandshake _handshake;
    private readonly byte[] _stationKey;
    private readonly StationViewSettings _settings;
    private readonly StationDirectConnector? _direct;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Hello completes this on the receive loop. Asynchronous continuations keep the waiters of
    /// WaitConnectedAsync from running inline on that loop.
    /// </summary>
    private readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentDictionary<uint, Transfer> _transfers = new();
    private StationCipher? _send, _receive;
    private int _transferId;
    /// <summary>
    /// 0 while open and 1 once closed. It is swapped atomically so that Close acts only once.
    /// </summary>
    private int _closed;

    private sealed record Transfer(Stream? Target, IProgress<long>? Progress, TaskCompletionSource Done)
    {
        /// <summary>
        /// This is a mutable field because the running total is updated in place, by the upload
        /// loop or by the receive loop for downloads.
        /// </summary>
        public long Bytes;
    }

    private StationViewerSession(ClientWebSocket socket, StationHandshake handshake, byte[] stationKey,
        StationViewSettings settings, StationDirectConnector? direct)
    {
        _socket = socket;
        _handshake = handshake;
        _stationKey = stationKey;
        _settings = settings;
        _direct = direct;
    }

    /// <summary>The short authentication string, once the handshake is done.</summary>
    public string? Sas { get; private set; }

    public bool Connected => _connected.Task.IsCompletedSuccessfully;

    public event Action<RemoteFrame>? FrameReceived;
    public event Action<string, string>? ChatReceived;
    public event Action<string, IReadOnlyList<StationFileEntry>>? FilesListed;
    /// <summary>Raised once when the session ends, with the reason the agent or the relay gave.</summary>
    public event Action<string>? Closed;

    /// <summary>Opens the relay connection with the session ticket. A non-empty
    /// <paramref name="relayTlsPin"/> is the base64 SHA-256 of the relay certificate's public key,
    /// accepted even when the certificate chain is not trusted by this machine.</summary>
    public static async Task<StationViewerSession> ConnectAsync(Uri relay, string ticket, StationHandshake handshake,
        byte[] stationKey, StationViewSettings settings, string? relayTlsPin, CancellationToken cancel,
        StationDirectConnector? direct = null)
    {
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        socket.Options.SetRequestHeader("Authorization", "Bearer " + ticket);
        // With a pin set, any TLS error is accepted once the public key matches, not only an
        // untrusted chain.
        if (!string.IsNullOrEmpty(relayTlsPin))
            socket.Options.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                errors == SslPolicyErrors.None || (certificate is not null && PinMatches(certificate, relayTlsPin));
        try
        {
            await socket.ConnectAsync(relay, cancel);
        }
        catch
        {
            // The caller never receives the socket when the connect fails, so it is released here.
            socket.Dispose();
            throw;
        }
        var session = new StationViewerSession(socket, handshake, stationKey, settings, direct);
        // This runs unawaited. Every way out of the loop ends in Close, which reports through
        // Closed.
        _ = Task.Run(session.ReceiveLoopAsync);
        return session;
    }

    public static bool PinMatches(X509Certificate certificate, string pin)
    {
        using var cert = new X509Certificate2(certificate);
        // The SHA-256 of SubjectPublicKeyInfo is 32 bytes, so a valid pin is 44 base64 characters.
        // Any other decoded length never matches, and a malformed pin throws FormatException.
        var hash = SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo());
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(pin));
    }

    /// <summary>Waits for the agent's signed hello (it comes after the user's consent).</summary>
    /// <exception cref="TimeoutException">No answer within <paramref name="wait"/>.</exception>
    /// <exception cref="IOException">The relay or the agent ended the session first.</exception>
    public async Task WaitConnectedAsync(TimeSpan wait, CancellationToken cancel)
    {
        try
        {
            // A close before the hello faults _connected with an IOException. Cancellation
            // surfaces as OperationCanceledException.
            await _connected.Task.WaitAsync(wait, cancel);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException(L.T("stations.client.consentTimeout"));
        }
    }

    public void Acknowledge(RemoteFrame frame)
    {
        var body = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(body, frame.Number);
        Post(Message.Ack, body);
    }

    public void RequestKeyframe() => Post(Message.Keyframe, []);

    /// <summary>A pointer event in remote pixels. <paramref name="action"/> 0 moves, 1 presses, 2
    /// releases <paramref name="button"/>; <paramref name="wheel"/> scrolls (negative = horizontal when <paramref name="horizontal"/>).</summary>
    public void SendPointer(int x, int y, byte button, byte action, int wheel = 0, bool horizontal = false)
    {
        // Layout: x u16, y u16, button, action with bit 0x80 for horizontal, wheel i16 at bytes
        // 6–7, and byte 8 left zero. Clamping sends x = -5 as 0 and wheel = 40000 as 32767.
        var body = new byte[9];
        BinaryPrimitives.WriteUInt16BigEndian(body, (ushort)Math.Clamp(x, 0, ushort.MaxValue));
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(2), (ushort)Math.Clamp(y, 0, ushort.MaxValue));
        body[4] = button;
        body[5] = (byte)(action | (horizontal ? 0x80 : 0));
        BinaryPrimitives.WriteInt16BigEndian(body.AsSpan(6), (short)Math.Clamp(wheel, short.MinValue, short.MaxValue));
        Post(Message.Pointer, body);
    }

    public void SendKey(int virtualKey, int scanCode, bool extended, bool up)
    {
        var body = new byte[5];
        // The casts keep only the low 16 bits. Flags: bit 0 is extended, bit 1 is key up.
        BinaryPrimitives.WriteUInt16BigEndian(body, (ushort)virtualKey);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(2), (ushort)scanCode);
        body[4] = (byte)((extended ? 1 : 0) | (up ? 2 : 0));
        Post(Message.Key, body);
    }

    public void SendChat(string text) => Post(Message.Chat, Encoding.UTF8.GetBytes(text));

    /// <summary>Asks for a directory listing; an empty path asks for the station's incoming folder.
    /// The answer arrives through <see cref="FilesListed"/>.</summary>
    public void ListFiles(string path) => Post(Message.ListFiles, Encoding.UTF8.GetBytes(path));

    /// <summary>Copies a station file into <paramref name="target"/>.</summary>
    public Task DownloadAsync(string remotePath, Stream target, IProgress<long>? progress, CancellationToken cancel)
    {
        // The transfer is registered before the request leaves, so the first DownloadChunk finds
        // its id.
        var (id, transfer) = StartTransfer(target, progress, cancel);
        var path = Encoding.UTF8.GetBytes(remotePath);
        // u32 id followed by the UTF-8 path; "a.txt" gives 9 bytes.
        var body = new byte[4 + path.Length];
        BinaryPrimitives.WriteUInt32BigEndian(body, id);
        path.CopyTo(body, 4);
        Post(Message.Download, body);
        return transfer.Done.Task;
    }

    /// <summary>Sends a file into the station's incoming folder under <paramref name="name"/>.</summary>
    public async Task UploadAsync(Stream source, string name, IProgress<long>? progress, CancellationToken cancel)
    {
        var (id, transfer) = StartTransfer(null, progress, cancel);
        var nameBytes = Encoding.UTF8.GetBytes(name);
        // u32 id, i64 length (-1 when the stream cannot seek), then the UTF-8 name.
        var start = new byte[12 + nameBytes.Length];
        BinaryPrimitives.WriteUInt32BigEndian(start, id);
        BinaryPrimitives.WriteInt64BigEndian(start.AsSpan(4), source.CanSeek ? source.Length : -1);
        nameBytes.CopyTo(start, 12);
        await SendAsync(Message.UploadStart, start);
        // The id is written once into bytes 0–3. Each read fills the rest, and every send gets its
        // own copy of the used span.
        var buffer = new byte[4 + ChunkSize];
        BinaryPrimitives.WriteUInt32BigEndian(buffer, id);
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(4, ChunkSize), cancel)) > 0)
        {
            await SendAsync(Message.UploadChunk, buffer.AsSpan(0, 4 + read).ToArray());
            // Reports a running total: a 100 KiB file gives 49152, 98304, 102400.
            progress?.Report(transfer.Bytes += read);
        }
        await SendAsync(Message.UploadEnd, buffer.AsSpan(0, 4).ToArray());
        // Completes on the agent's UploadResult, or fails on cancel or session close.
        await transfer.Done.Task;
    }

    private (uint, Transfer) StartTransfer(Stream? target, IProgress<long>? progress, CancellationToken cancel)
    {
        var id = (uint)Interlocked.Increment(ref _transferId);
        var transfer = new Transfer(target, progress, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
        _transfers[id] = transfer;
        cancel.Register(() =>
        {
            // Removing the entry makes later chunks or results for this id fall through unmatched
            // in Dispatch.
            if (_transfers.TryRemove(id, out var t)) t.Done.TrySetCanceled(cancel);
        });
        return (id, transfer);
    }

    /// <summary>Tells the agent to end the session (it closes its capture at once).</summary>
    public async Task DisconnectAsync()
    {
        if (_send is null || _socket.State != WebSocketState.Open) return;
        // The wait is bounded to 2 seconds, and failures are swallowed because the session is
        // ending either way.
        try { await SendAsync(Message.Disconnect, []).WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (Exception ex) when (ex is WebSocketException or TimeoutException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Fire-and-forget. A faulted send closes the session with its message, while a cancelled send
    /// does not reach Close.
    /// </summary>
    private void Post(Message type, byte[] body) =>
        _ = SendAsync(type, body).ContinueWith(t => Close(t.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);

    private async Task SendAsync(Message type, byte[] body)
    {
        // Nothing but the settings may leave before the keys exist; later callers simply drop.
        if (_send is null) return;
        var plain = new byte[1 + body.Length];
        plain[0] = (byte)type;
        body.CopyTo(plain, 1);
        // Uses the stop token, so once Close has run, queued sends end with
        // OperationCanceledException.
        await _sendLock.WaitAsync(_stop.Token);
        try
        {
            // Sealing inside the lock keeps counters in the order messages leave.
            await _socket.SendAsync(_send.Seal(plain), WebSocketMessageType.Binary, true, _stop.Token);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        string? reason = null;
        var buffer = new byte[64 * 1024];
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // A message may arrive in several fragments and is decrypted only when complete.
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, _stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        reason = result.CloseStatusDescription;
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // The first complete message is always the clear hello. Hello sets _receive, so
                // every later one is opened and dispatched.
                if (_receive is null) Hello(message.ToArray());
                else Dispatch(_receive.Open(message.ToArray()));
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or CryptographicException
            or InvalidDataException or OperationCanceledException or JsonException or ObjectDisposedException)
        {
            // A cancellation leaves no reason, so Close falls back to the generic disconnected
            // text.
            reason = ex is OperationCanceledException ? null : ex.Message;
        }
        finally
        {
            Close(reason);
        }
    }

    /// <summary>The agent's clear hello: u16 key length, key, u16 signature length, signature.</summary>
    private void Hello(byte[] message)
    {
        // At least the type byte plus the u16 key length. Example: a 32-byte key and a 64-byte
        // signature make 1+2+32+2+64 = 101 bytes.
        if (message.Length < 3 || message[0] != (byte)Message.AgentHello)
            throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
        var span = message.AsSpan(1);
        int keyLength = BinaryPrimitives.ReadUInt16BigEndian(span);
        if (span.Length < 4 + keyLength) throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
        var agentKey = span.Slice(2, keyLength).ToArray();
        int signatureLength = BinaryPrimitives.ReadUInt16BigEndian(span[(2 + keyLength)..]);
        // The length must match exactly, so trailing bytes are rejected as well.
        if (span.Length != 4 + keyLength + signatureLength) throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
        var keys = _handshake.Complete(agentKey, span.Slice(4 + keyLength).ToArray(), _stationKey);
        // The ciphers must exist before Post, since SendAsync drops anything sent while _send is
        // null.
        _send = new StationCipher(keys.Send);
        _receive = new StationCipher(keys.Receive);
        Sas = keys.Sas;
        // Settings is the first sealed message. "ice" is written as null when there is no direct
        // connector.
        Post(Message.Settings, JsonSerializer.SerializeToUtf8Bytes(new
        {
            codec = _settings.Codec,
            quality = _settings.Quality,
            viewOnly = _settings.ViewOnly,
            ice = _direct?.OfferedUrls,
        }));
        // Signalled only after the keys, Sas and the settings send are in place.
        _connected.TrySetResult();
    }

    private void Dispatch(byte[] plain)
    {
        // A lone type byte is allowed and gives an empty body.
        if (plain.Length == 0) throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
        var body = plain.AsSpan(1);
        // Unknown message types are ignored.
        switch ((Message)plain[0])
        {
            case Message.Frame:
                FrameReceived?.Invoke(RemoteFrame.Decode(body));
                break;
            case Message.AgentChat:
            {
                // u16 sender length, the UTF-8 sender, then the rest as the text.
                int fromLength = BinaryPrimitives.ReadUInt16BigEndian(body);
                ChatReceived?.Invoke(Encoding.UTF8.GetString(body.Slice(2, fromLength)),
                    Encoding.UTF8.GetString(body[(2 + fromLength)..]));
                break;
            }
            case Message.FileList:
            {
                // The web defaults read camelCase property names, case-insensitively.
                var list = JsonSerializer.Deserialize<FileListing>(body, JsonOptions)
                    ?? throw new InvalidDataException(L.T("core.api.relayFrameDamaged"));
                FilesListed?.Invoke(list.Path, list.Entries);
                break;
            }
            case Message.DownloadChunk:
                // u32 id then the data. The write is synchronous, so later messages wait for it.
                if (_transfers.TryGetValue(BinaryPrimitives.ReadUInt32BigEndian(body), out var download) && download.Target is { } target)
                {
                    target.Write(body[4..]);
                    download.Progress?.Report(download.Bytes += body.Length - 4);
                }
                break;
            case Message.DownloadEnd:
            case Message.UploadResult:
                // u32 id, a status byte (1 = success), then the UTF-8 error text on failure.
                if (_transfers.TryRemove(BinaryPrimitives.ReadUInt32BigEndian(body), out var ended))
                {
                    if (body[4] == 1) ended.Done.TrySetResult();
                    else ended.Done.TrySetException(new IOException(Encoding.UTF8.GetString(body[5..])));
                }
                break;
            case Message.Bye:
                Close(Encoding.UTF8.GetString(body));
                break;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private sealed record FileListing(string Path, List<StationFileEntry> Entries);

    private void Close(string? reason)
    {
        // Only the first caller's reason is reported.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _stop.Cancel();
        var text = reason ?? L.T("main.tabs.disconnected");
        // This only affects waiters that are still pending; it does nothing after a successful
        // hello.
        _connected.TrySetException(new IOException(text));
        // Each entry is claimed with TryRemove, so a transfer finished concurrently by Dispatch or
        // a cancel is not failed twice.
        foreach (var id in _transfers.Keys)
            if (_transfers.TryRemove(id, out var t)) t.Done.TrySetException(new IOException(text));
        // Raised on whichever thread closed first: the receive loop, a failed send, or the
        // disposer.
        Closed?.Invoke(text);
    }

    public async ValueTask DisposeAsync()
    {
        // Close runs before the socket is closed, so the receive loop stops instead of reporting
        // the close as an error.
        Close(null);
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                    .WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch (Exception ex) when (ex is WebSocketException or TimeoutException or OperationCanceledException or ObjectDisposedException) { }
        _socket.Dispose();
        _send?.Dispose();
        _receive?.Dispose();
        _handshake.Dispose();
    }
}
