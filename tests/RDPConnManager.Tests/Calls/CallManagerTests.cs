using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calls;

namespace RDPConnManager.Tests.Calls;

public class CallManagerTests
{
    /// <summary>
    /// ICallApi stub. Answers come from the Answer delegate, left calls are recorded, and
    /// GetMyCalls returns Calls. Starting or inviting throws because these tests never do either.
    /// </summary>
    private sealed class Api : ICallApi
    {
        public List<CallInfo> Calls = [];
        public Func<string, CallInfo>? Answer;
        public List<string> Left = [];
        public CallConfig GetCallConfig() => new(true, true, true, 4, new TurnCredentials(["turn:t"], "u", "p", 60));
        public CallInfo StartCall(IReadOnlyCollection<string> userIds) => throw new NotSupportedException();
        public CallInfo AnswerCall(string callId, bool accept, string? message = null) => Answer!(callId);
        public CallInfo InviteToCall(string callId, string userId) => throw new NotSupportedException();
        public void LeaveCall(string callId) => Left.Add(callId);
        public void SendCallSignal(string callId, string toUserId, CallSignal signal) { }
        public void SetCallMuted(string callId, bool muted) { }
        public void SetCallMedia(string callId, bool video, bool screen) { }
        public List<CallInfo> GetMyCalls() => Calls;
    }

    /// <summary>
    /// Engine stub that records peer, signal and close operations in call order. The lock lets
    /// callbacks from other threads append safely.
    /// </summary>
    private sealed class Engine : ICallEngine
    {
        public List<string> Log = [];
        public Task InitializeAsync() => Task.CompletedTask;
        public Task<IReadOnlyList<AudioDevice>> GetDevicesAsync() => Task.FromResult<IReadOnlyList<AudioDevice>>([]);
        public Task StartMicTestAsync(AudioSettings settings) => Task.CompletedTask;
        public Task StopMicTestAsync() => Task.CompletedTask;
        public event Action<double> MicLevel { add { } remove { } }
        public Task PlayTestSoundAsync(AudioSettings settings) => Task.CompletedTask;
        public Task<EchoTestResult> RunEchoTestAsync(AudioSettings settings, int seconds, IProgress<string>? progress = null) => throw new NotSupportedException();
        public Task<TurnTestResult> TestTurnAsync(TurnCredentials turn) => throw new NotSupportedException();
        public Task CreatePeerAsync(string peerUserId, TurnCredentials turn, AudioSettings settings, bool initiator) => Add("peer " + peerUserId);
        public Task ApplySignalAsync(string peerUserId, CallSignal signal) => Add("signal " + peerUserId + " " + signal.Kind);
        public event Action<string, CallSignal> SignalReady { add { } remove { } }
        public event Action<string, PeerState> PeerStateChanged { add { } remove { } }
        public event Action<string, double> PeerLevel { add { } remove { } }
        public Task ClosePeerAsync(string peerUserId) => Add("close " + peerUserId);
        public Task CloseAllAsync() => Add("closeAll");
        public Task SetMutedAsync(bool muted) => Task.CompletedTask;
        public Task ApplyAudioSettingsAsync(AudioSettings settings) => Task.CompletedTask;
        public Task PlayRingtoneAsync(AudioSettings settings, bool incoming) => Task.CompletedTask;
        public Task StopRingtoneAsync() => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        private Task Add(string entry) { lock (Log) Log.Add(entry); return Task.CompletedTask; }
    }

    /// <summary>
    /// Call c1 was started by u2, who has already joined. u1, the manager's own user, is in the
    /// given state.
    /// </summary>
    private static CallInfo Call(CallParticipantState mine, bool ended = false) =>
        new("c1", "u2", "2026-12-13T10:00:00Z",
            [new("u1", "ania", "Ania", mine), new("u2", "bartek", "Bartek", CallParticipantState.Joined)], ended, CallMedia.Mesh);

    /// <summary>
    /// A call-signal event whose JSON names the call, sender u2 and a "description" signal.
    /// </summary>
    private static ServerEvent Signal(string callId) =>
        new(1, ServerEventType.CallSignal, "", Message: JsonSerializer.Serialize(
            new { callId, fromUserId = "u2", signal = new { kind = "description", data = "{}" } }, ApiCrypto.Json));

    [Fact]
    public async Task IncomingCallIsAnsweredConnectedAndHungUp()
    {
        // Without a UI context the manager handles events where they arrive.
        SynchronizationContext.SetSynchronizationContext(null);
        var api = new Api { Calls = [Call(CallParticipantState.Ringing)] };
        var engine = new Engine();
        var manager = new CallManager(api, engine, "u1", () => new AudioSettings());
        var rung = new List<string>();
        var ended = new List<string>();
        manager.IncomingCall += (call, caller) => rung.Add(call.Id + " " + caller);
        manager.CallEnded += (call, _) => ended.Add(call.Id);

        // Refreshing twice with the same ringing call must raise IncomingCall only once.
        await manager.RefreshAsync();
        await manager.RefreshAsync();
        Assert.Equal(["c1 u2"], rung);
        // A ringing call does not become active until it is accepted.
        Assert.Null(manager.Active);

        api.Answer = _ => Call(CallParticipantState.Joined);
        await manager.AcceptAsync("c1");
        Assert.Equal("c1", manager.Active?.Id);
        Assert.Empty(manager.Incoming);
        // The signal for "other" must be ignored. Only c1's signal reaches the engine.
        manager.OnServerEvents([Signal("c1"), Signal("other")]);

        await manager.HangUpAsync();
        Assert.Null(manager.Active);
        Assert.Equal(["c1"], api.Left);
        Assert.Equal(["c1"], ended);
        // Accepting creates the peer for u2 before its signal is applied. Hanging up closes all
        // peers once and leaves the call on the server.
        Assert.Equal(["peer u2", "signal u2 description", "closeAll"], engine.Log);
    }

    [Fact]
    public async Task RefusedAnswerLeavesTheCallRinging()
    {
        // A forbidden answer must propagate, leave no active call, and keep the call in Incoming.
        var api = new Api { Calls = [Call(CallParticipantState.Ringing)], Answer = _ => throw new ApiForbiddenException("no", null, null, null) };
        var manager = new CallManager(api, new Engine(), "u1", () => new AudioSettings());
        await manager.RefreshAsync();
        await Assert.ThrowsAsync<ApiForbiddenException>(() => manager.AcceptAsync("c1"));
        Assert.Null(manager.Active);
        Assert.Single(manager.Incoming);
    }
}
