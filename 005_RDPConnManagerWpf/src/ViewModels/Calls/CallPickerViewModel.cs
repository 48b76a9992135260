using System.IO;
using System.Net.Http;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Localization;
using RDPConnManager.Wpf.Services.Calls;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.ViewModels.Calls;

/// <summary>
/// Picking who to <b>add</b> to a <b>running</b> call, or whom to invite to an
/// instant meeting. Modal and multi-select: a search box, a checkbox list, and a
/// label telling the user how many slots are left.
///
/// The limit is shown up front, so the user doesn't find out only after
/// inviting that the call is full.
/// </summary>
public sealed class CallPickerViewModel : WindowViewModel
{
    private readonly ICallManager _manager;
    private readonly string _myId;
    private readonly Func<Task<IReadOnlyList<DirectoryEntry>>> _directory;
    private readonly Func<Task<int>>? _maxParticipants;
    private List<CallCandidate> _all = new();
    private IReadOnlyList<CallCandidate> _visible = Array.Empty<CallCandidate>();
    private string _searchText = "";
    private string? _error;
    private bool _loaded;
    private bool _busy;

    /// <summary>
    /// Call size limit — replaced by the server's value once it is known.
    /// </summary>
    public int Max { get; private set; } = 5;

    public CallPickerViewModel(ICallManager manager, string myId,
        Func<Task<IReadOnlyList<DirectoryEntry>>> directory,
        Func<Task<int>>? maxParticipants = null, bool meeting = false)
    {
        _manager = manager;
        _myId = myId;
        IsMeeting = meeting;
        _directory = directory;
        _maxParticipants = maxParticipants;
        // Add is disabled while a request is in flight, so a double click cannot send the same
        // invites twice.
        AddCommand = new AsyncRelayCommand(AddAsync, () => SelectedCount > 0 && !_busy);
        CancelCommand = new RelayCommand(() => RequestClose(null));
    }

    /// <summary>
    /// Start an instant meeting with the selected people instead of adding them
    /// to the running call.
    /// </summary>
    public bool IsMeeting { get; }

    /// <summary>
    /// Dialog heading — differs for adding to a call and for a new meeting.
    /// </summary>
    public string Title => IsMeeting ? L.T("calendar.meeting.newNow") : L.T("calls.picker.title");

    /// <summary>How many more people can be added. Without a call, or for a meeting, one slot is taken by the user.</summary>
    public int Left
    {
        get
        {
            // Participants that declined still have a row but hold no slot, so they are left out
            // of the count. Without an active call the user alone is counted: Max 5 leaves 4.
            var inCall  = _manager.Active is { } a
                ?  Math.Max(0,a.Participants.Count(p => p.State != CallParticipantState.Left))
                : 1;
            // For a meeting the running call is ignored. Max 5 always leaves 4, whatever the
            // active call holds.
            return IsMeeting
                ? Math.Max(0, Max - 1) // meeting: only the host takes a slot
                : Math.Max(0, Max - inCall);
        }
    }

    /// <summary>How many people are checked right now.</summary>
    public int SelectedCount => _all.Count(c => c.IsSelected);

    /// <summary>The list filtered by <see cref="SearchText"/>.</summary>
    public IReadOnlyList<CallCandidate> Candidates
    {
        get => _visible;
        private set => Set(ref _visible,value);
    }

    /// <summary>Search box. The list is filtered by name instantly (ContactsViewModel.Matches).</summary>
    public string SearchText
    {
        get => _searchText;
        set { if (Set(ref _searchText, value ?? "")) Filter(); }
    }

    /// <summary>
    /// Label under the list — how many slots are left, or that the call is full.
    /// </summary>
    public string LimitText => Left == 0
        ? L.F("calls.picker.full",("max",Max))
        : L.F("calls.picker.limit",((string,object)[]) [("left",Left),("max",Max)]);

    /// <summary>Button text — «Add N» with the selected count, or the meeting start text when <see cref="IsMeeting"/>.</summary>
    public string AddText => IsMeeting
        ? L.T("calendar.meeting.startNow")
        : L.F("calls.picker.add",("count",SelectedCount));

    /// <summary>Nobody can be picked once loading has finished.</summary>
    public bool IsEmpty => _loaded && _all.Count == 0;

    public string? Error
    {
        get => _error;
        private set { if (Set(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }
    public bool HasError => _error != null;

    public ICommand AddCommand { get; }
    public ICommand CancelCommand { get; }

    public override void OnLoaded() => _ = LoadAsync();

    /// <summary>
    /// Loads the limit and the directory. Server errors are shown in the dialog
    /// instead of failing the load.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            if (_maxParticipants != null)
                Max = Math.Clamp(await _maxParticipants(), 2,16);
            var directory = await _directory();
            // Only participants that hold a slot count — Declined keeps the
            // participant row (for a re-invite) but doesn't hold a slot —
            // CallUiState.IsInActiveCall uses the same rule.
            var inCall = IsMeeting || _manager.Active is not { } active ? []
                : active.Participants.Where(p => p.State != CallParticipantState.Left)
                    .Select(p => p.UserId).ToHashSet();
            // Only online people are listed, and the user is left out. The ordering uses
            // false-before-true, so people already in the call sort after everyone else.
            _all = directory.Where(p => p.Online && p.Id != _myId)
                .OrderBy(p => inCall.Contains(p.Id)) // those already in the call go last
                .ThenBy(p => p.Name,StringComparer.CurrentCultureIgnoreCase)
                .Select(p => new CallCandidate(this, p, inCall.Contains(p.Id))).ToList();
            Error = null;
        }
        catch (Exception e) when (ChatThreadViewModel.IsServerError(e)) { Error = e.Message; }
        // This runs after a server error too, so IsEmpty can turn true and the label can refresh
        // even when the directory failed to load.
        _loaded = true;
        Filter(); // The filter text may have been edited while it was loading.
        // Max has a private setter that raises no change event, so listeners are told here after
        // the server value is applied.
        OnPropertyChanged(nameof(Max));
        OnPropertyChanged(nameof(LimitText));
        OnPropertyChanged(nameof(IsEmpty));
    }

    /// <summary>
    /// Filters the list by the search text into <see cref="Candidates"/>.
    /// </summary>
    private void Filter()
    {
        var query = _searchText.Trim();
        Candidates = _all.Where(c =>
                query.Length == 0
                || ContactsViewModel.Matches(c.Person,query))
            .ToList();
    }

    /// <summary>Called when a row is checked or unchecked — refreshes the rows, the count and the Add button.</summary>
    internal void SelectionChanged()
    {
        foreach (var c in _all) c.RefreshEnabled();
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(AddText));
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Invites the selected people one by one; failures are collected and shown
    /// together while the rest are still invited. A meeting gets everyone at once.
    /// </summary>
    public async Task AddAsync()
    {
        // _busy changes without notification, so the command state is refreshed in the finally
        // block below.
        _busy = true;
        var errors = new List<string>();
        if (IsMeeting)
        {
            // a meeting starts with everyone selected at once.
            try
            {
                // On failure the dialog stays open with the error, so the user can retry or
                // cancel.
                await _manager.StartMeetingAsync(_all.Where(c => c.IsSelected).Select(c => c.Id).ToList());
                RequestClose(true);
            }
            catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or IOException
                                          or HttpRequestException or NotSupportedException) { Error = e.Message; }
            finally { _busy = false; RelayCommand.Refresh(); }
            return;
        }
        try
        {
            // The selection is copied first, so rows changing during the awaits cannot break the
            // enumeration. Each invite runs alone, so one failure does not stop the others.
            foreach (var candidate in _all.Where(c => c.IsSelected).ToList())
            {
                try { await _manager.InviteAsync(candidate.Id); }
                catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or IOException
                                              or HttpRequestException)
                { errors.Add(CallUiState.ErrorText(e,candidate.Name,true)); }
            }
        }
        finally { _busy = false; }
        // The dialog closes even when some invites failed. The warning lists every failure, one
        // paragraph each.
        if (errors.Count > 0)
            Dialogs.Warning(string.Join("\n\n",errors),L.T("calls.picker.title"));
        RequestClose(true);
    }
}
