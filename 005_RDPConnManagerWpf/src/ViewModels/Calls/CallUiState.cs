using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calls;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.ViewModels.Calls;

/// <summary>
/// Calls UI state: whether calls are available (signaling relay) and whether
/// you are in an active call. All «Call» buttons use this instead of talking
/// to the call manager directly.
/// </summary>
public sealed class CallUiState : ObservableObject
{
    /// <summary>
    /// Telephone handset — the glyph for a call everywhere.
    /// </summary>
    public const string PhoneGlyph = "\uE717";

    /// <summary>«Add to call» glyph.</summary>
    public const string AddPersonGlyph = "\uE8FA";

    /// <summary>The shared instance used by all views.</summary>
    public static CallUiState Instance { get; } = new();

    private ICallManager? _manager;
    private bool _available;
    private bool _inCall;

    public CallUiState()
    {
        CallCommand = new RelayCommand<object>(
            p => { if (TargetOf(p) is { } target) _ = CallAsync(target.UserId,target.Name); },
            p => TargetOf(p) is { } target && CanCall(target.UserId,target.Online));
    }

    public ICallManager? Manager => _manager;

    public bool Available
    {
        get => _available;
        private set => Set(ref _available,value);
    }

    public bool InCall
    {
        get => _inCall;
        private set
        {
            if (!Set(ref _inCall,value)) return;
            OnPropertyChanged(nameof(PersonActionText));
            OnPropertyChanged(nameof(PersonActionGlyph));
        }
    }

    /// <summary>Label for person actions — «Call» without a call, «Add to call» when there is a call</summary>
    public string PersonActionText => _inCall ? L.T("calls.action.addToCall") : L.T("calls.action.call");

    /// <summary>Glyph for person actions, matching <see cref="PersonActionText"/>.</summary>
    public string PersonActionGlyph => _inCall ? AddPersonGlyph : PhoneGlyph;

    /// <summary>One «Call» / «Add to call» action — contact rows and the person's page use the same one.</summary>
    public ICommand CallCommand { get; }

    /// <summary>
    /// Error sink — for example «The call is full». When set, errors go here
    /// (e.g. as a notification on a person's page); otherwise a message box is shown.
    /// </summary>
    public Action<string>? ShowError { get; set; }

    /// <summary>
    /// Connects the call manager of the main application; passing null detaches it,
    /// so an old manager stops updating this state.
    /// </summary>
    public void Attach(ICallManager? manager)
    {
        // The handler is unhooked before replacing the manager, so a previous manager can no
        // longer raise Update on this shared state.
        if (_manager != null) _manager.Changed -= Update;
        _manager = manager;
        if (manager != null) manager.Changed += Update;
        // This runs right away, so the buttons reflect the new manager or its absence without
        // waiting for its first Changed event.
        Update();
    }

    public void Update()
    {
        var available = _manager?.Available == true;
        // An active call that has Ended counts as no call, in line with IsInActiveCall and
        // CallAsync.
        var inCall = _manager?.Active is { Ended: false };
        // Nothing changes, so the global command refresh is skipped.
        if (available == _available && inCall == _inCall) return;
        Available = available;
        InCall = inCall;
        RelayCommand.Refresh();
    }

    /// <summary>Is this user participating in the active call (not declined)?</summary>
    public bool IsInActiveCall(string userId)
        => _manager?.Active is { Ended: false } call
           && call.Participants.Any(p => p.UserId == userId && p.State != CallParticipantState.Left);

    /// <summary>
    /// Whether the «Call» button is active for this person — signaling available,
    /// they are online, and not already in the call.
    /// </summary>
    public bool CanCall(string userId, bool online)
        => Available && online && !IsInActiveCall(userId);

    /// <summary>
    /// «Call»/«Add to call» button tooltip — explains why the button is inactive,
    /// or what it will do.
    /// </summary>
    public string ToolTipFor(string name, bool online, string? userId = null)
        => !online ? L.F("calls.action.offlineTip", ("name",name))
            : userId is not null && IsInActiveCall(userId) ? L.F("calls.action.alreadyInCall", ("name",name))
            : InCall ? L.F("calls.action.addToCallTip", ("name",name))
            : L.F("calls.action.callTip",("name",name));

    /// <summary>
    /// Calls a person — or adds them to the running call. Failures are reported through
    /// <see cref="ShowError"/> when set, otherwise in a message box.
    /// </summary>
    public async Task CallAsync(string? userId, string name)
    {
        // The manager is copied into a local, so an Attach during the awaits cannot swap the
        // instance used for the error text.
        var manager = _manager;
        // This also guards direct callers that bypass CallCommand's can-execute check.
        if (manager is null || !_available) return;

        try
        {
            // With a call in progress, the person is added to it rather than being given a
            // separate call.
            if (manager.Active is { Ended: false })
            {
                await manager.InviteAsync(userId);
                return;
            }
            await manager.StartAsync([userId]);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or IOException
                                       or HttpRequestException)
        {
            // Active is read again after the failure, so the wording follows whether there is a
            // call now, not whether there was one before.
            var message = ErrorText(ex,name,manager.Active is { Ended: false });
            if (ShowError != null) ShowError(message);
            else Wpf.Services.Dialogs.Error(Application.Current?.MainWindow,message,L.T("calls.title"));
        }
    }

    /// <summary>Error text for a failed call or invite.</summary>
    public static string ErrorText(Exception ex, string name, bool invite)
        => ApiErrors.Is(ex,"server.calls.busy")     ? L.F("calls.action.busy",    ("name",name))
           : !invite                                ? L.F("calls.action.failed",  ("error",ex.Message))
                                                    : L.F("calls.picker.failed",((string,object)[]) [("name",name),("error",ex.Message)]);

    /// <summary>
    /// Turns a command parameter — a contact row, a person card (not yourself) or a
    /// directory entry — into the person to call.
    /// </summary>
    public static (string? UserId, string Name, bool Online)? TargetOf(object? parameter) => parameter switch
    {
        ContactRow r => (r.Id,r.Name,r.Online),
        PersonCard { IsMe: false } c => (c.Id,c.Name,c.Online),
        DirectoryEntry e => (e.Id,e.Name,e.Online),
        _ => null,
    };

    /// <summary>Duration of a call — m:ss / h:mm:ss.</summary>
    public static string Duration(TimeSpan time)
    {
        // A negative span, such as one caused by clock skew, shows as "0:00".
        if (time < TimeSpan.Zero) time = TimeSpan.Zero;
        // Hours are not capped at 24: 25h 3m 7s gives "25:03:07", and 75 seconds gives "1:15".
        return time.TotalHours >= 1
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}:{1:00}:{2:00}",(int)time.TotalHours,time.Minutes,time.Seconds)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture,"{0}:{1:00}",(int)time.TotalMinutes,time.Seconds);
    }
}
