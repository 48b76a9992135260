using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>
/// The call manager the call controls bind to: the server's calls (<see cref="ICallApi"/>) joined to
/// the WebRTC engine (<see cref="ICallEngine"/>). The server's call list decides which call is active
/// and which ring; the engine carries the media, peer to peer or through the SFU, and its signals
/// travel through the server.
/// </summary>
public sealed class CallManager : ICallManager
{
    private readonly ICallApi _api;
    private readonly ICallEngine _engine;
    private readonly string _myId;
    private readonly Func<AudioSettings> _audio;
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private readonly Dictionary<string, PeerState> _peerStates = [];
    private readonly Dictionary<string, double> _levels = [];
    private readonly HashSet<string> _peers = [];
    private readonly HashSet<string> _rung = [];
    private CallConfig? _config;
    private string? _mediaCallId;
    private DateTime _since;

    public CallManager(ICallApi api, ICallEngine engine, string myId, Func<AudioSettings> audio)
    {
        _api = api;
        _engine = engine;
        _myId = myId;
        _audio = audio;
        if (engine is CallEngine browser) browser.LocalUserId = myId;
        engine.SignalReady += (peer, signal) => _ = SendSignalAsync(peer, signal);
        engine.PeerStateChanged += (peer, state) =>
        {
            lock (_peerStates) _peerStates[peer] = state;
            Raise(Changed);
        };
        engine.PeerLevel += (peer, level) =>
        {
            lock (_levels) _levels[peer] = level;
            Raise(Changed);
        };
        engine.ScreenShareEnded += () =>
        {
            ScreenSharing = false;
            _ = SendMediaAsync();
        };
    }

    public bool Available => _config is { Enabled: true, Allowed: true };
    public bool VideoAvailable => Available && _config!.Video;
    public int MaxParticipants => _config is { MaxParticipants: > 0 } c ? c.MaxParticipants : 5;
    public CallInfo? Active { get; private set; }
    public IReadOnlyList<CallInfo> Incoming { get; private set; } = [];
    public bool Muted { get; private set; }
    public bool CameraOn { get; private set; }
    public bool ScreenSharing { get; private set; }
    public TimeSpan Elapsed => Active is null ? TimeSpan.Zero : DateTime.UtcNow - _since;
    public IReadOnlyDictionary<string, PeerState> PeerStates { get { lock (_peerStates) return new Dictionary<string, PeerState>(_peerStates); } }
    public IReadOnlyDictionary<string, double> Levels { get { lock (_levels) return new Dictionary<string, double>(_levels); } }

    public event Action? Changed;
    public event Action<CallInfo, string>? IncomingCall;
    public event Action<CallInfo, string>? CallEnded;
    public event Action<string>? MediaError;

    /// <summary>Server events: call invitations, state changes and configuration refresh the calls;
    /// a signal from a peer of the active call goes to the engine.</summary>
    public void OnServerEvents(IReadOnlyList<ServerEvent> events)
    {
        // The engine lives on the UI thread, so the events are handled there.
        if (_ui is not null && SynchronizationContext.Current != _ui)
        {
            _ui.Post(_ => OnServerEvents(events), null);
            return;
        }
        if (events.Any(e => e.Type is ServerEventType.CallInvite or ServerEventType.CallState or ServerEventType.CallConfigChanged))
            _ = RefreshAsync();
        foreach (var e in events.Where(e => e.Type == ServerEventType.CallSignal && !string.IsNullOrEmpty(e.Message)))
        {
            SignalEnvelope? signal;
            try { signal = JsonSerializer.Deserialize<SignalEnvelope>(e.Message!, ApiCrypto.Json); }
            catch (JsonException) { continue; }
            if (signal is { Signal: not null } && signal.CallId == Active?.Id && !string.IsNullOrEmpty(signal.FromUserId))
                _ = Media(() => _engine.ApplySignalAsync(signal.FromUserId, signal.Signal));
        }
    }

    public async Task RefreshAsync()
    {
        try
        {
            _config = await Task.Run(_api.GetCallConfig);
            Apply(await Task.Run(_api.GetMyCalls));
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // The server is out of reach; the calls keep their last known state until the next refresh.
        }
    }

    public async Task<CallInfo?> StartAsync(IReadOnlyCollection<string> userIds) =>
        Apply(await Task.Run(() => _api.StartCall(userIds)));

    public async Task AcceptAsync(string callId) =>
        Apply(await Task.Run(() => _api.AnswerCall(callId, true)));

    public async Task DeclineAsync(string callId, string? message = null)
    {
        await Task.Run(() => _api.AnswerCall(callId, false, message));
        Incoming = Incoming.Where(c => c.Id != callId).ToList();
        Raise(Changed);
    }

    public async Task InviteAsync(string userId)
    {
        if (Active is not { } call) return;
        Apply(await Task.Run(() => _api.InviteToCall(call.Id, userId)));
    }

    public async Task HangUpAsync()
    {
        if (Active is not { } call) return;
        await Task.Run(() => _api.LeaveCall(call.Id));
        Apply(call with { Ended = true });
    }

    public async Task SetMutedAsync(bool muted)
    {
        Muted = muted;
        await _engine.SetMutedAsync(muted);
        if (Active is { } call) await Task.Run(() => _api.SetCallMuted(call.Id, muted));
        Raise(Changed);
    }

    public async Task SetCameraAsync(bool on)
    {
        CameraOn = await _engine.SetCameraAsync(_audio(), on);
        await SendMediaAsync();
    }

    public async Task SetScreenShareAsync(bool on)
    {
        if (on) await _engine.StartScreenShareAsync();
        else await _engine.StopScreenShareAsync();
        ScreenSharing = on;
        await SendMediaAsync();
    }

    public async Task<CallInfo> JoinMeetingAsync(string eventId, string occurrenceKey) =>
        Apply(await Task.Run(() => _api.JoinMeeting(eventId, occurrenceKey)));

    public async Task<CallInfo> JoinAdhocMeetingAsync(string meetingId) =>
        Apply(await Task.Run(() => _api.JoinAdhocMeeting(meetingId)));

    public async Task<CallInfo> StartMeetingAsync(IReadOnlyCollection<string> userIds, string? title = null) =>
        Apply(await Task.Run(() => _api.StartMeeting(userIds, title)));

    /// <summary>Takes in the server's view of one or all of the user's calls: the call the user has
    /// joined is the active one, calls where the user is still ringing are incoming, and an active
    /// call that ended or that the user left ends the media.</summary>
    private CallInfo Apply(CallInfo call)
    {
        var others = Incoming.Where(c => c.Id != call.Id);
        var all = (Active is { } a && a.Id != call.Id ? others.Append(a) : others).Append(call).ToList();
        Apply(all);
        return call;
    }

    private void Apply(IReadOnlyList<CallInfo> calls)
    {
        var previous = Active;
        var active = calls.FirstOrDefault(c => !c.Ended && Mine(c) == CallParticipantState.Joined);
        // A call one started oneself counts as active while the others still ring.
        active ??= calls.FirstOrDefault(c => !c.Ended && c.StartedBy == _myId && Mine(c) != CallParticipantState.Left);
        Active = active;
        Incoming = calls.Where(c => !c.Ended && c.Id != active?.Id && c.StartedBy != _myId
                                    && Mine(c) == CallParticipantState.Ringing).ToList();

        if (previous is not null && previous.Id != active?.Id)
        {
            _ = Media(TeardownAsync);
            CallEnded?.Invoke(previous, calls.FirstOrDefault(c => c.Id == previous.Id)?.Ended == true ? "ended" : "left");
        }
        if (active is not null)
        {
            if (previous?.Id != active.Id) _since = DateTime.UtcNow;
            _ = Media(() => ConnectAsync(active));
        }
        foreach (var call in Incoming.Where(c => _rung.Add(c.Id)))
            Raise(() => IncomingCall?.Invoke(call, call.StartedBy));
        Raise(Changed);
    }

    private CallParticipantState? Mine(CallInfo call) =>
        call.Participants.FirstOrDefault(p => p.UserId == _myId)?.State;

    /// <summary>Brings the engine in line with the active call: through the SFU once per call, or one
    /// peer connection per joined participant, closing those who left.</summary>
    private async Task ConnectAsync(CallInfo call)
    {
        await _engine.InitializeAsync();
        var turn = _config?.Turn ?? new TurnCredentials([], "", "", 0);
        var first = _mediaCallId != call.Id;
        _mediaCallId = call.Id;
        if (CallMedia.IsSfu(call))
        {
            if (first) await _engine.JoinSfuAsync(await Task.Run(() => _api.GetCallSfuToken(call.Id)), turn, _audio());
            return;
        }
        var joined = call.Participants.Where(p => p.UserId != _myId && p.State == CallParticipantState.Joined)
            .Select(p => p.UserId).ToHashSet();
        foreach (var gone in _peers.Where(p => !joined.Contains(p)).ToList())
        {
            _peers.Remove(gone);
            lock (_peerStates) _peerStates[gone] = PeerState.Gone;
            await _engine.ClosePeerAsync(gone);
        }
        foreach (var peer in joined.Where(_peers.Add))
            await _engine.CreatePeerAsync(peer, turn, _audio(), initiator: string.CompareOrdinal(_myId, peer) < 0);
    }

    private async Task TeardownAsync()
    {
        _mediaCallId = null;
        _peers.Clear();
        lock (_peerStates) _peerStates.Clear();
        lock (_levels) _levels.Clear();
        CameraOn = ScreenSharing = Muted = false;
        await _engine.LeaveSfuAsync();
        await _engine.CloseAllAsync();
    }

    private async Task SendSignalAsync(string peer, CallSignal signal)
    {
        if (Active is not { } call) return;
        try { await Task.Run(() => _api.SendCallSignal(call.Id, peer, signal)); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or IOException)
        {
            Raise(() => MediaError?.Invoke(ex.Message));
        }
    }

    private async Task SendMediaAsync()
    {
        if (Active is { } call) await Task.Run(() => _api.SetCallMedia(call.Id, CameraOn, ScreenSharing));
        Raise(Changed);
    }

    /// <summary>Runs an engine step; its failure is reported as a media error rather than lost.</summary>
    private async Task Media(Func<Task> step)
    {
        try { await step(); }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or HttpRequestException
                                       or IOException or TimeoutException)
        {
            Raise(() => MediaError?.Invoke(ex.Message));
        }
    }

    private void Raise(Action? action)
    {
        if (action is null) return;
        if (_ui is null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    /// <summary>A peer's signal as the server relays it: the call, the sender and the signal.</summary>
    private sealed record SignalEnvelope(string CallId, string FromUserId, CallSignal? Signal);
}
