using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>The facade the shared call controls bind to — a call manager that reports the active call,
/// incoming calls, peer states and levels per peer.</summary>
public interface ICallManager
{
    /// <summary>
    /// Default members let an implementation without video compile unchanged; it reports no video
    /// and ignores camera and screen-share requests.
    /// </summary>
    bool VideoAvailable => false;

    bool CameraOn => false;

    bool ScreenSharing => false;

    bool MediaFlags => false;

    /// <summary>
    /// Defaults to 5 unless an implementation overrides it.
    /// </summary>
    int MaxParticipants => 5;

    Task SetCameraAsync(bool on) => Task.CompletedTask;

    Task SetScreenShareAsync(bool on) => Task.CompletedTask;

    /// <summary>
    /// The empty accessors drop subscriptions, so a manager that never raises media errors needs no
    /// backing field.
    /// </summary>
    event Action<string>? MediaError { add { } remove { } }

    /// <summary>Join a scheduled event's meeting for the given occurrence. Not supported by default.</summary>
    Task<CallInfo> JoinMeetingAsync(string eventId, string occurrenceKey) => throw new NotSupportedException();

    /// <summary>Join an ad-hoc meeting by its id. Not supported by default.</summary>
    Task<CallInfo> JoinAdhocMeetingAsync(string meetingId) => throw new NotSupportedException();

    /// <summary>Start a meeting with the named participants. Not supported by default.</summary>
    Task<CallInfo> StartMeetingAsync(IReadOnlyCollection<string> userIds, string? title = null) => throw new NotSupportedException();

    /// <summary>
    /// Members from here on have no default and every call manager must supply them.
    /// </summary>
    bool Available { get; }
    CallInfo? Active { get; }
    IReadOnlyList<CallInfo> Incoming { get; }
    bool Muted { get; }
    TimeSpan Elapsed { get; }
    /// <summary>
    /// Keyed by peer id, like Levels, so a view can look both up with the same key.
    /// </summary>
    IReadOnlyDictionary<string, PeerState> PeerStates { get; }
    IReadOnlyDictionary<string, double> Levels { get; }
    event Action? Changed;
    event Action<CallInfo, string>? IncomingCall;
    event Action<CallInfo, string>? CallEnded;
    Task RefreshAsync();
    Task<CallInfo?> StartAsync(IReadOnlyCollection<string> userIds);
    Task AcceptAsync(string callId);
    Task DeclineAsync(string callId, string? message = null);
    Task InviteAsync(string userId);
    Task HangUpAsync();
    Task SetMutedAsync(bool muted);
}
