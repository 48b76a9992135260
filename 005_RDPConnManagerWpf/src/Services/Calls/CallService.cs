/*
 * Defines the call and meeting API contract and a backend that forwards each operation unchanged
 * to ApiConnectionStore. The SFU token and meeting members have default bodies that throw
 * NotSupportedException, so an implementer that skips them compiles but fails when they are
 * called. ApiCallBackend implements every member, so each operation called through it reaches the
 * store.
 */
using System.Windows;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views;

namespace RDPConnManager.Wpf.Services.Calls;

/// <summary>
/// Wywołania API rozmów i spotkań.
/// </summary>
public interface ICallApi
{
    RDPConnManager.Models.CallConfig GetCallConfig();
    RDPConnManager.Models.CallInfo StartCall(System.Collections.Generic.IReadOnlyCollection<string> userIds);
    /// <summary>
    /// The message is optional and defaults to null; the backend passes it on unchanged, whether
    /// the call is accepted or declined.
    /// </summary>
    RDPConnManager.Models.CallInfo AnswerCall(string callId, bool accept, string? message = null);
    RDPConnManager.Models.CallInfo InviteToCall(string callId, string userId);
    void LeaveCall(string callId);
    void SendCallSignal(string callId, string toUserId, RDPConnManager.Models.CallSignal signal);
    void SetCallMuted(string callId, bool muted);
    void SetCallMedia(string callId, bool video, bool screen);
    System.Collections.Generic.List<RDPConnManager.Models.CallInfo> GetMyCalls();
    /// <summary>SFU access for the call. Default throws NotSupportedException.</summary>
    CallSfuAccess GetCallSfuToken(string callId) => throw new NotSupportedException();

    /// <summary>Joins a scheduled meeting by calendar event; occurrenceKey selects an occurrence.
    /// Default throws NotSupportedException.</summary>
    CallInfo JoinMeeting(string eventId, string occurrenceKey) => throw new NotSupportedException();

    /// <summary>Joins an ad hoc meeting by its id. Default throws NotSupportedException.</summary>
    CallInfo JoinAdhocMeeting(string meetingId) => throw new NotSupportedException();

    /// <summary>Starts an ad hoc meeting with invited users. Default throws NotSupportedException.</summary>
    CallInfo StartMeeting(System.Collections.Generic.IReadOnlyCollection<string> userIds, string? title) => throw new NotSupportedException();
}

/// <summary>
/// Holds no state of its own beyond the store reference, and adds no validation, retries or error
/// mapping: any exception from the store reaches the caller unchanged.
/// </summary>
public sealed class ApiCallBackend : ICallApi
{
    /// <summary>
    /// Set once by the constructor; no member shown assigns it again.
    /// </summary>
    private ApiConnectionStore _api;
    /// <summary>
    /// The argument is not checked here, so a null store only fails on the first forwarded call.
    /// </summary>
    public ApiCallBackend(ApiConnectionStore api) { _api = api; }
    public CallConfig GetCallConfig() => _api.GetCallConfig();
    public CallInfo StartCall(IReadOnlyCollection<string> userIds) => _api.StartCall(userIds);
    public CallInfo AnswerCall(string callId, bool accept, string? message = null) => _api.AnswerCall(callId, accept, message);
    public CallInfo InviteToCall(string callId, string userId) => _api.InviteToCall(callId, userId);
    public void LeaveCall(string callId) => _api.LeaveCall(callId);
    public void SendCallSignal(string callId, string toUserId, CallSignal signal) => _api.SendCallSignal(callId, toUserId, signal);
    public void SetCallMuted(string callId, bool muted) => _api.SetCallMuted(callId, muted);
    public void SetCallMedia(string callId, bool video, bool screen) => _api.SetCallMedia(callId, video, screen);
    public List<CallInfo> GetMyCalls() => _api.GetMyCalls();
    /// <summary>
    /// These four members replace the interface defaults, so callers using this backend get the
    /// store's results rather than NotSupportedException.
    /// </summary>
    public CallSfuAccess GetCallSfuToken(string callId) => _api.GetCallSfuToken(callId);
    public CallInfo JoinMeeting(string eventId, string occurrenceKey) => _api.JoinMeeting(eventId, occurrenceKey);
    public CallInfo JoinAdhocMeeting(string meetingId) => _api.JoinAdhocMeeting(meetingId);
    public CallInfo StartMeeting(IReadOnlyCollection<string> userIds, string? title) => _api.StartMeeting(userIds, title);
}
