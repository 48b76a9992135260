using System.Buffers.Binary;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;

namespace RDPConnManager.Data.Share;

/// <summary>
/// Un WebSocket relé ouvert vers le serveur, pour héberger ou rejoindre un partage.
/// </summary>
public sealed class ShareConnection : IAsyncDisposable
{
    /// <summary>
    /// Owned by this instance: disposed on a failed connect or by DisposeAsync.
    /// </summary>
    private readonly ClientWebSocket _socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly CancellationTokenSource Stop = new();
    private int _closed;
    private long _sent;
    private long _received;

    private ShareConnection(ClientWebSocket socket)
    {
        _socket = socket;
    }

    /// <summary>Chaque message reçu, l'en-tête en clair et le corps encore chiffré.</summary>
    public event Action<ShareHeader, byte[]>? Received;

    /// <summary>Levé une fois à la fermeture, avec la raison éventuelle.</summary>
    public event Action<string?>? Closed;

    public long BytesSent => Interlocked.Read(ref _sent);
    public long BytesReceived => Interlocked.Read(ref _received);

    /// <summary>Ouvre la connexion vers le relai du partage.</summary>
    public static async Task<ShareConnection> ConnectAsync(Uri uri, CancellationToken cancel)
    {
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        socket.Options.SetRequestHeader("X-Rcm-Client", Versions.CurrentText);
        try
        {
            // Linked source: the caller's cancellation still applies, and the 20-second limit adds
            // to it without cancelling the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            await socket.ConnectAsync(uri, timeout.Token);
        }
        catch
        {
            // The socket is not yet owned by a connection, so a failed or timed-out connect must
            // free it here before rethrowing.
            socket.Dispose();
            throw;
        }

        // The receive loop starts in Start, once the caller has subscribed to Received and Closed.
        return new ShareConnection(socket);
    }

    /// <summary>
    /// Starts the receive loop; called once Received and Closed have their handlers, so nothing
    /// the relay sends right after the connect is lost. The loop runs detached; every way out of it
    /// ends in Close, so Closed is raised even when nobody awaits the loop.
    /// </summary>
    public void Start() => _ = Task.Run(ReceiveLoopAsync);

    /// <summary>Envoie un message. Les envois sont sérialisés : WebSocket les interdit simultanés.</summary>
    public async Task SendAsync(byte[] message)
    {
        // Waiting on Stop means a send queued behind another fails with OperationCanceledException
        // once the connection closes, instead of waiting on a dead socket.
        await _sendLock.WaitAsync(Stop.Token);
        try
        {
            await _socket.SendAsync(message, WebSocketMessageType.Binary, endOfMessage: true, Stop.Token);
            // Counts only messages the socket accepted; a failed send adds nothing.
            Interlocked.Add(ref _sent, message.Length);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Lance un envoi sans attendre, en signalant l'échec rencontré.</summary>
    public void Post(byte[] message)
        => _ = SendAsync(message).ContinueWith(t => Close(t.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>Lance un envoi sans attendre. <paramref name="build"/> fabrique le message juste avant
    /// l'envoi : l'ordre de remise est ainsi celui de fabrication, même quand des envois se croisent
    /// — sinon un message au numéro de séquence plus élevé risquerait de passer devant.</summary>
    public void Post(Func<byte[]> build)
        => _ = SendAsync(build).ContinueWith(t => Close(t.Exception?.GetBaseException().Message),
            TaskContinuationOptions.OnlyOnFaulted);

    /// <summary>
    /// Build runs inside the lock, so messages leave in the order they were built, and a sequence
    /// number taken in build is never overtaken by a later one.
    /// </summary>
    public async Task SendAsync(Func<byte[]> build)
    {
        await _sendLock.WaitAsync(Stop.Token);
        try
        {
            byte[] message;
            try
            {
                message = build();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or CryptographicException)
            {
                // La clé a été effacée quand la connexion s'est refermée durant l'attente.
                return;
            }
            // The socket allows one send at a time, so this call stays inside the lock.
            await _socket.SendAsync(message, WebSocketMessageType.Binary, endOfMessage: true, Stop.Token);
            Interlocked.Add(ref _sent, message.Length);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoopAsync()
    {
        // Frames are read in 64 KiB pieces and joined; one message can span many reads.
        var buffer = new byte[64 * 1024];
        string? reason = null;
        try
        {
            while (!Stop.IsCancellationRequested)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, Stop.Token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        reason = string.IsNullOrEmpty(result.CloseStatusDescription)
                            ? Core.Loc.L.T("core.share.serverEnded") : result.CloseStatusDescription;
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    // Checked after every piece, so at most one buffer past MaxMessage is ever
                    // held; for example 6 MiB plus 64 KiB before the throw.
                    if (message.Length > ShareRules.MaxMessage)
                        throw new InvalidDataException(Core.Loc.L.T("core.share.messageTooLarge"));
                } while (!result.EndOfMessage);

                var data = message.ToArray();
                Interlocked.Add(ref _received, data.Length);
                // The header is parsed from the first 12 bytes and the body is the rest; a message
                // shorter than 12 bytes throws InvalidDataException, which ends the loop.
                Received?.Invoke(ShareHeader.Read(data), data[ShareHeader.Size..]);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or OperationCanceledException
                                        or InvalidDataException or ObjectDisposedException)
        {
            // La fermeture demandée par nous n'est pas une erreur.
            reason = Stop.IsCancellationRequested ? null : ex.Message;
        }
        finally
        {
            Close(reason);
        }
    }

    private void Close(string? reason)
    {
        // Only the first caller gets through, so Closed is raised exactly once, whether the loop,
        // a failed Post or DisposeAsync calls first.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        // Cancelling wakes both the pending receive and any sends waiting on the lock.
        Stop.Cancel();
        Closed?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // Read before Close: afterwards the cancelled receive may have aborted the socket, and the
        // close frame would no longer be sent.
        var open = _socket.State == WebSocketState.Open;
        Close(null);
        if (open)
        {
            try
            {
                // Limited to 3 seconds so disposal never hangs on a relay that does not answer.
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                    .WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex) when (ex is WebSocketException or TimeoutException
                or OperationCanceledException or ObjectDisposedException)
            {
                // Le socket est de toute façon abandonné.
            }
        }
        _socket.Dispose();
    }
}
