/*
 * Drives the in-call bar by copying the call manager's active call, mute, camera and video flags
 * into bindable properties, and by keeping an ordered participant list with the local user first.
 * Refresh is the one sync point. It runs on every manager Changed event, once per second from the
 * timer while the bar is loaded, and after a camera toggle, and it recomputes everything from the
 * manager each time. Commands depend on HasCall, forward to the manager and report exceptions in
 * an error dialog. OnClosed stops the timer and unsubscribes, so a closed bar stops refreshing.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calls;

namespace RDPConnManager.Wpf.ViewModels.Calls;

public sealed class CallBarViewModel : WindowViewModel
{
    private readonly ICallManager _manager;
    private readonly string _myId;
    /// <summary>
    /// Ticks call Refresh so ElapsedText advances even when the manager raises no Changed event;
    /// the timer runs only between OnLoaded and OnClosed.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _statusText = "";
    private string _elapsedText = "";
    private bool _isOutgoingRinging;
    private bool _isProblem;
    private bool _muted;
    private bool _hasCall;
    private bool _cameraOn;
    private bool _videoAvailable;

    public ObservableCollection<CallPeerItem> Participants { get; } = [];
    /// <summary>
    /// IsFull compares against the manager's roster, so an optimistically inserted self entry is
    /// not counted.
    /// </summary>
    public int MaxParticipants { get; set; } = 5;

    public CallBarViewModel(ICallManager manager, string myId, Action? openPicker = null,
        Action? openVideo = null)
    {
        _manager = manager;
        _myId = myId;
        // The camera can always be switched off while it is on, but it can be switched on only
        // when video is available; both checks read fields that Refresh updates.
        ToggleCameraCommand = new AsyncRelayCommand(
            ToggleCameraAsync, () => _hasCall && (_cameraOn || _videoAvailable),
            ex => Error(ex));
        ShowVideoCommand = new RelayCommand(() => openVideo?.Invoke(),
            () => openVideo != null && _hasCall);
        // Flips the manager's current mute state rather than the cached Muted property.
        ToggleMuteCommand = new AsyncRelayCommand(() => _manager.SetMutedAsync(!_manager.Muted),
            () => _hasCall, ex => Error(ex));
        HangUpCommand = new AsyncRelayCommand(() => _manager.HangUpAsync(),
            () => _hasCall, ex => Error(ex));
        AddPersonCommand = new RelayCommand(() => openPicker?.Invoke(),
            () => openPicker != null && _hasCall && !IsFull);
        _timer.Tick += (_, _) => Refresh();
        _manager.Changed += Refresh;
        Refresh();
    }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public string ElapsedText { get => _elapsedText; private set => Set(ref _elapsedText, value); }
    public bool IsOutgoingRinging
    {
        get => _isOutgoingRinging;
        private set { if (Set(ref _isOutgoingRinging, value)) OnPropertyChanged(nameof(HangUpText)); }
    }
    public bool IsProblem { get => _isProblem; private set => Set(ref _isProblem, value); }
    public bool HasCall { get => _hasCall; private set => Set(ref _hasCall, value); }
    public bool Muted
    {
        get => _muted;
        private set { if (!Set(ref _muted, value)) return; OnPropertyChanged(nameof(MuteToolTip)); OnPropertyChanged(nameof(MuteGlyph)); }
    }
    public string MuteToolTip => _muted ? L.T("calls.bar.unmute") : L.T("calls.bar.mute");
    public string MuteGlyph => _muted ? "\uEC54" : "\uE720";
    public string HangUpText => _isOutgoingRinging ? L.T("calls.bar.cancel") : L.T("calls.bar.hangUp");
    /// <summary>
    /// Reads Active even after the call has ended, whereas Refresh treats an ended call as no call.
    /// </summary>
    public int ParticipantCount => _manager.Active is { } call
        ? call.Participants.Count(p => p.State != CallParticipantState.Left) : 0;
    public bool IsFull => ParticipantCount >= MaxParticipants;

    public ICommand ToggleMuteCommand { get; }
    public ICommand HangUpCommand { get; }
    public ICommand AddPersonCommand { get; }
    public ICommand ToggleCameraCommand { get; }
    public ICommand ShowVideoCommand { get; }

    public bool CameraOn { get => _cameraOn; private set { if (Set(ref _cameraOn, value)) OnPropertyChanged(nameof(CameraToolTip)); } }
    public string CameraToolTip => L.T(_cameraOn ? "calls.bar.cameraOff" : "calls.bar.cameraOn");
    public bool VideoAvailable { get => _videoAvailable; private set => Set(ref _videoAvailable, value); }

    private async Task ToggleCameraAsync()
    {
        // Only InvalidOperationException gets the camera-specific message; any other exception
        // leaves this method without the Refresh below.
        try { await _manager.SetCameraAsync(!_manager.CameraOn); }
        catch (InvalidOperationException ex)
        {
            Dialogs.Error(L.F("calls.video.cameraFailed", ("error", ex.Message)), L.T("calls.title"));
        }
        Refresh();
    }

    public override void OnLoaded() => _timer.Start();

    public override void OnClosed()
    {
        _timer.Stop();
        _manager.Changed -= Refresh;
    }

    public void Refresh()
    {
        var active = _manager.Active is { } call && !call.Ended ? call : null;
        HasCall = active != null;
        Muted = _manager.Muted;
        CameraOn = _manager.CameraOn;
        VideoAvailable = _manager.VideoAvailable;

        var all = (active?.Participants.Where(p => p.State != CallParticipantState.Left)
            .ToList()) ?? [];
        // Ik sta altijd vooraan. Tijdens het bellen (eigen invite nog niet teruggezien)
        // voeg ik mezelf optimistisch toe; zodra de echte roster-event
        // binnenkomt vervangt die dit.
        var optimistic = active != null && all.All(p => p.UserId != _myId);
        // Moves self to the front and keeps the others in roster order, so roster [B, me, C]
        // becomes [me, B, C].
        var ordered = all.Where(p => p.UserId == _myId).Concat(all.Where(p => p.UserId != _myId)).ToList();
        if (optimistic)
            ordered.Insert(0, new CallParticipant(_myId, "", "", CallParticipantState.Joined,
                _manager.Muted, false, false));

        // Walks backwards so RemoveAt does not shift indices still to be visited; surviving items
        // are reused rather than recreated.
        for (var i = Participants.Count - 1; i >= 0; i--)
            if (ordered.All(p => p.UserId != Participants[i].UserId))
                Participants.RemoveAt(i);
        for (var i = 0; i < ordered.Count; i++)
        {
            var p = ordered[i];
            var item = Participants.FirstOrDefault(x => x.UserId == p.UserId);
            if (item == null)
            {
                item = new CallPeerItem(p.UserId, p.Login,
                    p.UserId == _myId ? L.T("calls.bar.me") : p.Name, p.UserId == _myId);
                // Positions 0..i-1 already match ordered at this point, so the new item lands at
                // index i.
                Participants.Insert(Math.Min(i, Participants.Count), item);
            }
            else if (Participants.IndexOf(item) != i) Participants.Move(Participants.IndexOf(item), i);
            // The peer state is null when the manager has no entry for this user.
            item.Update(p, _manager.PeerStates.TryGetValue(p.UserId, out var st) ? st : null,
                _manager.Levels.GetValueOrDefault(p.UserId), _manager.Muted);
        }

        var others = all.Where(p => p.UserId != _myId).ToList();
        // True only when every other live participant is still Ringing; a roster with no one else,
        // or others [Ringing, Joined], gives false.
        var ringingTogether = active != null && others.Count > 0
            && others.All(p => p.State == CallParticipantState.Ringing);
        IsOutgoingRinging = ringingTogether;
        // Only joined peers count here, and only when their connection state is Failed or
        // Disconnected.
        IsProblem = others.Where(p => p.State == CallParticipantState.Joined)
            .Any(p => _manager.PeerStates.TryGetValue(p.UserId, out var st)
                && st is PeerState.Failed or PeerState.Disconnected);

        // Priority is the calling names, then reconnecting, then connecting while Elapsed is zero
        // or less; otherwise the text is empty and the elapsed time shows instead.
        StatusText = active == null ? ""
            : ringingTogether ? L.F("calls.bar.calling", ("names", string.Join(", ", others.Select(p => p.Name))))
            : IsProblem ? L.T("calls.bar.reconnecting")
            : _manager.Elapsed <= TimeSpan.Zero ? L.T("calls.bar.connecting") : "";
        ElapsedText = active != null && !ringingTogether ? CallUiState.Duration(_manager.Elapsed) : "";
        // Raised by hand because both values derive from the manager and have no setter to notify.
        OnPropertyChanged(nameof(ParticipantCount));
        OnPropertyChanged(nameof(IsFull));
    }

    private void Error(Exception ex) =>
        Dialogs.Error(L.F("calls.action.failed", ("error", ex.Message)), L.T("calls.title"));
}
