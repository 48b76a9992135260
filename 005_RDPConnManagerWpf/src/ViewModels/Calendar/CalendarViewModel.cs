using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calendar;
using RDPConnManager.Wpf.Views.Calendar;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// <summary>Full calendar window: navigation, view modes, calendars, editing, undo, sharing.</summary>
public sealed class CalendarViewModel : WindowViewModel
{
    public CalendarViewModel(CalendarService service, IMainHost host,
        DateTime? focus = null, bool startWithDialogs = true)
    {
        Service = service;
        _host = host;
        _mode = CalendarPeriods.Parse(WpfSettings.Current.CalendarView);
        _anchor = (focus ?? service.LocalNow).Date;
        _miniMonth = new DateTime(_anchor.Year, _anchor.Month, 1);

        PrevCommand = new RelayCommand(() => Navigate(-1));
        NextCommand = new RelayCommand(() => Navigate(1));
        TodayCommand = new RelayCommand(GoToday);
        SetViewCommand = new RelayCommand<string>(name => Mode = CalendarPeriods.Parse(name));
        GoToDateCommand = new RelayCommand<CalendarMiniDay>(d => GoTo(d.Date));
        OpenDayCommand = new RelayCommand<CalendarMonthCell>(c => { Anchor = c.Date; Mode = CalendarViewMode.Day; });
        MiniPrevCommand = new RelayCommand(() => MiniMonth = MiniMonth.AddMonths(-1));
        MiniNextCommand = new RelayCommand(() => MiniMonth = MiniMonth.AddMonths(1));
        NewEventCommand = new RelayCommand(NewEvent, () => WritableCalendars.Count > 0);
        RefreshCommand = new RelayCommand(() => _ = ReloadAsync(true));
        ManageCommand = new RelayCommand(Manage);
        OpenEventCommand = new RelayCommand<CalendarAgendaRow>(r => { Selected = r.Occurrence; OpenEvent(r.Occurrence); });
        QuickSaveCommand = new RelayCommand(() => _ = QuickSaveAsync(), () => _quickTitle.Trim().Length > 0 && _quickCalendar != null);
        QuickMoreCommand = new RelayCommand(QuickMore);
        QuickCloseCommand = new RelayCommand(() => QuickOpen = false);
        InitActions(startWithDialogs);

        Service.Changed += OnServiceChanged;
        Service.VisibilityChanged += OnVisibilityChanged;
        Service.MeetingsChanged += OnMeetingsChanged;
        RebuildToggles();

        if (startWithDialogs)
        {
            // Half-minute clock: keeps the now indicator right.
            _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _clock.Tick += (_, _) => NowTick?.Invoke();
        }
    }

    /// <summary>The commands that need no window, and the snack's own timeout when timers are wanted.</summary>
    private void InitActions(bool timers)
    {
        DeleteSelectedCommand = new RelayCommand(
            () => _ = DeleteAsync(_selected), () => _selected != null && CanDelete(_selected));
        OpenSelectedCommand = new RelayCommand(() => { if (_selected != null) OpenEvent(_selected); }, () => _selected != null);
        UndoCommand = new RelayCommand(() => _ = UndoAsync(), () => _undo != null);
        DeleteCommand = new RelayCommand<CalendarOccurrence>(o => _ = DeleteAsync(o), o => o != null && CanDelete(o));
        OpenCommand = new RelayCommand<CalendarOccurrence>(o => { Selected = o; OpenEvent(o); });
        JoinCommand = new RelayCommand<CalendarOccurrence>(o => _ = JoinAsync(o), o => o != null && CanJoin(o));
        NewMeetingNowCommand = new RelayCommand(
            () => CalendarMeetings.StartNow(Dialogs.Owner), () => CanStartMeetingNow);
        ClearCalendarCommand = new RelayCommand<CalendarToggle>(t => _ = ClearCalendarAsync(t.Calendar), t => t != null && CanClear(t.Calendar));
        ShowOnlyCommand = new RelayCommand<CalendarToggle>(ShowOnly);
        ShowAllCommand = new RelayCommand(ShowAll);
        CloseSnackCommand = new RelayCommand(() => Snack = null);
        // Without timers (windowless use) the snack stays until closed or replaced.
        if (!timers) return;

        _snackTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // The snack times out by clearing only the text; the undo entry stays and Ctrl+Z keeps
        // working after the line is gone.
        _snackTimer.Tick += (_, _) => { _snackTimer.Stop(); Snack = null; };
    }
    public ICommand DeleteSelectedCommand { get; private set; }
    public ICommand OpenSelectedCommand { get; private set; }
    public ICommand UndoCommand { get; private set; }
    public ICommand DeleteCommand { get; private set; }
    public ICommand OpenCommand { get; private set; }
    public ICommand JoinCommand { get; private set; }
    public ICommand NewMeetingNowCommand { get; private set; }
    public ICommand ClearCalendarCommand { get; private set; }
    public ICommand ShowOnlyCommand { get; private set; }
    public ICommand ShowAllCommand { get; private set; }
    public ICommand CloseSnackCommand { get; private set; }

    public ICommand PrevCommand { get; }
    public ICommand NextCommand { get; }
    public ICommand TodayCommand { get; }
    public ICommand SetViewCommand { get; }
    public ICommand GoToDateCommand { get; }
    public ICommand OpenDayCommand { get; }
    public ICommand MiniPrevCommand { get; }
    public ICommand MiniNextCommand { get; }
    public ICommand NewEventCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ManageCommand { get; }
    public ICommand OpenEventCommand { get; }
    public ICommand QuickSaveCommand { get; }
    public ICommand QuickMoreCommand { get; }
    public ICommand QuickCloseCommand { get; }

    private CalendarOccurrence? _selected;
    private (string, Action<ICalendarApi>)? _undo;
    private string? _snack;
    private DispatcherTimer? _snackTimer;

    /// <summary>The occurrence the detail line, the toolbar and Delete act on - the full window's
    /// "selected" thing on every view (right-clicking an agenda row selects it too). Cleared when a
    /// reload drops it: it never names a loaded occurrence, or one that is still there but on a
    /// calendar that is now switched off.</summary>
    public CalendarOccurrence? Selected
    {
        get => _selected;
        set
        {
            // Compared by reference so a reload that swaps in a fresh copy through KeepSelection
            // does not fire SelectionChanged.
            if (ReferenceEquals(_selected, value)) return;
            _selected = value;
            OnPropertyChanged();
            RelayCommand.Refresh();
            SelectionChanged?.Invoke();
        }
    }

    public event Action? SelectionChanged;

    public bool IsSelected(CalendarOccurrence o)
        => _selected != null && _selected.Event.Id == o.Event.Id && _selected.Key == o.Key;

    /// <summary>Re-match <see cref="Selected"/> with a freshly loaded copy (it is part of the
    /// <see cref="ReloadAsync"/> contract) or drop it.</summary>
    private void KeepSelection()
    {
        if (_selected == null) return;
        // Occurrences are matched by event id and occurrence key, not by reference, because a
        // reload creates new objects for the same occurrence.
        var kept = _all.FirstOrDefault(o => o.Event.Id == _selected.Event.Id && o.Key == _selected.Key);
        // A selection on a calendar switched off is dropped as well, so Delete never acts on an
        // event that is not shown.
        if (kept == null || !Service.IsVisible(kept.Event.CalendarId))
            Selected = null;
        else
            _selected = kept;
    }

    /// <summary>Whether <see cref="DeleteAsync"/> would do anything - the same tests it runs first.</summary>
    public bool CanDelete(CalendarOccurrence o)
        => CanModify(o) && !CalendarConnections.IsSession(o.Event) && !CalendarConnections.IsSummary(o.Event);

    /// <summary>Delete an occurrence: one event, one series, or one occurrence of a series.</summary>
    public async Task<bool> DeleteAsync(CalendarOccurrence? o)
    {
        if (o == null || !CanDelete(o)) return false;
        var ev = o.Event;
        if (ev.IsRecurring)
        {
            var choice = Dialogs.Choose(WindowTitle, L.T("calendar.series.deleteHeading"),
                L.F("calendar.series.deleteText", ("title", ev.Title)), DialogKind.Question,
                [L.T("calendar.series.onlyThis"), L.T("calendar.series.all"), L.T("common.cancel")], 0, 2);
            switch (choice)
            {
                // Deleting one occurrence of a series saves the series with this occurrence's key
                // added to its exclusions; the event itself remains.
                case 0: // only this occurrence → add an EXDATE
                    var detached = ev.Clone();
                    detached.ExDates = [.. detached.ExDates, o.Key];
                    // A failed save stops here without an undo entry; the saved series, with the
                    // version its save produced, is what the undo puts back.
                    if (await SaveEventAsync(detached) is not { } saved) return false;
                    ev = saved;
                    break;
                case 1: // the whole series
                    var api = Service.Api ?? throw new InvalidOperationException(L.T("calendar.errors.disabled"));
                    await Task.Run(() => api.DeleteCalendarEvent(ev.Id));
                    _dirty = true; await ReloadAsync(); Service.RefreshAsync(true);
                    break;
                default:
                    // Any other choice, including a dismissed dialog, cancels without a delete and
                    // without an undo entry.
                    return false;
            }
        }
        else
        {
            var api = Service.Api ?? throw new InvalidOperationException(L.T("calendar.errors.disabled"));
            await Task.Run(() => api.DeleteCalendarEvent(ev.Id));
            _dirty = true; await ReloadAsync(); Service.RefreshAsync(true);
        }

        // Undo: a single event can come straight back; a series re-includes the EXDATE first.
        var original = ev.Clone();
        var key = o.Key;
        SetUndo(L.F("calendar.window.deleted", ("title", ev.Title)), api =>
        {
            var keep = original.Clone();
            // Removing the key is harmless for a single event or a whole-series delete, where the
            // key was never in the list; for the only-this case it re-includes the occurrence.
            keep.ExDates = keep.ExDates.Where(d => d != key).ToList();
            api.SaveCalendarEvent(keep);
        });
        return true;
    }

    // ── snack and undo ──────────────────────────────────────────────────────

    /// <summary>The snack line at the bottom: what just happened, undoable while it shows.</summary>
    public string? Snack { get => _snack; private set { if (!Set(ref _snack, value)) return; OnPropertyChanged(nameof(HasSnack)); if (value == null) _snackTimer?.Stop(); } }
    public bool HasSnack => _snack != null;
    public bool CanUndo => _undo != null;

    private void SetUndo(string text, Action<ICalendarApi> work)
    {
        // Only one undo is kept; a new action replaces the previous one, which can no longer be
        // undone.
        _undo = (text, work);
        Snack = text;
        // Stop then Start restarts the 10-second timeout, so each new action gets its full time on
        // screen.
        _snackTimer?.Stop();
        _snackTimer?.Start();
        OnPropertyChanged(nameof(CanUndo));
        RelayCommand.Refresh();
    }

    /// <summary>Run the last grid action backwards. The snack and the stack are dropped first - an
    /// undo that failed is not undone again - and the calendar is reloaded whatever the outcome:
    /// the part of the action that succeeded still happened.</summary>
    public async Task<bool> UndoAsync()
    {
        // With no pending undo or no API the call does nothing and keeps the snack as it is.
        if (_undo is not { } undo || Service.Api is not { } api) return false;
        // The entry is cleared before the work runs, so a second Ctrl+Z during a slow or failed
        // undo cannot run it again.
        _undo = null;
        Snack = null;
        OnPropertyChanged(nameof(CanUndo));
        RelayCommand.Refresh();
        try { await Task.Run(() => undo.Item2(api)); return true; }
        catch (ConcurrencyException ex)
        {
            Dialogs.Warning(ex.Message, L.T("calendar.window.undoFailed")); return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
        {
            Dialogs.Error(L.T("calendar.window.undoFailed"), ex); return false;
        }
        finally { _dirty = true; await ReloadAsync(); Service.RefreshAsync(true); }
    }

    /// <summary>A tap on an event that cannot change the calendar says so instead of failing quietly.</summary>
    public void ShowReadOnlyHint(CalendarOccurrence o)
        => Info.Show(InfoBarSeverity.Informational, message: L.F("calendar.window.readOnlyDrag", ("title", o.Event.Title)));

    /// <summary>Meeting interactions the grid reads synchronously: the occurrence's link state
    /// and whether Join would do anything at all right now.</summary>
    public CalendarMeetingState? MeetingOf(CalendarOccurrence o) => Service.MeetingOf(o);
    public bool CanJoin(CalendarOccurrence o)
        => o.Event.Meeting && Service.SupportsMeetings
            && (MeetingOf(o) != null || CalendarMeetings.JoinWindowOpen(o, Service.UtcNow, CanModify(o)));

    /// <summary>Whether the toolbar's "meeting now" can act at all.</summary>
    public bool CanStartMeetingNow => Service.SupportsMeetings && CalendarMeetings.CanStartNow;

    /// <summary>Join the occurrence's meeting.</summary>
    public async Task<bool> JoinAsync(CalendarOccurrence? o)
        => o != null && await CalendarMeetings.JoinAsync(o.Event.Id, o.Key, Dialogs);

    /// <summary>A meeting's lifecycle changed: refresh the buttons and redraw.</summary>
    private void OnMeetingsChanged()
    {
        RelayCommand.Refresh();
        Relayout();
    }

    /// <summary>Whether Clear calendar applies: the instance supports it, the calendar is one the
    /// user writes to, and it is not an automatic one.</summary>
    public bool CanClear(CalendarInfo calendar)
        => Service.SupportsClear && calendar.CanWrite && !calendar.IsAutomatic;

    /// <summary>
    /// Delete every event of the calendar at once. There is deliberately no undo: the deletes are
    /// already gone when this returns. The dialog says so before anything is removed.
    /// </summary>
    public async Task<bool> ClearCalendarAsync(CalendarInfo calendar)
    {
        var deleted = await CalendarClear.RunAsync(Dialogs, Service, calendar);
        // A null count means the dialog was cancelled or nothing ran, and the window is left
        // untouched.
        if (deleted is not { } count) return false;
        // Clearing a calendar drops any pending undo, since an older undo could save events back
        // into the emptied calendar.
        _undo = null;
        Snack = null;
        Selected = null;
        OnPropertyChanged(nameof(CanUndo));
        _dirty = true;
        await ReloadAsync();
        Service.RefreshAsync(true);
        Info.Show(InfoBarSeverity.Success,
            message: L.N("calendar.clear.done", count, ("name", calendar.DisplayName)));
        return true;
    }

    private void ShowOnly(CalendarToggle? only)
    {
        if (only == null) return;
        // Copied to a list first: SetVisible raises VisibilityChanged, which refreshes the toggles
        // while they are being walked.
        foreach (var t in Toggles.Concat(PeopleToggles).ToList())
            Service.SetVisible(t.Calendar.Id, t.Calendar.Id == only.Calendar.Id);
    }

    private void ShowAll()
    {
        // "Show all" means the calendars. Connections is opt-in from its own toggle, so it stays
        // out of a blanket "show everything".
        foreach (var t in Toggles.ToList())
            if (t.Calendar.Kind != "auto.connections") Service.SetVisible(t.Calendar.Id, true);
    }

    // ── data ────────────────────────────────────────────────────────────────
    private List<CalendarOccurrence> _all = [];
    private bool _dirty = true;
    private string _status = "";
    private string _quickTitle = "";
    public ObservableCollection<CalendarToggle> Toggles { get; } = [];
    public ObservableCollection<CalendarToggle> PeopleToggles { get; } = [];
    public InfoBarState Info { get; } = new();
    public IReadOnlyList<CalendarDayColumn> Days { get; private set; } = [];
    public IReadOnlyList<TimedBlock> Blocks { get; private set; } = [];
    public IReadOnlyList<WeekBar> AllDayBars { get; private set; } = [];
    public IReadOnlyList<CalendarWeekRow> Weeks { get; private set; } = [];
    /// <summary>The seven weekday names of the grid header, recomputed on every relayout so a
    /// culture switch reaches the window the same way as everything else.</summary>
    public IReadOnlyList<string> WeekdayNames { get; private set; } = [];
    /// <summary>Lanes a month week shows; bars beyond them count as hidden in their cells.</summary>
    public int MonthLanes { get; set; } = 4;
    public IReadOnlyList<CalendarAgendaDay> Agenda { get; private set; } = [];
    public ObservableCollection<CalendarChoice<string>> ConnectionUsers { get; } = [];
    public event Action? LayoutChanged;

    // ── state ───────────────────────────────────────────────────────────────
    private readonly IMainHost _host;
    private readonly DispatcherTimer? _clock;
    private CalendarViewMode _mode;
    private DateTime _anchor;
    private DateTime _miniMonth;
    private (DateTime From, DateTime To) _loaded;
    private bool _loading;
    private int _loadGeneration;
    private bool _loadErrorShown;
    private bool _quickOpen;
    private DateTime _quickStart;
    private DateTime _quickEnd;
    private bool _quickAllDay;
    private CalendarInfo? _quickCalendar;
    private CalendarChoice<string>? _connectionUser;
    private bool _connectionUsersLoaded;
    private string? _pendingNode;
    public bool IsLoading { get => _loading; private set => Set(ref _loading, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public event Action? NowTick;

    public CalendarViewMode Mode
    {
        get => _mode;
        // The view mode is saved to settings on every change, so the window reopens in the last
        // view.
        set { if (!Set(ref _mode, value)) return; WpfSettings.Current.CalendarView = CalendarPeriods.Name(value); WpfSettings.Current.Save(); OnPeriodChanged(); }
    }
    public DateTime Anchor
    {
        get => _anchor;
        // Only the date part is stored, so setting a time of day on the same date raises no
        // change.
        set { if (!Set(ref _anchor, value.Date)) return; OnPeriodChanged(); }
    }
    public bool IsDay => _mode == CalendarViewMode.Day;
    public bool IsWeek => _mode == CalendarViewMode.Week;
    public bool IsTwoWeeks => _mode == CalendarViewMode.TwoWeeks;
    public bool IsMonth => _mode == CalendarViewMode.Month;
    public bool IsAgenda => _mode == CalendarViewMode.Agenda;
    public bool IsTimeGrid => _mode is CalendarViewMode.Day or CalendarViewMode.Week;
    public bool IsMonthGrid => _mode is CalendarViewMode.Month or CalendarViewMode.TwoWeeks;
    public (DateTime From, DateTime To) Range => CalendarPeriods.Range(_mode, _anchor);
    public string PeriodTitle => CalendarPeriods.Title(_mode, _anchor, L.Culture);
    public DateTime Today => Service.LocalNow.Date;
    public bool IsShowingToday { get { var (a, b) = Range; return a <= Today && Today < b; } }
    public CalendarService Service { get; }
    public string WindowTitle => L.T("calendar.window.title");

    public void Navigate(int direction) => Anchor = CalendarPeriods.Step(_mode, _anchor, direction);
    public void GoToday() => Anchor = Today;
    public void GoTo(DateTime date) { Anchor = date; MiniMonth = new DateTime(date.Year, date.Month, 1); }
    private void OnPeriodChanged()
    {
        foreach (var p in new[] { nameof(IsDay), nameof(IsWeek), nameof(IsTwoWeeks), nameof(IsMonth), nameof(IsAgenda),
                                  nameof(IsTimeGrid), nameof(IsMonthGrid), nameof(PeriodTitle), nameof(IsShowingToday) })
            OnPropertyChanged(p);
        // The mini month follows the anchor once the anchor leaves it (not in the agenda).
        if (_miniMonth > _anchor || _anchor >= _miniMonth.AddMonths(1))
            if (_mode != CalendarViewMode.Agenda) MiniMonth = _anchor;
        // A period change closes the quick-add form, whose slot may no longer be on screen.
        QuickOpen = false;
        var (f, t) = Range;
        // Inside the loaded window a period change is only a layout change.
        if (_dirty || f < _loaded.From || t > _loaded.To) _ = ReloadAsync();
        else Relayout();
    }

    // ── mini month ──────────────────────────────────────────────────────────
    public bool HasPeople => PeopleToggles.Count > 0;
    public IReadOnlyList<CalendarInfo> WritableCalendars => Service.Calendars.Where(c => c.CanWrite).ToList();
    public bool CanManageShared => Service.CanManage;

    public DateTime MiniMonth
    {
        get => _miniMonth;
        set { if (!Set(ref _miniMonth, new DateTime(value.Year, value.Month, 1))) return; OnPropertyChanged(nameof(MiniTitle)); OnPropertyChanged(nameof(MiniDays)); }
    }
    public string MiniTitle => CalendarPeriods.Capitalize(_miniMonth.ToString(L.Culture.DateTimeFormat.YearMonthPattern, L.Culture), L.Culture);
    public IReadOnlyList<string> MiniWeekdays
        => Enumerable.Range(0, 7).Select(i => L.Culture.DateTimeFormat.GetShortestDayName((DayOfWeek)((i + 1) % 7))).ToList();

    /// <summary>The 6×7 mini grid with marks for busy days (events are already loaded for the range).</summary>
    public IReadOnlyList<CalendarMiniDay> MiniDays
    {
        get
        {
            // The mini grid starts on the Monday on or before the 1st and always shows 42 days,
            // six full weeks.
            var start = CalendarTime.WeekStart(_miniMonth, DayOfWeek.Monday);
            // In month view the highlight is the anchor's calendar month rather than Range, whose
            // weeks spill into the months either side.
            var (from, to) = _mode == CalendarViewMode.Month
                ? (new DateTime(_anchor.Year, _anchor.Month, 1), new DateTime(_anchor.Year, _anchor.Month, 1).AddMonths(1))
                : Range;
            var busy = _all.Where(o => Service.IsVisible(o.Event.CalendarId))
                .SelectMany(DaysOf).ToHashSet();
            return Enumerable.Range(0, 42).Select(i => start.AddDays(i))
                .Select(d => new CalendarMiniDay(d, d.Day.ToString(L.Culture), d == Today,
                    d.Month != _miniMonth.Month, d >= from && d < to, busy.Contains(d))).ToList();
        }
    }

    private static IEnumerable<DateTime> DaysOf(CalendarOccurrence o)
    {
        // A midnight end is exclusive.
        var last = o.End > o.Start && o.End.TimeOfDay == TimeSpan.Zero ? o.End.Date.AddDays(-1) : o.End.Date;
        // Capped at 63 days from the start, so a very long event marks at most about two months of
        // the mini grid.
        for (var d = o.Start.Date; d <= last && d <= o.Start.Date.AddDays(62); d = d.AddDays(1))
            yield return d;
    }

    // ── calendars ───────────────────────────────────────────────────────────
    private void RebuildToggles()
    {
        Toggles.Clear(); PeopleToggles.Clear();
        foreach (var c in Service.Calendars) (c.IsOtherPerson ? PeopleToggles : Toggles).Add(new CalendarToggle(this, c));
        // The connection log is a layer, not one of the user's calendars: it gets its own row,
        // and only once the layer is on.
        if (Service.ConnectionLogOn && Service.Calendar("auto.connections") is { } connections)
            Toggles.Add(new CalendarToggle(this, connections));
        OnPropertyChanged(nameof(HasPeople));
        OnPropertyChanged(nameof(ShowConnectionUsers));
        OnPropertyChanged(nameof(WritableCalendars));
        OnPropertyChanged(nameof(CanManageShared));
        OnPropertyChanged(nameof(HasCalendars));
        OnPropertyChanged(nameof(CanStartMeetingNow));
    }

    /// <summary>Whether any calendar row exists at all.</summary>
    public bool HasCalendars => Toggles.Count > 0;

    private void OnVisibilityChanged(string calendarId)
    {
        foreach (var t in Toggles.Concat(PeopleToggles)) t.Refresh();
        // The connection layer has its own feed, so turning it on or off needs a reload, while
        // other calendars are only filtered in the layout.
        if (calendarId == "auto.connections") ConnectionLayerChanged();
        else Relayout();
    }
    private void OnServiceChanged()
    {
        // The connection row is left out of the comparison because Service.Calendars does not hold
        // it; its presence is compared separately.
        var existing = Toggles.Where(t => t.Calendar.Kind != "auto.connections").Concat(PeopleToggles).ToList();
        // Toggles are rebuilt only when the calendar list, order, colour, name, write right or the
        // connection row differ; otherwise existing toggle objects are kept.
        if (existing.Count != Service.Calendars.Count ||
            Toggles.Any(t => t.Calendar.Kind == "auto.connections") != Service.ConnectionLogOn ||
            existing.Zip(Service.Calendars).Any(p => p.First.Calendar.Id != p.Second.Id ||
                p.First.Calendar.Color != p.Second.Color || p.First.Calendar.DisplayName != p.Second.DisplayName ||
                p.First.Calendar.CanWrite != p.Second.CanWrite))
            RebuildToggles();
        OnPropertyChanged(nameof(ShowConnectionUsers));
        // Any service change marks the data stale and reloads, even when the toggles stay.
        _dirty = true; _ = ReloadAsync();
    }

    // ── loading & grid data ─────────────────────────────────────────────────

    /// <summary>Occurrences currently shown (visibility applied).</summary>
    public IReadOnlyList<CalendarOccurrence> Visible => _all.Where(o => Service.IsVisible(o.Event.CalendarId)).ToList();

    /// <summary>Load occurrences for the visible range (recurrence already expanded by the server).</summary>
    public async Task ReloadAsync(bool force = false)
    {
        // The visible range plus one range either side.
        var (from, to) = Range;
        // The load window is the visible range widened by one range on each side, so a week of 7
        // days starting on the 10th loads from the 3rd to the 24th; stepping one period either way
        // then stays inside it and only relays out.
        var span = to - from;
        var loadFrom = from - span;
        var loadTo = to + span;
        // Generation guard: a period switch mid-load must not let a stale load land over the fresh one.
        var generation = ++_loadGeneration;
        IsLoading = true;
        try
        {
            if (force) await Service.RefreshAsync(true);
            var all = await Service.LoadRangeAsync(loadFrom, loadTo);
            // The connection layer, when on: one more feed. A failed read leaves the user's
            // calendars on screen and only warns.
            if (Service.ConnectionLogOn && Service.IsVisible("auto.connections"))
            {
                try
                {
                    all = [.. all, .. await Service.LoadConnectionLogAsync(loadFrom, loadTo, _connectionUser?.Value)];
                }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
                {
                    Info.Show(InfoBarSeverity.Warning, L.T("calendar.connections.loadFailed"), ex.Message);
                }
            }
            // Checked after both awaits: a newer reload started meanwhile owns the result, and
            // this one leaves everything as the newer one will set it.
            if (generation != _loadGeneration) return;
            _all = all;
            _loaded = (loadFrom, loadTo);
            _dirty = false;
            // Only an error this method showed itself is closed, so a warning from the connection
            // layer or another message is left open.
            if (_loadErrorShown) { _loadErrorShown = false; Info.IsOpen = false; }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
        {
            if (generation != _loadGeneration) return;
            Info.Show(InfoBarSeverity.Error, L.T("calendar.window.loadFailed"), ex.Message);
            _loadErrorShown = true;
        }
        finally { if (generation == _loadGeneration) IsLoading = false; }
        // Relayout runs even after a failed load, so the grid is redrawn from whatever _all still
        // holds and the selection is re-matched.
        Relayout();
    }

    /// <summary>Test/seed hook: inject occurrences directly.</summary>
    public void SetOccurrences(IEnumerable<CalendarOccurrence> occurrences, (DateTime From, DateTime To)? loaded = null)
    {
        _all = occurrences.ToList();
        // Without a given window almost the full date range counts as loaded; the upper bound
        // stays 400 days below DateTime.MaxValue so range arithmetic near it does not overflow.
        _loaded = loaded ?? (DateTime.MinValue, DateTime.MaxValue.AddDays(-400));
        _dirty = false;
        Relayout();
    }

    public int AllDayLanes { get; private set; }
    /// <summary>The agenda has no rows - an empty range, or none made visible - so the window says so
    /// in the middle of the list. Only when not loading: while it is, "no events" is not a fact.</summary>
    public bool AgendaEmpty => _mode == CalendarViewMode.Agenda && Agenda.Count == 0 && !IsLoading;

    /// <summary>Rebuild the visible grid from the loaded occurrences (also called on visibility changes).</summary>
    public void Relayout()
    {
        KeepSelection();
        var (from, to) = Range;
        var visible = _all.Where(o => Service.IsVisible(o.Event.CalendarId)
            && o.Start < to && (o.End > from || o.Start >= from)).ToList();
        var today = Today;
        WeekdayNames = Enumerable.Range(0, 7).Select(i =>
            L.Culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)((i + 1) % 7))).ToList();

        if (IsTimeGrid)
        {
            // Day or week view: one column per day of the range.
            var dayCount = (to - from).Days;
            Days = Enumerable.Range(0, dayCount).Select(i => from.AddDays(i)).Select(d => new CalendarDayColumn(d,
                L.Culture.DateTimeFormat.GetAbbreviatedDayName(d.DayOfWeek), d.Day.ToString(L.Culture),
                d == today, d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)).ToList();
            Blocks = CalendarLayout.LayoutDays(visible, from, dayCount);
            AllDayBars = CalendarLayout.LayoutWeek(visible, from, dayCount, CalendarLayout.IsAllDayRow);
            // Lanes are zero-based, so the highest lane plus one is the count of all-day rows;
            // none means zero.
            AllDayLanes = AllDayBars.Count == 0 ? 0 : AllDayBars.Max(b => b.Lane) + 1;
        }
        else if (IsMonthGrid)
        {
            // The month grids show connection sessions summarized; week and agenda keep every row.
            visible = CalendarConnections.Summarize(visible, Service.Zone);
            var rows = new List<CalendarWeekRow>();
            for (var weekStart = from; weekStart < to; weekStart = weekStart.AddDays(7))
            {
                var cells = Enumerable.Range(0, 7).Select(i => weekStart.AddDays(i)).Select(d => new CalendarMonthCell(d,
                    d == today, _mode == CalendarViewMode.Month && d.Month != _anchor.Month,
                    d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday)).ToList();
                var bars = CalendarLayout.LayoutWeek(visible, weekStart, 7);
                // Bars in lanes beyond MonthLanes are not drawn; each column they span gets one
                // more hidden count in its cell.
                foreach (var bar in bars.Where(b => b.Lane >= MonthLanes))
                    for (var c = bar.StartColumn; c < bar.StartColumn + bar.Span; c++)
                        cells[c].Hidden++;
                rows.Add(new CalendarWeekRow(weekStart, cells, bars));
            }
            Weeks = rows;
        }
        else
        {
            Agenda = BuildAgenda(visible, from, to);
        }
        OnPropertyChanged(nameof(Agenda));
        OnPropertyChanged(nameof(AgendaEmpty));
        OnPropertyChanged(nameof(MiniDays));
        OnPropertyChanged(nameof(IsShowingToday));
        var n = visible.Count;
        Status = L.N("calendar.window.count", n);
        LayoutChanged?.Invoke();
    }

    private List<CalendarAgendaDay> BuildAgenda(List<CalendarOccurrence> visible, DateTime from, DateTime to)
    {
        // Ongoing events are marked as of the time of the layout.
        var now = Service.UtcNow;
        var days = new List<CalendarAgendaDay>();
        for (var current = from; current < to; current = current.AddDays(1))
        {
            var currentDay = current;
            // An event that began before the range is listed only on the first day of the agenda,
            // if it is still running then; later days list only events starting on them.
            var rows = visible.Where(o => o.Start.Date == currentDay || (o.Start.Date < currentDay && currentDay == from && o.End > currentDay))
                .OrderByDescending(o => o.AllDay).ThenBy(o => o.Start).Select(o =>
                    new CalendarAgendaRow(o, CalendarText.Range(o), o.Event.Title, Details(o), BrushOf(o), o.IsActiveAt(now))).ToList();
            // Days without rows are left out, so the agenda has no empty day headers.
            if (rows.Count == 0) continue;
            var label = currentDay == Today ? L.T("calendar.text.today")
                : currentDay == Today.AddDays(1) ? L.T("calendar.text.tomorrow")
                : CalendarPeriods.Capitalize(currentDay.ToString("dddd", L.Culture), L.Culture);
            days.Add(new CalendarAgendaDay(currentDay, label, currentDay.ToString(
                L.Culture.DateTimeFormat.LongDatePattern.Replace("dddd", "").Trim(' ', ','), L.Culture), currentDay == Today, rows));
        }
        return days;
    }

    /// <summary>Secondary line of an agenda/detail row: calendar, (connection) node, lead of shared events.</summary>
    public string Details(CalendarOccurrence o)
    {
        var parts = new List<string>();
        if (Service.Calendar(o.Event.CalendarId) is { } cal) parts.Add(cal.DisplayName);
        if (NodeName(o.Event.NodeId) is { } node) parts.Add(node);
        if (Service.Calendar(o.Event.CalendarId)?.IsShared == true && !string.IsNullOrWhiteSpace(o.Event.LeadName))
            parts.Add(L.F("calendar.text.lead", ("who", o.Event.LeadName)));
        return string.Join("  ·  ", parts);
    }

    /// <summary>Path of a connection node, resolved when shown so the stored id survives renames
    /// and moves.</summary>
    public string? NodeName(string? nodeId)
    {
        // Null when there is no node id or the node is no longer in the tree; the path is looked
        // up each time, never stored.
        if (nodeId == null || _host?.Tree.Get(nodeId) is not { } n) return null;
        return _host.Tree.PathOf(n);
    }

    public Color ColorOf(CalendarOccurrence o)
        => CalendarText.ColorOf(Service.Calendar(o.Event.CalendarId)?.Color ?? "#4F7CFF");

    public Brush BrushOf(CalendarOccurrence o) => CalendarText.Brush(ColorOf(o));

    public string ToolTipOf(CalendarOccurrence o)
    {
        var parts = new List<string> { o.Event.Title, CalendarText.Range(o) };
        var details = Details(o);
        if (details.Length > 0) parts.Add(details);
        if (o.Event.IsRecurring) parts.Add(CalendarText.Recurrence(o.Event.Rule));
        if (!string.IsNullOrWhiteSpace(o.Event.Description))
            parts.Add(o.Event.Description.Length > 300 ? o.Event.Description[..300] + "…" : o.Event.Description);
        return string.Join("\n", parts);
    }

    /// <summary>
    /// An event whose calendar is not loaded counts as not writable.
    /// </summary>
    public bool CanModify(CalendarOccurrence o) => !o.Event.ReadOnly && (Service.Calendar(o.Event.CalendarId)?.CanWrite ?? false);

    // ── quick add ───────────────────────────────────────────────────────────

    /// <summary>An event being created from a slot click, step 1 of 2.</summary>
    public bool QuickOpen { get => _quickOpen; set => Set(ref _quickOpen, value); }

    /// <summary>What the user typed so far; the save command re-checks at once.</summary>
    public string QuickTitle { get => _quickTitle; set { if (Set(ref _quickTitle, value ?? "")) RelayCommand.Refresh(); } }

    /// <summary>Switching all-day keeps a sensible length: whole days, or one hour from 9:00.</summary>
    public bool QuickAllDay
    {
        get => _quickAllDay;
        set
        {
            if (!Set(ref _quickAllDay, value)) return;
            if (value)
            {
                // Turning all-day on keeps the end day if it is later than the start; otherwise
                // the event lasts one day, with an exclusive end.
                _quickStart = _quickStart.Date;
                _quickEnd = _quickEnd.Date <= _quickStart ? _quickStart.AddDays(1) : _quickEnd.Date;
            }
            else
            {
                // Turning all-day off always resets to 09:00–10:00 on the start day, dropping any
                // earlier times.
                _quickStart = _quickStart.Date.AddHours(9);
                _quickEnd = _quickStart.AddHours(1);
            }
            OnPropertyChanged(nameof(QuickWhen));
        }
    }

    public CalendarInfo? QuickCalendar { get => _quickCalendar; set { if (Set(ref _quickCalendar, value)) RelayCommand.Refresh(); } }
    public DateTime QuickStart => _quickStart;
    public DateTime QuickEnd => _quickEnd;
    public string QuickWhen
    {
        get
        {
            var day = CalendarPeriods.Capitalize(_quickStart.ToString(
                L.Culture.DateTimeFormat.LongDatePattern.Replace("yyyy", "").Trim(' ', ',', '.'), L.Culture), L.Culture);
            if (_quickAllDay)
            {
                // The all-day end is exclusive, so the last shown day is one before it; a one-day
                // event shows "all day" instead of a range.
                var until = _quickEnd.AddDays(-1);
                return until <= _quickStart ? $"{day}  ·  {L.T("calendar.text.allDay")}" : $"{day} – {CalendarText.ShortDate(until)}";
            }
            return $"{day}  ·  {CalendarText.Time(_quickStart)} – {CalendarText.Time(_quickEnd)}";
        }
    }

    public void BeginQuickAdd(DateTime start, DateTime end, bool allDay)
    {
        // No writable calendar means no quick add at all.
        if (WritableCalendars.Count == 0) return;
        _quickAllDay = allDay;
        _quickStart = start;
        // An empty or backwards slot becomes one day for all-day or one hour for timed.
        _quickEnd = end > start ? end : allDay ? start.Date.AddDays(1) : start.AddHours(1);
        QuickTitle = "";
        // The last calendar used is kept if it is still writable; else the first writable one.
        QuickCalendar = WritableCalendars.FirstOrDefault(c => c.Id == _quickCalendar?.Id) ?? WritableCalendars[0];
        OnPropertyChanged(nameof(QuickAllDay));
        OnPropertyChanged(nameof(QuickWhen));
        QuickOpen = true;
    }

    /// <summary>The event the quick form describes, with one 15-minute reminder for a timed event.</summary>
    private CalendarEvent QuickEvent() => new()
    {
        CalendarId = _quickCalendar?.Id ?? "personal",
        Title = _quickTitle.Trim(),
        AllDay = _quickAllDay,
        Start = CalendarTime.FormatLocal(_quickStart),
        End = CalendarTime.FormatLocal(_quickEnd),
        TimeZone = CalendarTime.LocalZoneId(),
        Reminders = _quickAllDay ? [] : [15],
    };

    private async Task QuickSaveAsync()
    {
        // Same test as the save command, repeated because the method can be reached after the
        // title or calendar changed.
        if (_quickTitle.Trim().Length == 0 || _quickCalendar == null) return;
        var ev = QuickEvent();
        QuickOpen = false;
        await SaveAsync(ev);
    }

    /// <summary>Step 2: the event is created without a save, then opened in the detail editor.</summary>
    public void QuickMore() { var ev = QuickEvent(); QuickOpen = false; OpenEditor(ev, null); }

    private void NewEvent()
    {
        var now = Service.LocalNow;
        // On today a new event starts at the next full hour, at latest 22:00, so its hour ends by
        // 23:00; on another day it starts at 09:00.
        var s = _anchor == Today ? now.Date.AddHours(Math.Min(22, now.Hour + 1)) : _anchor.AddHours(9);
        OpenEditor(new CalendarEvent
        {
            CalendarId = WritableCalendars.FirstOrDefault()?.Id ?? "personal",
            Start = CalendarTime.FormatLocal(s),
            End = CalendarTime.FormatLocal(s.AddHours(1)),
            TimeZone = CalendarTime.LocalZoneId(),
            // A new event starts with one 15-minute reminder.
            Reminders = [15],
        }, null);
    }

    /// <summary>A new event bound to a connection node (the node context menu entry).</summary>
    public void NewEventFor(ConnectionNode node)
    {
        _pendingNode = node.Id;
        NewEvent();
    }

    /// <summary>Open an occurrence for editing (series whole, or single occurrence - decided in edit).</summary>
    public void OpenEvent(CalendarOccurrence occurrence)
    {
        if (CalendarConnections.IsSummary(occurrence.Event))
        {
            // A summary has no event of its own: it opens its day.
            Anchor = occurrence.Start.Date;
            Mode = CalendarViewMode.Day;
            return;
        }
        if (CalendarConnections.IsSession(occurrence.Event)) { ShowSession(occurrence); return; }
        OpenEditor(occurrence.Event.Clone(), occurrence);
    }

    /// <summary>
    /// A connection session has no editor: it says what happened and offers the two things that
    /// can be done about it - connect again, or read the history.
    /// </summary>
    private void ShowSession(CalendarOccurrence occurrence)
    {
        var node = occurrence.Event.NodeId is { } id ? _host?.Tree.Get(id) : null;
        var detail = CalendarText.Range(occurrence) + "\n" + occurrence.Event.Description
            + (node is { } ? "\n" + _host!.Tree.PathOf(node) : "");
        // A removed destination has nothing to connect to and nothing to read.
        string[] actions = node is { }
            ? [L.T("calendar.connections.connect"), L.T("calendar.connections.history"), L.T("common.close")]
            : [L.T("common.close")];
        var choice = Dialogs.Choose(L.T("calendar.names.connections"), occurrence.Event.Title,
            detail, DialogKind.Info, actions, actions.Length - 1, actions.Length - 1);
        if (node is null) return;
        if (choice == 0 && !node.IsFolder) _host!.Connect(node);
        else if (choice == 1) _host!.ShowNodeHistory(node);
    }

    /// <summary>
    /// The "Show connections of" picker is visible at all: the layer is on and shown, and the user
    /// may manage the instance.
    /// </summary>
    public bool ShowConnectionUsers => Service.ConnectionLogOn && Service.CanManage && Service.IsVisible("auto.connections");

    public CalendarChoice<string>? ConnectionUser
    {
        get => _connectionUser;
        set { if (Set(ref _connectionUser, value)) { _dirty = true; _ = ReloadAsync(); } }
    }

    /// <summary>The layer was switched on, off, or its scope changed: draw it again.</summary>
    public void ConnectionLayerChanged()
    {
        OnPropertyChanged(nameof(ShowConnectionUsers));
        // Populated the first time somebody actually asks for this layer.
        if (ShowConnectionUsers) _ = LoadConnectionUsersAsync();
        _dirty = true; _ = ReloadAsync();
    }

    /// <summary>The picker's people: "me", "everybody", and the active instance users by id.</summary>
    private async Task LoadConnectionUsersAsync()
    {
        if (_connectionUsersLoaded || Service.Api is not { } api) return;
        _connectionUsersLoaded = true;
        ConnectionUsers.Clear();
        ConnectionUsers.Add(new CalendarChoice<string>(null, L.T("calendar.connections.me")));
        ConnectionUsers.Add(new CalendarChoice<string>("*", L.T("calendar.connections.everybody")));
        _connectionUser = ConnectionUsers[0];
        OnPropertyChanged(nameof(ConnectionUser));
        try
        {
            var users = await Task.Run(api.GetUsers);
            foreach (var user in users.Where(u => u.IsActive).OrderBy(u => u.DisplayName ?? u.Login, StringComparer.CurrentCultureIgnoreCase))
                ConnectionUsers.Add(new CalendarChoice<string>(user.Id, user.Label));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException) { } // the extra entries are a convenience, not the layer
    }

    private void OpenEditor(CalendarEvent ev, CalendarOccurrence? occurrence)
    {
        // The pending node goes only to a new event (version 0), and only if it has no node yet;
        // it is cleared once used.
        if (_pendingNode != null && ev.Version == 0) { ev.NodeId ??= _pendingNode; _pendingNode = null; }
        var vm = new CalendarEventEditorViewModel(Service, _host, ev, occurrence);
        LastEditor = vm; // test seam: a test drives the returned editor, the reload it needs is its own step
        // Only a confirmed dialog reloads; a cancelled one changes nothing.
        if (Dialogs.ShowDialog(new CalendarEventWindow(vm)) == true)
        {
            _dirty = true;
            _ = ReloadAsync();
            Service.RefreshAsync(true);
        }
    }

    internal CalendarEventEditorViewModel? LastEditor { get; private set; }

    /// <summary>Save an edited/new event (drag/resize path). Returns false on validation or error.</summary>
    public async Task<bool> SaveAsync(CalendarEvent ev) => await SaveEventAsync(ev) != null;

    private async Task<CalendarEvent?> SaveEventAsync(CalendarEvent ev)
    {
        // A validation error shows a warning and returns before any save or reload.
        if (ev.Normalize() is { } error) { Dialogs.Warning(L.T(error), WindowTitle); return null; }
        CalendarEvent? saved = null;
        try
        {
            var api = Service.Api ?? throw new InvalidOperationException(L.T("calendar.errors.disabled"));
            saved = await Task.Run(() => api.SaveCalendarEvent(ev));
        }
        catch (ConcurrencyException ex) { Dialogs.Warning(ex.Message, WindowTitle); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException) { Dialogs.Error(L.T("calendar.editor.saveFailed"), ex); }
        // The reload runs after failures too, so a concurrency conflict shows the server's current
        // copy.
        _dirty = true;
        await ReloadAsync();
        Service.RefreshAsync(true);
        return saved;
    }

    // ── move / undo ─────────────────────────────────────────────────────────

    /// <summary>Move/resize an occurrence (single events directly; a series asks first).</summary>
    public async Task<bool> MoveAsync(CalendarOccurrence occurrence, DateTime newStart, DateTime newEnd)
    {
        // Revoked while the drag was running: refuse instead of writing, and repeat the hint.
        if (!CanModify(occurrence)) { ShowReadOnlyHint(occurrence); Relayout(); return false; }
        // An unchanged drop or a backwards range is refused; Relayout puts the dragged block back.
        if (newStart == occurrence.Start && newEnd == occurrence.End) { Relayout(); return false; }
        if (newEnd < newStart) { Relayout(); return false; }

        var ev = occurrence.Event.Clone();
        var zone = CalendarTime.Find(ev.TimeZone);
        if (ev.IsRecurring)
        {
            var choice = Dialogs.Choose(WindowTitle, L.T("calendar.series.moveHeading"),
                L.F("calendar.series.moveText", ("title", ev.Title)), DialogKind.Question,
                [L.T("calendar.series.onlyThis"), L.T("calendar.series.all"), L.T("common.cancel")], 0, 2);
            // A dismissed dialog (negative choice) counts as cancel.
            if (choice is < 0 or 2) { Relayout(); return false; }
            if (choice == 0) return await DetachAsync(occurrence, newStart, newEnd);

            // Start and end shift separately so a resize changes the length of every occurrence;
            // the shifts are applied to the series' own start and end.
            var shift0 = newStart - occurrence.Start;
            var shift1 = newEnd - occurrence.End;
            ev.Start = CalendarTime.FormatLocal(ev.StartLocal!.Value + shift0);
            ev.End = CalendarTime.FormatLocal(ev.EndLocal!.Value + shift1);
            var beforeSeries = occurrence;
            var savedMove = await SaveEventAsync(ev);
            return RememberMove(beforeSeries, savedMove);
        }

        if (ev.AllDay)
        {
            ev.Start = CalendarTime.FormatLocal(newStart.Date);
            // All-day moves are whole days, with at least one day between start and exclusive end.
            ev.End = CalendarTime.FormatLocal(newEnd.Date > newStart.Date ? newEnd.Date : newStart.Date.AddDays(1));
        }
        else
        {
            // Written in the event's own zone.
            ev.Start = CalendarTime.FormatLocal(CalendarTime.FromUtc(CalendarTime.ToUtc(newStart, Service.Zone), zone));
            ev.End = CalendarTime.FormatLocal(CalendarTime.FromUtc(CalendarTime.ToUtc(newEnd, Service.Zone), zone));
        }
        var before = occurrence;
        var movedAt = await SaveEventAsync(ev);
        return RememberMove(before, movedAt);
    }

    /// <summary>
    /// One occurrence of a series moved to another time: the dragged copy is saved as a standalone
    /// event and the occurrence at its original time is excluded (EXDATE) from the series. Ctrl+Z
    /// takes both back (removes the copy and drops the exclusion); a failed save stops the move.
    /// </summary>
    private async Task<bool> DetachAsync(CalendarOccurrence occurrence, DateTime newStart, DateTime newEnd)
    {
        // Series first, then the standalone copy.
        var series = occurrence.Event.Clone();
        series.ExDates = [.. series.ExDates, occurrence.Key];
        var single = occurrence.Event.Clone();
        // The copy is a new event: new id, version 0, no recurrence and no exclusions.
        single.Id = Guid.NewGuid().ToString();
        single.Version = 0;
        single.Recurrence = null;
        single.ExDates = [];
        var zone = CalendarTime.Find(single.TimeZone);
        single.Start = CalendarTime.FormatLocal(single.AllDay ? newStart.Date : CalendarTime.FromUtc(CalendarTime.ToUtc(newStart, Service.Zone), zone));
        single.End = CalendarTime.FormatLocal(single.AllDay ? newEnd.Date : CalendarTime.FromUtc(CalendarTime.ToUtc(newEnd, Service.Zone), zone));
        var savedSeries = await SaveEventAsync(series);
        if (savedSeries == null) return false;
        var savedSingle = await SaveEventAsync(single);
        // If the copy fails the series takes the occurrence back, on top of the version its save
        // produced, and no undo is recorded.
        if (savedSingle == null)
        {
            var back = savedSeries.Clone();
            back.ExDates = [.. back.ExDates.Where(d => d != occurrence.Key)];
            await SaveEventAsync(back);
            return false;
        }

        var key = occurrence.Key;
        SetUndo(L.F("calendar.window.moved", ("title", series.Title)), api =>
        {
            // Remove the copy, then re-include the occurrence in the series.
            api.DeleteCalendarEvent(savedSingle.Id);
            var keep = savedSeries.Clone();
            keep.ExDates = [.. keep.ExDates.Where(d => d != key)];
            api.SaveCalendarEvent(keep);
        });
        return true;
    }

    /// <summary>Record the previous placement of a successfully moved event for Ctrl+Z.</summary>
    private bool RememberMove(CalendarOccurrence occurrence, CalendarEvent? saved)
    {
        if (saved == null) return false;
        var original = occurrence.Event.Clone();
        // The undo restores the original placement on top of the revision the move produced.
        SetUndo(L.F("calendar.window.moved", ("title", original.Title)), api =>
        {
            var restore = original.Clone();
            // The restore carries the version the move produced, so a save made by someone else in
            // between makes it fail with a conflict instead of overwriting.
            restore.Version = saved.Version;
            api.SaveCalendarEvent(restore);
        });
        return true;
    }

    // ── shared calendars ────────────────────────────────────────────────────

    private void Manage()
    {
        var vm = new CalendarManageViewModel(Service);
        Dialogs.ShowDialog(new CalendarManageWindow(vm));
        Service.RefreshAsync(true);
    }

    // ── lifecycle ───────────────────────────────────────────────────────────
    public override void OnLoaded() { _clock?.Start(); if (ShowConnectionUsers) _ = LoadConnectionUsersAsync(); _ = ReloadAsync(); }
    public override void OnClosed()
    {
        // The service events are unhooked so the closed window is no longer reached or kept alive
        // by the service.
        _clock?.Stop(); _snackTimer?.Stop();
        Service.Changed -= OnServiceChanged;
        Service.VisibilityChanged -= OnVisibilityChanged;
        Service.MeetingsChanged -= OnMeetingsChanged;
    }
}
