/*
 * Backs the calendar event editor window. The constructor snapshots the incoming event, converts
 * its times into the service's zone and fills the form fields. Property setters keep related
 * values in step, such as the end date and time, visibility flags, search results and command
 * state. Build turns the form back into a validated copy of the snapshot. SaveAsync and
 * DeleteAsync may first ask whether a series change covers one occurrence or all, then hand the
 * resulting calls to RunAsync, which runs them on a worker thread and closes the window with true
 * on success. The invitee directory and the assignee list load from the API only when first
 * needed.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calendar;

namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// <summary>Event editor: one editor for new, existing, and single occurrences of a series. Save/Delete
/// run off the UI thread and close the window with a dialog result callers use to refresh.</summary>
public sealed class CalendarEventEditorViewModel : WindowViewModel
{
    /// <summary>Reminder presets in minutes before an event. 0 = at the moment of the event.</summary>
    public static readonly IReadOnlyList<int> ReminderPresets
        = [ 0, 5, 10, 15, 30, 60, 120, 1440, 2880, 10080 ];

    /// <summary>
    /// Supplies the calendar list, the local zone and clock, meeting state and the API. When the
    /// API is null, lazy loads return early and RunAsync reports failure without showing a message.
    /// </summary>
    private readonly CalendarService _service;
    /// <summary>
    /// When null, pinning is off: CanPin is false, PinResults stays empty and an existing pin
    /// cannot be restored or connected.
    /// </summary>
    private readonly IMainHost? _host;

    /// <summary>The event as it was opened (version 0 = new); base for every save.</summary>
    private readonly CalendarEvent _original;

    /// <summary>The concrete occurrence when editing a series instance; null for singles and new events.</summary>
    private readonly CalendarOccurrence? _occurrence;

    // form fields backing properties
    private string _title;
    private string _description;
    private CalendarInfo? _calendar;
    private bool _allDay;
    private DateTime? _startDate;
    private DateTime? _endDate;
    private string _startTime;
    private string _endTime;

    /// <summary>Index into frequency order: 0 None, 1 Daily, 2 Weekly, 3 Monthly, 4 Yearly.</summary>
    private int _repeatIndex;
    /// <summary>
    /// Kept as raw text. IntervalUnit and Build both parse it in the current culture and clamp it
    /// to 1..99, falling back to 1 when it does not parse.
    /// </summary>
    private string _interval = "1";
    /// <summary>0 Never, 1 On date, 2 After N occurrences.</summary>
    private int _endIndex;
    private DateTime? _until;
    /// <summary>
    /// Raw text for the after-N-occurrences end. Build clamps it to 1..1000 and falls back to 10.
    /// </summary>
    private string _count = "10";
    private string _pinSearch = "";
    private CalendarPinChoice? _pin;
    private CalendarChoice<string>? _lead;
    private bool _busy;
    /// <summary>
    /// Built on the first non-empty pin search and then reused for the editor's lifetime; it is
    /// never rebuilt.
    /// </summary>
    private List<CalendarPinChoice>? _pinIndex;

    /// <summary>Whether the event is a meeting with invitees.</summary>
    private bool _meeting;
    private string _participantSearch = "";
    /// <summary>
    /// Null until the first successful load, so a failed load is tried again on the next search or
    /// meeting toggle.
    /// </summary>
    private List<CalendarParticipantChip>? _directory;
    /// <summary>
    /// Stops overlapping loads, because ParticipantSearch starts a load on every keystroke.
    /// </summary>
    private bool _directoryLoading;
    /// <summary>
    /// Set before the request is awaited, so the assignee list is requested at most once, even when
    /// that request fails.
    /// </summary>
    private bool _usersLoaded;

    public CalendarEventEditorViewModel(CalendarService service, IMainHost? host,
        CalendarEvent ev, CalendarOccurrence? occurrence)
    {
        _service = service;
        _host = host;
        // Every save, series split and exclusion starts from a further clone of this snapshot, so
        // the snapshot keeps the event as it was opened.
        _original = ev.Clone();
        _occurrence = occurrence;

        // Initial local window: the occurrence for a series instance, else the event itself.
        DateTime start, end;
        if (occurrence != null)
        {
            start = occurrence.Start;
            end = occurrence.End;
        }
        else if (ev.AllDay)
        {
            // All-day values are plain local dates with no zone conversion. A missing value
            // defaults to today through tomorrow, with the end day exclusive.
            start = ev.StartLocal ?? service.LocalNow.Date;
            end = ev.EndLocal ?? service.LocalNow.Date.AddDays(1);
        }
        else
        {
            // Timed values are stored in the event's own zone. They go to UTC and then into the
            // service zone, so 09:00 stored in a zone one hour ahead of the service zone shows as
            // 08:00. A missing start is now and a missing end is one hour after the start.
            var zone = CalendarTime.Find(ev.TimeZone);
            start = ev.StartLocal is { } ls ? CalendarTime.FromUtc(CalendarTime.ToUtc(ls, zone), service.Zone)
                                            : service.LocalNow;
            end = ev.EndLocal is { } le ? CalendarTime.FromUtc(CalendarTime.ToUtc(le, zone), service.Zone)
                                        : start.AddHours(1);
        }
        _title = ev.Title;
        _description = ev.Description ?? "";
        // Writable calendars plus the event's own calendar, so a read-only event still shows where
        // it lives.
        Calendars = [ .. service.Calendars.Where(c => c.CanWrite || c.Id == ev.CalendarId) ];
        // Own events point at personal calendars that may not be in the list yet (list is cached);
        // falling back to the first writable keeps the picker valid.
        _calendar = Calendars.FirstOrDefault(c => c.Id == ev.CalendarId)
                    ?? (ev.CalendarId == "personal" ? Calendars.FirstOrDefault(c => c.IsPersonal) : null)
                    ?? Calendars.FirstOrDefault(c => c.CanWrite);
        _allDay = ev.AllDay;
        _startDate = start.Date;
        _startTime = CalendarText.Time(start);
        if (_allDay)
        {
            // An event over days 10 to 12 is stored with end day 13, so it shows end day 12. An
            // end on or before the start day is clamped to the start day.
            var last = end.Date.AddDays(-1); // stored end is exclusive day
            _endDate = last < start.Date ? start.Date : last;
            // Placeholder end time one hour after the start, so switching all-day off offers a
            // usable slot.
            _endTime = CalendarText.Time(start.AddHours(1));
        }
        else
        {
            _endDate = end.Date;
            _endTime = CalendarText.Time(end);
        }

        var r = ev.Rule;
        // The frequency enum value serves directly as the combo index, and Build casts the index
        // back. The enum and RepeatChoices must share the None..Yearly numbering.
        _repeatIndex = r?.Frequency is { } f ? ( int )f : 0;
        _interval = (r?.Interval ?? 1).ToString(System.Globalization.CultureInfo.CurrentCulture);
        // When a rule has both Until and Count, Until wins.
        _endIndex = r?.Until != null ? 1 : (r?.Count != null ? 2 : 0);
        // Defaults to three months after the start so choosing "On date" already has a value.
        _until = r?.Until?.ToDateTime(TimeOnly.MinValue) ?? start.Date.AddMonths(3);
        _count = (r?.Count ?? 10).ToString(System.Globalization.CultureInfo.CurrentCulture);

        // weekday toggles follow the Mon-first convention shown in the UI
        var days = r?.Days.Count > 0 ? r.Days : [ start.DayOfWeek ];
        // Index i maps to day (i + 1) % 7: 0 gives Monday and 6 gives Sunday. A rule with no days
        // ticks only the start's weekday.
        Weekdays = new ObservableCollection<CalendarWeekdayToggle>(Enumerable.Range(0, 7)
            .Select(i => ( DayOfWeek )(( i + 1 ) % 7))
            .Select(d => new CalendarWeekdayToggle(d, days.Contains(d))));

        // Sorted ascending; AddReminder inserts in order to keep it that way.
        Reminders = [ .. ev.Reminders.Order().Select(m => new CalendarReminderChip(m, CalendarText.Lead(m))) ];
        ReminderChoices = [ .. ReminderPresets.Select(m => new CalendarChoice<int>(m, CalendarText.Lead(m))) ];
        // 96 quarter-hour slots, from 00:00 to 23:45, formatted like the start and end times.
        TimeChoices = [ .. Enumerable.Range(0, 96).Select(i => CalendarText.Time(DateTime.Today.AddMinutes(i * 15))) ];

        // Order must match _repeatIndex and the frequency enum.
        RepeatChoices = [ L.T("calendar.repeat.none"), L.T("calendar.repeat.daily"),
            L.T("calendar.repeat.weekly"), L.T("calendar.repeat.monthly"), L.T("calendar.repeat.yearly") ];
        RepeatEndChoices = [ L.T("calendar.repeat.endNever"), L.T("calendar.repeat.endUntil"),
            L.T("calendar.repeat.endCount") ];

        // The pin is restored only when the host still has the node. Otherwise _pin stays null and
        // Build writes no NodeId, so saving drops it.
        if (ev.NodeId is { } targetId && host?.Tree.Get(targetId) is { } target)
            _pin = new CalendarPinChoice(target.Id, host.Tree.PathOf(target), PinGlyph(target));

        // Save needs a writable event, no work in flight, a non-blank title and a chosen calendar.
        // Title, Calendar, Busy and Pin call RelayCommand.Refresh so this is re-evaluated.
        SaveCommand = new RelayCommand(() => SaveAsync(), () => !IsReadOnly && !_busy
                                         && _title.Trim().Length > 0 && _calendar != null);
        DeleteCommand = new RelayCommand(() => DeleteAsync(), () => CanDelete && !_busy);
        // Five reminders at most, a limit AddReminder checks again.
        AddReminderCommand = new RelayCommand<CalendarChoice<int>>(AddReminder,
            _ => !IsReadOnly && Reminders.Count < 5);
        RemoveReminderCommand = new RelayCommand<CalendarReminderChip>(r => Reminders.Remove(r), _ => !IsReadOnly);
        ClearPinCommand = new RelayCommand(() => Pin = null, () => !IsReadOnly && _pin != null);
        // Opening a pinned node connects and closes the editor - stored pins go dead when nodes are
        // deleted, so the open-style affordance has to live here or the pin is a dead end.
        ConnectPinCommand = new RelayCommand(ConnectPin, () => _pin != null && _host != null);

        _meeting = ev.Meeting;
        // Group invitees get a localised label; users show their name, or their id when the name
        // is missing.
        Participants = [ .. ev.Participants.Select(x => new CalendarParticipantChip(x.Kind, x.Id,
            x.Kind == "group" ? L.F("calendar.meeting.group", ("name", x.Name ?? x.Id))
                              : x.Name ?? x.Id)) ];
        // Keeps the empty-list hint in step with adds and removes.
        Participants.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoParticipants));
        RemoveParticipantCommand = new RelayCommand<CalendarParticipantChip>(c => Participants.Remove(c),
            _ => !IsReadOnly);
        JoinCommand = new RelayCommand(() => JoinAsync(), () => CanJoin && !_busy);

        // the stored lead shows even before the user list loads
        LeadChoices = [ new CalendarChoice<string>(null, L.T("calendar.editor.leadAuthor")) ];
        // The first choice has a null value and stands for the author. A stored assignee is added
        // next so it shows before the user list loads; LoadUsersAsync skips ids already present.
        _lead = LeadChoices[0];
        if (ev.LeadUserId is { } leadId)
        {
            _lead = new CalendarChoice<string>(leadId, ev.LeadName ?? leadId);
            LeadChoices.Add(_lead);
        }
    }

    /// <summary>
    /// Version 0 marks an event never saved.
    /// </summary>
    public bool IsNew => _original.Version == 0;
    /// <summary>Read-only: another directory's calendar, or someone else's personal one in your list.</summary>
    public bool IsReadOnly => _original.ReadOnly
                              || (!IsNew && _service.Calendar(_original.CalendarId)?.CanWrite != true);

    public bool CanEdit => !IsReadOnly;
    public bool CanDelete => !IsNew && !IsReadOnly;
    /// <summary>
    /// Only an existing recurring event opened on an occurrence asks for a scope on save or delete.
    /// </summary>
    public bool IsSeriesOccurrence => !IsNew && _occurrence != null && _original.IsRecurring;

    public string Heading => IsReadOnly ? L.T("calendar.editor.viewTitle")
                                        : IsNew ? L.T("calendar.editor.newTitle") : L.T("calendar.editor.editTitle");

    public string WindowTitle => Heading;

    /// <summary>Shown read-only instead of created/updated (both are server-stamped).</summary>
    public string? AuthorText => IsNew || _original.CreatedBy is null ? null
        : L.F("calendar.editor.author", ("who", _original.CreatedBy),
              ("when", DateTime.TryParse(_original.UpdatedAt,
                           System.Globalization.CultureInfo.InvariantCulture,
                           System.Globalization.DateTimeStyles.AdjustToUniversal
                           | System.Globalization.DateTimeStyles.AssumeUniversal, out var u)
                           ? u.ToLocalTime().ToString("g", L.Culture)
                           : ""));

    /// <summary>
    /// Its setter refreshes commands, so Save, Delete and Join are disabled while RunAsync runs.
    /// </summary>
    public bool Busy
    {
        get => _busy;
        private set { if (Set(ref _busy, value)) RelayCommand.Refresh(); }
    }

    public InfoBarState Info { get; } = new();

    public string Title
    {
        get => _title;
        set { if (Set(ref _title, value ?? "")) RelayCommand.Refresh(); }
    }

    public string Description { get => _description; set => Set(ref _description, value ?? ""); }

    public IReadOnlyList<CalendarInfo> Calendars { get; }

    /// <summary>
    /// Changing calendar re-raises the values that depend on sharing. Moving to a shared calendar
    /// starts the assignee load, which runs at most once.
    /// </summary>
    public CalendarInfo? Calendar
    {
        get => _calendar;
        set
        {
            if (!Set(ref _calendar, value)) return;
            OnPropertyChanged(nameof(CalendarColor));
            OnPropertyChanged(nameof(IsShared));
            OnPropertyChanged(nameof(ParticipantHint));
            OnPropertyChanged(nameof(ParticipantResults));
            // the assignee list is a shared-only concern; personal events have no access groups
            if (IsShared) _ = LoadUsersAsync();
            RelayCommand.Refresh();
        }
    }

    public System.Windows.Media.Brush CalendarColor => CalendarText.Brush(CalendarText.ColorOf(_calendar?.Color));
    public string CalendarName => _calendar?.DisplayName ?? "";

    public bool IsShared => _calendar?.IsShared == true;

    /// <summary>
    /// AllDay and Meeting exclude each other. Each setter clears the other, and the second Set
    /// returns false, so they do not loop.
    /// </summary>
    public bool AllDay
    {
        get => _allDay;
        set
        {
            if (!Set(ref _allDay, value)) return;
            OnPropertyChanged(nameof(ShowTimes));
            if (value && _meeting) Meeting = false; // a date has no time for a meeting to happen at
        }
    }

    public bool ShowTimes => !_allDay;

    /// <summary>
    /// Moving the start day shifts the end day by the same amount: start 10 and end 12, moved to
    /// start 15, gives end 17. Nothing shifts when the old or new value is null.
    /// </summary>
    public DateTime? StartDate
    {
        get => _startDate;
        set
        {
            var old = _startDate;
            if (!Set(ref _startDate, value) || value is null || old is null) return;
            // keep the span when the start day is moved
            if (_endDate is { } e) EndDate = e + (value.Value - old.Value);
        }
    }

    /// <summary>
    /// No check here; Build clamps an all-day end before the start and rejects a timed end before
    /// the start.
    /// </summary>
    public DateTime? EndDate { get => _endDate; set => Set(ref _endDate, value); }

    public string StartTime
    {
        get => _startTime;
        set
        {
            // Read before Set so the old start can be compared with the new one.
            var old = ParseTime(_startTime);
            if (!Set(ref _startTime, value ?? "")) return;
            // same convention for times: moving the start moves the end by the same amount
            if (old is { } s && ParseTime(_startTime) is { } n
                             && ParseTime(_endTime) is { } e && _startDate == _endDate)
            {
                var moved = e + (n - s);
                if (moved < TimeSpan.FromDays(1) && moved >= TimeSpan.Zero) EndTime = CalendarText.Time(DateTime.Today + moved);
            }
        }
    }

    public string EndTime { get => _endTime; set => Set(ref _endTime, value ?? ""); }

    public IReadOnlyList<string> TimeChoices { get; }

    public IReadOnlyList<string> RepeatChoices { get; }

    public int RepeatIndex
    {
        get => _repeatIndex;
        set
        {
            // Raises the flags and unit label that depend on the frequency.
            if (!Set(ref _repeatIndex, value)) return;
            OnPropertyChanged(nameof(IsRepeating));
            OnPropertyChanged(nameof(IsWeekly));
            OnPropertyChanged(nameof(IntervalUnit));
        }
    }

    public bool IsRepeating => _repeatIndex > 0;
    public bool IsWeekly => _repeatIndex == 2;

    public string Interval
    {
        get => _interval;
        set { if (Set(ref _interval, value ?? "")) OnPropertyChanged(nameof(IntervalUnit)); }
    }

    /// <summary>"days" / "weeks" ... as selected in the every-N row.</summary>
    public string IntervalUnit
    {
        get
        {
            // Text that does not parse shows as 1 and "0" shows as 1, the same values Build would
            // store.
            int n = int.TryParse(_interval, System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.CurrentCulture, out var v) ? Math.Clamp(v, 1, 99) : 1;
            return _repeatIndex switch
            {
                1 => L.N("calendar.repeat.unitDays", n),
                2 => L.N("calendar.repeat.unitWeeks", n),
                3 => L.N("calendar.repeat.unitMonths", n),
                4 => L.N("calendar.repeat.unitYears", n),
                _ => "",
            };
        }
    }

    public ObservableCollection<CalendarWeekdayToggle> Weekdays { get; }

    public IReadOnlyList<string> RepeatEndChoices { get; }

    public int RepeatEndIndex
    {
        get => _endIndex;
        set
        {
            if (!Set(ref _endIndex, value)) return;
            OnPropertyChanged(nameof(EndsByDate));
            OnPropertyChanged(nameof(EndsByCount));
        }
    }

    public bool EndsByDate => _endIndex == 1;
    public bool EndsByCount => _endIndex == 2;
    public DateTime? Until { get => _until; set => Set(ref _until, value); }
    public string Count { get => _count; set => Set(ref _count, value ?? ""); }

    public ObservableCollection<CalendarReminderChip> Reminders { get; }
    public IReadOnlyList<CalendarChoice<int>> ReminderChoices { get; }

    /// <summary>Add button: picks the chosen offset, clears itself, never shows a "selected" state.</summary>
    public CalendarChoice<int>? AddReminderChoice { get => null; set { if (value != null && !IsReadOnly) AddReminder(value); OnPropertyChanged(); } }

    /// <summary>
    /// The getter is always null, so the list never shows a selection. The change notification
    /// makes the binding read null again after a pick.
    /// </summary>
    public CalendarPinChoice? PinPick { get => null; set { if (value != null && !IsReadOnly) Pin = value; OnPropertyChanged(); } }

    public CalendarPinChoice? Pin
    {
        get => _pin;
        set
        {
            if (!Set(ref _pin, value)) return;
            OnPropertyChanged(nameof(HasPin));
            // Clearing the search empties PinResults and closes the drop-down.
            if (value != null) PinSearch = ""; // pick and close the list
            RelayCommand.Refresh();
        }
    }

    public bool HasPin => _pin != null;
    public bool CanPin => _host != null;

    public string PinSearch
    {
        get => _pinSearch;
        set
        {
            if (!Set(ref _pinSearch, value ?? "")) return;
            OnPropertyChanged(nameof(PinResults));
            OnPropertyChanged(nameof(HasPinResults));
        }
    }

    /// <summary>
    /// Both query and path go through PolishText.Fold. Every space-separated word must appear, in
    /// any order, so "srv a" matches a path containing both "srv" and "a". Results stop at 30.
    /// </summary>
    public IReadOnlyList<CalendarPinChoice> PinResults
    {
        get
        {
            var q = PolishText.Fold(_pinSearch.Trim());
            if (q.Length == 0 || _host is null) return [];
            // Locked nodes and nodes the host's access check hides are left out of the index.
            _pinIndex ??= [ .. _host.Tree.Nodes.Values.Where(n => !n.Locked && _host.Access.CanSee(n))
                                      .Select(n => new CalendarPinChoice(n.Id, _host.Tree.PathOf(n), PinGlyph(n)))
                                      .OrderBy(p => p.Path, StringComparer.CurrentCultureIgnoreCase) ];
            var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return [ .. _pinIndex.Where(p => words.All(w => PolishText.Fold(p.Path).Contains(w, StringComparison.Ordinal)))
                           .Take(30) ];
        }
    }

    /// <summary>
    /// Runs the whole search again on each read.
    /// </summary>
    public bool HasPinResults => PinResults.Count > 0;

    /// <summary>
    /// Hidden when the service has no meeting support, unless the event already is a meeting, so
    /// that state can still be seen and turned off.
    /// </summary>
    public bool ShowMeeting => _meeting || _service.SupportsMeetings;

    public bool Meeting
    {
        get => _meeting;
        set
        {
            if (!Set(ref _meeting, value)) return;
            if (value && _allDay) AllDay = false; // an occurrence has a time slot for people to join in
            OnPropertyChanged(nameof(ShowMeeting));
            // Turning a meeting on loads the invitee directory.
            if (value) _ = LoadDirectoryAsync();
            RelayCommand.Refresh();
        }
    }

    public ObservableCollection<CalendarParticipantChip> Participants { get; }
    public bool HasNoParticipants => Participants.Count == 0;
    public ICommand RemoveParticipantCommand { get; }
    public ICommand JoinCommand { get; }

    /// <summary>Personal events take people only (the groups picker has no relevance without sharing).</summary>
    public string ParticipantHint => IsShared ? L.T("calendar.meeting.addHintGroups")
                                               : L.T("calendar.meeting.addHint");

    /// <summary>
    /// The setter triggers a directory load, which returns at once when the directory is loaded or
    /// loading.
    /// </summary>
    public string ParticipantSearch
    {
        get => _participantSearch;
        // the directory loads on first use so a shared meeting without invitees costs nothing
        set { if (Set(ref _participantSearch, value ?? "")) { _ = LoadDirectoryAsync(); OnPropertyChanged(nameof(ParticipantResults)); OnPropertyChanged(nameof(HasParticipantResults)); } }
    }

    /// <summary>
    /// Shared calendars may invite groups, personal ones users only; Build applies the same filter.
    /// Hits already chosen are hidden. The folded query is matched as one substring, not split into
    /// words, and at most 20 come back.
    /// </summary>
    public IReadOnlyList<CalendarParticipantChip> ParticipantResults
    {
        get
        {
            var q = PolishText.Fold(_participantSearch.Trim());
            if (q.Length == 0 || _directory is null) return [];
            return [ .. _directory.Where(c => (IsShared || c.Kind == "user")
                                              && Participants.All(p => p.Kind != c.Kind || p.Id != c.Id)
                                              && PolishText.Fold(c.Text).Contains(q, StringComparison.Ordinal))
                           .Take(20) ];
        }
    }

    public bool HasParticipantResults => ParticipantResults.Count > 0;

    /// <summary>Picking a hit adds it and notifies; the box is a picker, not a field to keep.</summary>
    public CalendarParticipantChip? ParticipantPick
    {
        // Always null, like PinPick, so the box acts only as a picker.
        get => null;
        set
        {
            // A duplicate is matched on both Kind and Id and ignored.
            if (value == null || IsReadOnly || Participants.Any(p => p.Kind == value.Kind && p.Id == value.Id)) return;
            Participants.Add(value);
            ParticipantSearch = "";
            OnPropertyChanged();
        }
    }

    /// <summary>Live occurrence state (who joined) plus who invited you - shown as static text.</summary>
    public string? MeetingStatus
    {
        get
        {
            // New events and non-meetings show no status line.
            if (!_meeting || IsNew) return null;
            var parts = new List<string>();
            // The joined count and names appear only when opened on an occurrence the service
            // reports as live.
            if (_occurrence != null && _service.MeetingOf(_occurrence) is { } m)
                parts.Add(L.N("calendar.meeting.inProgress", m.Joined.Count) + ": " + string.Join(", ", m.Joined));
            // The organiser line appears only for invitations with a known creator; it prefers the
            // lead name over the creator.
            if (_original.Invited && !string.IsNullOrWhiteSpace(_original.CreatedBy))
                parts.Add(L.F("calendar.meeting.organizer", ("who", _original.LeadName ?? _original.CreatedBy)));
            // Returns null instead of an empty string so the text can be hidden.
            return parts.Count == 0 ? null : string.Join("  ·  ", parts);
        }
    }

    /// <summary>Joinable once the server knows of a live session, or while the occurrence's join window
    /// is open.</summary>
    public bool CanJoin => !IsNew && _original.Meeting && _occurrence != null
        && _service.SupportsMeetings
        && (_service.MeetingOf(_occurrence) != null
            || CalendarMeetings.JoinWindowOpen(_occurrence, _service.UtcNow, !IsReadOnly));

    private async Task JoinAsync()
    {
        // Closes with false after a join, since nothing was edited and callers need no refresh.
        if (await CalendarMeetings.JoinAsync(_original.Id, _occurrence?.Key, Dialogs))
            RequestClose(false);
    }

    private async Task LoadDirectoryAsync()
    {
        // Read-only events never load it, since no one can add invitees.
        if (_directory != null || _directoryLoading || _service.Api is not { } api || IsReadOnly) return;
        _directoryLoading = true;
        try
        {
            // Active users first, then access groups.
            var users = await Task.Run(api.GetUsers);
            // Inactive users are dropped, and a blank display name falls back to the login. Users
            // are sorted by label and put before the groups.
            var dir = users.Where(u => u.IsActive)
                           .Select(u => new CalendarParticipantChip("user", u.Id,
                               string.IsNullOrWhiteSpace(u.DisplayName) ? u.Login : u.DisplayName))
                           .OrderBy(c => c.Text, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Groups load in their own try so that a failure there keeps the user list.
            try
            {
                var groups = await Task.Run(api.GetGroups);
                dir.AddRange(groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                                   .Select(g => new CalendarParticipantChip("group", g.Id,
                                       L.F("calendar.meeting.group", ("name", g.Name)))));
            }
            catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
            { // a group lookup failure keeps the user list usable
            }
            // Published only after both lookups, then the results are raised so a query typed
            // during loading shows hits.
            _directory = dir;
            OnPropertyChanged(nameof(ParticipantResults));
            OnPropertyChanged(nameof(HasParticipantResults));
        }
        catch (Exception nw) when (nw is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
        {
            // keep the field usable without suggestions; the server validates the ids on save
        }
        finally { _directoryLoading = false; }
    }

    /// <summary>
    /// Picks one of three icon glyphs by node kind: client, folder, or anything else.
    /// </summary>
    private static string PinGlyph(ConnectionNode n) =>
        n.IsClient ? "\uE731" : n.IsFolder ? "\uE8B7" : "\uE7F4";

    // ── assignee ────────────────────────────────────────────────────────────
    public ObservableCollection<CalendarChoice<string>> LeadChoices { get; }

    /// <summary>
    /// Build reads it only for shared calendars.
    /// </summary>
    public CalendarChoice<string>? Lead
    {
        get => _lead;
        set => Set(ref _lead, value);
    }

    /// <summary>Assignee choices come from the server user list; loaded once and appended to the
    /// selection list.</summary>
    private async Task LoadUsersAsync()
    {
        if (_usersLoaded || _service.Api is not { } api || IsReadOnly) return;
        _usersLoaded = true;
        try
        {
            // Adds active users sorted by name. Ids already in the list are skipped, such as a
            // stored assignee added by the constructor.
            foreach (var user in (await Task.Run(api.GetUsers)).Where(u => u.IsActive)
                                                               .OrderBy(u => u.DisplayName ?? u.Login, StringComparer.CurrentCultureIgnoreCase))
                if (LeadChoices.All(c => c.Value != user.Id))
                    LeadChoices.Add(new CalendarChoice<string>(user.Id,
                        string.IsNullOrWhiteSpace(user.DisplayName) ? user.Login : user.DisplayName));
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
        {
            // the saved value stays shown; the picker simply has no extra names
        }
    }

    /// <summary>Assignees load the first time the user list might be needed - shared calendars only -
    /// not when a personal event opens.</summary>
    public override void OnLoaded()
    {
        // A personal event never loads the assignee list, and the directory loads here only for
        // meetings; otherwise it waits for a search.
        if (IsShared) _ = LoadUsersAsync();
        // a meeting loads its invitee directory up front
        if (_meeting) _ = LoadDirectoryAsync();
    }

    // ──────────────────────────────────────────────────────────────────

    public ICommand SaveCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand AddReminderCommand { get; }
    public ICommand RemoveReminderCommand { get; }
    public ICommand ClearPinCommand { get; }
    public ICommand ConnectPinCommand { get; }

    private void AddReminder(CalendarChoice<int> choice)
    {
        // Ignores a null choice, a duplicate offset, or a sixth reminder.
        if (choice == null || Reminders.Any(r => r.Minutes == choice.Value) || Reminders.Count >= 5) return;
        int at = 0;
        while (at < Reminders.Count && Reminders[at].Minutes < choice.Value) at++;
        Reminders.Insert(at, new CalendarReminderChip(choice.Value, choice.Text));
        RelayCommand.Refresh();
    }

    private void ConnectPin()
    {
        // A node that exists and is not a folder closes the editor with false, so there is no
        // refresh, then starts the connection.
        if (_pin is { } p && _host?.Tree.Get(p.NodeId) is { IsFolder: false } node)
        {
            RequestClose(false);
            _host.Connect(node, false);
        }
        else if (_pin is { } q) // folder or missing node: select it in the tree instead
            _host?.SelectInTree(q.NodeId);
    }

    // ── model building ──────────────────────────────────────────────────

    /// <summary>Parses a time of day in the UI or invariant culture, or a bare hour.</summary>
    private static TimeSpan? ParseTime(string? text)
    {
        var t = (text ?? "").Trim();
        // With NoCurrentDateDefault, a text holding only a time gets the minimum date, so the date
        // check rejects any input that named a day. The UI culture is tried before the invariant
        // one.
        foreach (var provider in new IFormatProvider[] { L.Culture, System.Globalization.CultureInfo.InvariantCulture })
            if (DateTime.TryParse(t, provider, System.Globalization.DateTimeStyles.NoCurrentDateDefault, out var d)
                && d.Date == DateTime.MinValue.Date)
                return d.TimeOfDay;
        // A bare hour from 0 to 23 is accepted: "9" gives 09:00, while "24" gives null.
        return int.TryParse(t, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var h) && h is >= 0 and <= 23
            ? TimeSpan.FromHours(h) : null;
    }

    /// <summary>Builds the event to save from the form; null + a domain error key when a field is bad.</summary>
    public (CalendarEvent? Event, string? Error) Build()
    {
        // A timed event without a start date also reports badTime.
        if (_startDate is not { } startDate) return ( null, "calendar.errors.badTime" );

        // Fields the form does not show, such as id, version and excluded dates, come from the
        // snapshot.
        var ev = _original.Clone();
        ev.Title = _title;
        ev.Description = _description;
        ev.CalendarId = _calendar?.Id ?? ev.CalendarId;
        ev.AllDay = _allDay;
        // The event is stored in the local zone id whatever zone it was in before; times below are
        // written in that zone.
        ev.TimeZone = CalendarTime.LocalZoneId(); // store in local terms
        if (_allDay)
        {
            // An end day missing or before the start gives a one-day event. The stored end is the
            // day after the last one, so days 10 to 12 store end 13.
            var last = _endDate is { } e && e >= startDate ? e : startDate;
            ev.Start = CalendarTime.FormatLocal(startDate);
            ev.End = CalendarTime.FormatLocal(last.AddDays(1));
        }
        else
        {
            if (ParseTime(_startTime) is not { } sh) return ( null, "calendar.errors.badTime" );
            // An end time that does not parse becomes one hour after the start.
            var eh = ParseTime(_endTime) ?? sh + TimeSpan.FromHours(1);
            var s = startDate + sh;
            // A missing end day means the start day; an end equal to the start passes.
            var end = ( _endDate ?? startDate ) + eh;
            if (end < s) return ( null, "calendar.errors.endBeforeStart" );
            ev.Start = CalendarTime.FormatLocal(s);
            ev.End = CalendarTime.FormatLocal(end);
        }

        if (_repeatIndex > 0)
        {
            // Days are kept only for weekly rules, and the interval is clamped as IntervalUnit
            // shows it.
            var rule = new CalendarRule
            {
                Frequency = ( CalendarFrequency )_repeatIndex,
                Interval = int.TryParse(_interval, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var n)
                               ? Math.Clamp(n, 1, 99) : 1,
                Days = IsWeekly ? [ .. Weekdays.Where(w => w.IsChecked).Select(w => w.Day) ] : [],
            };
            // "On date" with no date leaves the rule without an end.
            if (_endIndex == 1 && _until is { } u) rule.Until = DateOnly.FromDateTime(u);
            else if (_endIndex == 2) rule.Count = int.TryParse(_count, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out var c) ? Math.Clamp(c, 1, 1000) : 10;
            ev.Recurrence = rule.Format();
        }
        else
        {
            ev.Recurrence = null;
            // A non-repeating event also drops excluded dates, since they only mean anything for a
            // series.
            ev.ExDates = [];
        }

        // Stored in the order shown, which AddReminder keeps ascending.
        ev.Reminders = [ .. Reminders.Select(r => r.Minutes) ];
        ev.NodeId = _pin?.NodeId;
        ev.LeadUserId = IsShared ? _lead?.Value : null; // assignee is a shared-calendar concept
        ev.Meeting = _meeting;
        // Non-meetings store no invitees; personal calendars keep user invitees only.
        ev.Participants = _meeting
            ? [ .. Participants.Where(c => IsShared || c.Kind == "user")
                               .Select(c => new CalendarParticipant { Kind = c.Kind, Id = c.Id })]
            : [];

        // Normalize returns an error key or null; its key goes back to the caller unchanged.
        var error = ev.Normalize();
        return error == null ? ( ev, null ) : ( null, error );
    }

    private async Task SaveAsync()
    {
        var (ev, error) = Build();
        if (ev == null)
        {
            // Build set an error key whenever it returned no event.
            Info.Show(InfoBarSeverity.Warning, L.T("calendar.editor.invalid"), L.T(error!));
            return;
        }

        var toSave = new List<CalendarEvent> { ev };

        // Editing an instance of a series: ask for the scope first.
        if (IsSeriesOccurrence && _occurrence is { } occ)
        {
            int choice = Dialogs.Choose(WindowTitle, L.T("calendar.series.editHeading"),
                L.F("calendar.series.editText", ("title", _original.Title)), DialogKind.Question,
                [ L.T("calendar.series.onlyThis"), L.T("calendar.series.all"), L.T("common.cancel") ], 0, cancelIndex: 2);
            // A negative result or the cancel button leaves the form open with nothing saved.
            if (choice is < 0 or 2) return;
            if (choice == 0)
            {
                // Only this: exclude the instance from the series and save it as a single event.
                var series = _original.Clone();
                series.ExDates = [ .. series.ExDates, occ.Key ];
                ev.Id = Guid.NewGuid().ToString();
                ev.Version = 0;
                ev.Recurrence = null;
                ev.ExDates = [];
                toSave = [ series, ev ];
            }
            else
            {
                // Whole series: apply the instance's time-of-day delta to the series, keep its recurrence.
                var shift = occ.AllDay ? occ.Start : CalendarTime.FromUtc(occ.StartUtc, _service.Zone);
                var delta = ev.StartLocal!.Value - shift;
                var dur = ev.EndLocal!.Value - ev.StartLocal!.Value;
                // Timed series starts are converted from their stored zone into the service zone,
                // matching the occurrence shift, which also uses the service zone.
                var start = _original.AllDay || ev.AllDay
                    ? (_original.StartLocal ?? ev.StartLocal!.Value) + delta
                    : CalendarTime.FromUtc(CalendarTime.ToUtc(_original.StartLocal!.Value,
                                                              CalendarTime.Find(_original.TimeZone)), _service.Zone) + delta;
                ev.Start = CalendarTime.FormatLocal(start);
                ev.End = CalendarTime.FormatLocal(start + dur);
                // Checked again because the shifted times were written after Build validated them.
                if (ev.Normalize() is { } err)
                {
                    Info.Show(InfoBarSeverity.Warning, L.T("calendar.editor.invalid"), L.T(err));
                    return;
                }
            }
        }

        // Events are sent one after another in a single worker task; an exception stops the loop
        // at that event.
        if (await RunAsync(api =>
        {
            foreach (var one in toSave)
                api.SaveCalendarEvent(one);
        })) RequestClose(true);
    }

    private async Task DeleteAsync()
    {
        // Set only when a single occurrence is removed; the series is then saved with an exclusion
        // instead of being deleted.
        CalendarEvent? keepModified = null;

        if (IsSeriesOccurrence && _occurrence is { } occ)
        {
            int choice = Dialogs.Choose(WindowTitle, L.T("calendar.series.deleteHeading"),
                L.F("calendar.series.deleteText", ("title", _original.Title)), DialogKind.Question,
                [ L.T("calendar.series.onlyThis"), L.T("calendar.series.all"), L.T("common.cancel") ], 0, cancelIndex: 2);
            // Cancelling the scope dialog deletes nothing.
            if (choice is < 0 or 2) return;
            if (choice == 0)
            {
                // The occurrence key is appended to the snapshot's exclusions, so the rest of the
                // series stays as saved.
                keepModified = _original.Clone();
                keepModified.ExDates = [ .. keepModified.ExDates, occ.Key ];
            }
        }
        else if (!Dialogs.Ask(L.F("calendar.editor.deleteQuestion", ("title", _original.Title)),
                              WindowTitle, destructive: true, DialogKind.Question)) return;

        // Closes with true so callers reload after either the exclusion save or the full delete.
        if (await RunAsync(api =>
        {
            if (keepModified is not null) api.SaveCalendarEvent(keepModified);
            else api.DeleteCalendarEvent(_original.Id);
        })) RequestClose(true);
    }

    /// <summary>Runs the work off the UI thread; version conflicts and failures show in the info bar.</summary>
    private async Task<bool> RunAsync(Action<ICalendarApi> work)
    {
        // With no API nothing runs and the window stays open without a message.
        if (_service.Api is not { } api) return false;
        // Busy disables the commands until the finally block clears it, on success as well as
        // failure.
        Busy = true;
        try
        {
            await Task.Run(() => work(api));
            return true;
        }
        catch (ConcurrencyException c)
        {
            // A version conflict is a warning; the form stays open for the user to retry or
            // cancel.
            Info.Show(InfoBarSeverity.Warning, L.T("calendar.editor.conflict"), c.Message);
            return false;
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
        {
            // Other listed failures show as errors with the exception message; exception types
            // outside this list propagate.
            Info.Show(InfoBarSeverity.Error, L.T("calendar.editor.saveFailed"), e.Message);
            return false;
        }
        finally { Busy = false; }
    }
}
