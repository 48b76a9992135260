using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calls;

namespace RDPConnManager.Tests;

public class WpfCallsTests
{
    /// <summary>
    /// Reuses the signed-in store and fake server from the channel tests, so calls go through the
    /// real backend and its RPC layer.
    /// </summary>
    private static (ICallApi Api, FakeApiServer Server) Connect()
    {
        var (store, server) = ChannelTests.SignedIn();
        return (new ApiCallBackend(store), server);
    }

    /// <summary>
    /// Participant u2 sits at index 1 and carries the state under test, while u1 is always joined.
    /// </summary>
    private static CallInfo Call(CallParticipantState state, bool ended = false) =>
        new("c1", "u1", "2026-12-13T10:00:00Z",
            [new("u1", "ania", "Ania", CallParticipantState.Joined), new("u2", "bartek", "Bartek", state)], ended, CallMedia.Sfu);

    [Fact]
    public void CallGoesFromRingingThroughSignalsToLeaving()
    {
        var (api, server) = Connect();
        var seen = new List<(string Method, JsonElement Args)>();
        foreach (var method in new[] { "StartCall", "AnswerCall", "SendCallSignal", "LeaveCall", "GetCallSfuToken" })
            server.Methods[method] = args =>
            {
                // Clone keeps the arguments readable after the handler returns, since a
                // JsonElement depends on its parent document.
                seen.Add((method, args.Clone()));
                return FakeApiServer.Ok(method switch
                {
                    "StartCall" => Call(CallParticipantState.Ringing),
                    "AnswerCall" => Call(CallParticipantState.Joined),
                    "GetCallSfuToken" => new CallSfuAccess("wss://sfu.example.test/", "t", 60),
                    _ => null,
                });
            };

        var started = api.StartCall(["u2"]);
        Assert.Equal(CallParticipantState.Ringing, started.Participants[1].State);
        Assert.Equal(CallParticipantState.Joined, api.AnswerCall("c1", true).Participants[1].State);
        api.SendCallSignal("c1", "u2", new CallSignal("description", "{\"type\":\"offer\"}"));
        // Through the interface the backend's own SFU call is used, not the unsupported default.
        Assert.Equal("t", api.GetCallSfuToken("c1").Token);
        api.LeaveCall("c1");

        // The recorded order matches the call order, so the token is fetched before leaving.
        Assert.Equal(["StartCall", "AnswerCall", "SendCallSignal", "GetCallSfuToken", "LeaveCall"], seen.Select(s => s.Method));
        Assert.Equal("u2", seen[0].Args.GetProperty("userIds")[0].GetString());
        var signal = seen[2].Args;
        Assert.Equal(("u2", "description"), (signal.GetProperty("toUserId").GetString(), signal.GetProperty("signal").GetProperty("kind").GetString()));
    }

    [Fact]
    public void ServerRefusalsPassThroughUnchanged()
    {
        var (api, server) = Connect();
        // A "forbidden" code arrives as ApiForbiddenException, and the server's error key stays
        // readable through ApiErrors.Is.
        server.Methods["AnswerCall"] = _ => new RpcResult(false, null, "busy", "forbidden", null, "server.calls.busy");
        var refused = Assert.Throws<ApiForbiddenException>(() => api.AnswerCall("c1", false, "later"));
        Assert.True(ApiErrors.Is(refused, "server.calls.busy"));
        // A server without the method reports it as unknown, which the call UI treats as no calls.
        Assert.True(ApiErrors.IsUnknownMethod(Assert.ThrowsAny<Exception>(() => api.GetMyCalls())));
    }
}
