/*
 * Carries one engine attachment over a WebSocket and reconnects whenever the link fails. RunAsync
 * connects with the URL and base64 keys from a NetTicket, then PumpAsync runs two loops together.
 * One batches packets from the attachment's outbound channel, seals them with the up key and sends
 * them. The other opens frames with the down key and hands each decoded packet to
 * NetEngine.Deliver. State and Error are published for observers.
 */
using System.IO;
using System.Net.WebSockets;
using RDPConnManager.Data.Api;
using RDPConnManager.Link.ClientNet;

namespace RDPConnManager.Network;

/// <summary>
/// Connection details for one link: the WebSocket URL and the base64 text of the up and down keys.
/// </summary>
public sealed class NetTicket
{
    public string Url { get; set; } = "";
    public string Up { get; set; } = "";
    public string Down { get; set; } = "";
}

public sealed class NetAttachmentLink
{
    private readonly NetEngine _engine;
    private readonly EngineAttachment _attachment;
    private Task? _run;
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Moves from connecting to attached after each successful connect, to retrying after a
    /// failure, and to closed after StopAsync.
    /// </summary>
    public string State { get; private set; } = "connecting";
    public string? Error { get; private set; }

    public NetAttachmentLink(NetEngine engine, EngineAttachment attachment)
    {
        _engine = engine;
        _attachment = attachment;
    }

    public void Start(NetTicket ticket) => _run = Task.Run(() => RunAsync(ticket, _stop.Token));

    /// <summary>
    /// Each pass uses a fresh socket. Any failure except cancellation, including bad base64 in the
    /// ticket, sets retrying and waits 2 seconds. Cancellation escapes the catch and ends the loop.
    /// If PumpAsync returns without an error, the next connect starts at once.
    /// </summary>
    public async Task RunAsync(NetTicket ticket, CancellationToken cancel)
    {
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket { Options = { KeepAliveInterval = TimeSpan.FromSeconds(15) } };
                await socket.ConnectAsync(new Uri(ticket.Url), cancel);
                State = "attached";
                Error = null;

                await PumpAsync(socket,
                    Convert.FromBase64String(ticket.Up),
                    Convert.FromBase64String(ticket.Down), cancel);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                State = "retrying";
                Error = ex.Message;
                try { await Task.Delay(TimeSpan.FromSeconds(2), cancel); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>
    /// A linked token lets the end of either loop cancel the other without cancelling the caller's
    /// token.
    /// </summary>
    public async Task PumpAsync(WebSocket socket, byte[] upKey, byte[] downKey, CancellationToken cancel)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);

        async Task Send()
        {
            using var sealer = new NetChannel.Sealer(upKey);
            var writer = new PacketBatchWriter();
            var reader = _attachment.Outbound.Reader;

            while (await reader.WaitToReadAsync(stop.Token))
            {
                writer.Reset();
                // Peeks before reading, so a packet that does not fit the current batch stays in
                // the channel for the next one.
                while (reader.TryPeek(out var head) && writer.TryAdd(head))
                    reader.TryRead(out _);
                if (writer.Count > 0)
                    await NetChannel.SendAsync(socket, sealer, writer.Written.Span, stop.Token);
            }
        }

        async Task Receive()
        {
            using var opener = new NetChannel.Opener(downKey);
            var frame = new byte[66576];
            var plain = new byte[65552];
            PacketBatch.PacketAction? delivered = null;

            while (true)
            {
                int length = await NetChannel.ReceiveAsync(socket, opener, frame, plain, stop.Token);
                // A negative length means the peer closed the link; throwing then ends the pump and
                // RunAsync waits before it reconnects.
                if (length < 0)
                    throw new WebSocketException(WebSocketError.ConnectionClosedPrematurely);

                var batch = plain.AsSpan(0, length);
                // The delegate is created on first use and reused for every later batch.
                if (!PacketBatch.Decode(batch,
                        delivered ??= packet => _engine.Deliver(_attachment, packet)))
                    throw new InvalidDataException("batch");
            }
        }

        Task send = Task.Run(Send, stop.Token);
        Task receive = Task.Run(Receive, stop.Token);
        try
        {
            // The outer await picks whichever loop finished first; the inner await rethrows its
            // exception, if any.
            await await Task.WhenAny(send, receive);
        }
        finally
        {
            // Cancels the other loop, then tries a normal close for at most 3 seconds. Both loops
            // are then awaited with their outcomes discarded, so no task is left running
            // unobserved.
            await stop.CancelAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(3));
            }
            catch (Exception ex) when (ex is WebSocketException or TimeoutException or OperationCanceledException
                                           or ObjectDisposedException) { }
            await Task.WhenAll(send, receive).ContinueWith(_ => { });
        }
    }

    /// <summary>
    /// Waits at most 5 seconds for the run loop and ignores its outcome, so State becomes closed
    /// even if the loop has not ended.
    /// </summary>
    public async Task StopAsync()
    {
        await _stop.CancelAsync();
        if (_run is not null)
            await _run.WaitAsync(TimeSpan.FromSeconds(5)).ContinueWith(_ => { });
        State = "closed";
    }
}
