using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace RDPConnManager.Data.Api;

/// <summary>
/// The client half of the event channel: POST /api/events long polls the server's events, sealed
/// under the session's event key with a path-and-counter bound request AAD exactly like every other
/// command. The seq bookmark rides INSIDE the sealed request, so each poll resumes from the last
/// received seq. One channel instance belongs to one polling thread: the counter is that channel's
/// own, so there is nothing to share or lock.
/// </summary>
public sealed class ApiEventChannel(HttpClient http, string sid, byte[] key, long seq)
{
    private long _counter;
    public long Seq { get; private set; } = seq; // the resume bookmark the next poll declares

    /// <summary>Sleeps the poll interval server side when there is nothing to send; cancel ends the client wait only (the server's future still finishes and is simply discarded).</summary>
    public List<ServerEvent> Poll(CancellationToken cancel)
    {
        // Pre-increment makes the first poll use counter 1; the same counter is bound into the
        // request AAD and the expected response AAD, so a reply to another poll fails to open.
        var counter = ++_counter;
        // Unix seconds; it travels both in the clear and in the AAD, so changing the one without
        // the other breaks the tag.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var req = new RpcRequest(sid, counter, ts, ApiCrypto.SealJson(key, new EventsRequest(Seq), ApiCrypto.RequestAad(sid, counter, ts, "api/events")));
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/events") { Content = JsonContent.Create(req, options: ApiCrypto.Json) };
        using var response = http.Send(request, cancel);
        // 401 means the session is no longer accepted; the caller must log in again instead of
        // retrying.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new UnauthorizedAccessException(L.T("core.api.eventsExpired"));
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(L.F("core.api.eventsHttpError",
                ("status", (int)response.StatusCode)));
        using var stream = response.Content.ReadAsStream(cancel);
        var reply = JsonSerializer.Deserialize<RpcResponse>(stream, ApiCrypto.Json)
                    ?? throw new InvalidOperationException(L.T("core.api.emptyReply"));
        // A tag failure throws here, leaving Seq untouched, so the next poll asks again from the
        // same bookmark.
        var batch = ApiCrypto.OpenJson<EventsBatch>(key, reply.Msg, ApiCrypto.ResponseAad(sid, counter));
        // The bookmark moves only after a batch opens successfully, so events are not skipped when
        // a reply fails.
        Seq = batch.Seq;
        return batch.Events;
    }
}
