/*
 * Caches a calendar server's calendars and the expanded occurrences of its events from yesterday
 * to UpcomingDays + 1 days ahead, and answers the next-events, work-on-a-node and due-reminder
 * queries from that cache. RefreshConfigAsync reads the server's calendar config first. Only when
 * that turns calendars on do RefreshAsync load calendars and events and RefreshMeetingsAsync load
 * active meetings. OnServerEvents turns pushed server events into those refreshes or into single
 * meeting updates. Visibility is split: hidden own calendars sit in a settings-backed store, while
 * shown calendars of other people live only in memory. Listeners hear of changes through Changed,
 * the static AnyChanged, MeetingsChanged and VisibilityChanged.
 */
using System.Net.Http;
using System.IO;
using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Wpf.Services.Calendar;

/// <summary>
/// Keeps the server's calendars and the events of the coming days for
/// reminders, the next-events list and current-work markers on
/// connections. Reloaded at most once a minute unless forced.
/// CheckReminders compares every occurrence against the window since the
/// last check, so one event firing at several times is tracked separately.
/// </summary>
public sealed class CalendarService
{
    /// <summary>
    /// The cache window runs over local dates from yesterday to UpcomingDays + 1 days after today;
    /// with today the 10th, that is the 9th up to the 41st day.
    /// </summary>
    public const int UpcomingDays = 30;
    readonly ICalendarApi _api;
    /// <summary>
    /// Every time check reads this clock, so a caller can pass a fixed clock instead of
    /// DateTime.UtcNow.
    /// </summary>
    readonly Func<DateTime> _utcNow;
    readonly TimeZoneInfo _zone;

    // reminder bookkeeping
    DateTime _lastReminderCheck;
    /// <summary>
    /// One entry per event, occurrence and reminder offset, so each reminder of each occurrence is
    /// reported once; nothing here ever removes entries.
    /// </summary>
    readonly HashSet<string> _fired = new(StringComparer.Ordinal); // event id | occurrence key | minutes
    /// <summary>
    /// _loading stops RefreshAsync calls from overlapping; _reloadPending remembers a forced
    /// refresh asked for during a load.
    /// </summary>
    bool _loading, _reloadPending;
    /// <summary>
    /// Keyed by MeetingId and holding only meetings that have not ended.
    /// </summary>
    readonly Dictionary<string, CalendarMeetingState> _meetings = new(StringComparer.Ordinal);

    public IReadOnlyList<CalendarInfo> Calendars { get; private set; }
        = Array.Empty<CalendarInfo>();
    public IReadOnlyList<CalendarOccurrence> Upcoming { get; private set; }
        = Array.Empty<CalendarOccurrence>();
    /// <summary>
    /// MinValue lets the first unforced RefreshAsync pass the one-minute throttle.
    /// </summary>
    DateTime _loadedAt = DateTime.MinValue;

    // hidden calendars are kept in the settings; other people's calendars
    // are shown only while this service lives
    Func<ICollection<string>> _hidden
        = () => WpfSettings.Current.CalendarHidden;
    /// <summary>
    /// Persists the hidden set after each change; UseHiddenStore replaces it with a no-op.
    /// </summary>
    Action _saveHidden = () => WpfSettings.Current.Save();
    /// <summary>
    /// Other people's calendars the user opted to show; they are lost when the service goes away.
    /// </summary>
    readonly HashSet<string> _shownPeople = new(StringComparer.Ordinal);

    public CalendarService(ICalendarApi api,
        Func<DateTime> clock = null, TimeZoneInfo zone = null)
    {
        _api = api;
        _utcNow = clock ?? (() => DateTime.UtcNow);
        _zone = zone ?? TimeZoneInfo.Local;
        // Starting the reminder window at construction means reminders due before the service
        // existed are never reported.
        _lastReminderCheck = _utcNow();
    }

    /// <summary>
    /// The live service, so anything showing a calendar can check whether
    /// it is turned on.
    /// </summary>
    public static CalendarService Current { get; set; }
    public static bool IsOnNow => Current?.IsOn == true;

    public ICalendarApi Api => _api;
    public TimeZoneInfo Zone => _zone;
    public DateTime UtcNow => _utcNow();
    public DateTime LocalNow => CalendarTime.FromUtc(_utcNow(), _zone);

    /// <summary>What the server turns on for this profile — null until
    /// loaded.</summary>
    public CalendarConfig Config { get; private set; }

    /// <summary>An API is set and the server enables calendars.</summary>
    public bool IsOn => _api is not null && Config?.Enabled == true;

    /// <summary>Whether the calendars may be managed from this client.</summary>
    public bool CanManage => Config?.CanManage == true;

    /// <summary>Whether the connection log is shown as a calendar — only
    /// when the server switches it on.</summary>
    public bool ConnectionLogOn => IsOn && Config?.ConnectionLog == true;

    /// <summary>Whether the server is new enough to clear calendars.</summary>
    public bool SupportsClear => IsOn && (AssumeNewServer ||
        Versions.ServerSupportsCalendarClear(_api?.ServerVersion));

    /// <summary>Whether meetings are switched on and the server is new
    /// enough to hold them.</summary>
    public bool SupportsMeetings => IsOn && Config?.Meetings == true &&
        (AssumeNewServer ||
        Versions.ServerSupportsMeetings(_api?.ServerVersion));

    /// <summary>
    /// Treats the server as new enough for every calendar feature without
    /// checking its version.
    /// </summary>
    public static bool AssumeNewServer { get; set; }

    public IReadOnlyCollection<CalendarMeetingState> ActiveMeetings => _meetings.Values;

    /// <summary>
    /// Returns null for events not flagged as meetings; otherwise looks up the key that
    /// CalendarMeetingState.Key builds from the event id and occurrence key.
    /// </summary>
    public CalendarMeetingState MeetingOf(CalendarOccurrence o) =>
        o.Event.Meeting && _meetings.TryGetValue(
            CalendarMeetingState.Key(o.Event.Id, o.Key), out var state)
            ? state : null;

    public event Action MeetingsChanged;

    public async Task RefreshMeetingsAsync()
    {
        if (!SupportsMeetings || _api is null) return;
        var api = _api;
        try
        {
            // The list is fetched on a worker thread and replaces the known meetings only after
            // the call succeeds, dropping ended ones.
            var meetings = await Task.Run(() => api.GetActiveMeetings());
            _meetings.Clear();
            foreach (var m in meetings.Where(m => !m.Ended))
                _meetings[m.MeetingId] = m;
            MeetingsChanged?.Invoke();
            AnyChanged?.Invoke();
        }
        catch (Exception e) when (e is InvalidOperationException
            or UnauthorizedAccessException or HttpRequestException
            or IOException or NotSupportedException)
        {
            // keep the meetings known so far
        }
    }

    /// <summary>
    /// An ended meeting, or one with nobody joined, is removed; any other state inserts or
    /// overwrites. Both events fire even when nothing changed.
    /// </summary>
    public void ApplyMeeting(CalendarMeetingState state)
    {
        if (state.Ended || state.JoinedIds.Count == 0)
            _meetings.Remove(state.MeetingId);
        else
            _meetings[state.MeetingId] = state;
        MeetingsChanged?.Invoke();
        AnyChanged?.Invoke();
    }

    public event Action Changed;
    public static event Action AnyChanged;

    void RaiseChanged()
    {
        Changed?.Invoke();
        AnyChanged?.Invoke();
    }

    public event Action<IReadOnlyList<CalendarReminder>> RemindersDue;

    /// <summary>
    /// The connection-log calendar is virtual and exists only while ConnectionLogOn; other ids are
    /// looked up in Calendars, giving null when none match.
    /// </summary>
    public CalendarInfo Calendar(string id)
    {
        if (id == "auto.connections")
            return ConnectionLogOn ? ConnectionsCalendar : null;
        return Calendars.FirstOrDefault(c => c.Id == id);
    }

    public async Task<List<CalendarOccurrence>> LoadConnectionLogAsync(
        DateTime fromLocal, DateTime toLocal, string userId)
    {
        if (!ConnectionLogOn || _api is null) return new();
        var api = _api;
        var fromUtc = CalendarTime.ToUtc(fromLocal, _zone);
        var toUtc = CalendarTime.ToUtc(toLocal, _zone);
        var sessions = await Task.Run(
            () => api.GetConnectionLog(fromUtc, toUtc, userId));
        // A userId of "*" is passed on as a flag to the conversion.
        return CalendarConnections.ToOccurrences(
            sessions, _zone, _utcNow(), userId == "*");
    }

    /// <summary>
    /// Swaps the settings-backed hidden set for the given collection and stops saving.
    /// </summary>
    public void UseHiddenStore(ICollection<string> hidden)
    {
        _hidden = () => hidden;
        _saveHidden = () => { };
    }

    public bool IsPersonCalendar(string calendarId) =>
        Calendars.FirstOrDefault(c => c.Id == calendarId)?.IsOtherPerson == true;

    public IReadOnlyCollection<string> ShownPeople => _shownPeople;

    public bool ViewsPeople => IsOn && Config?.People == true;

    /// <summary>
    /// A calendar of another person is visible only once opted in; every other id, including one
    /// absent from Calendars, is visible unless hidden.
    /// </summary>
    public bool IsVisible(string calendarId) =>
        IsPersonCalendar(calendarId)
            ? _shownPeople.Contains(calendarId)
            : !_hidden().Contains(calendarId);

    /// <summary>
    /// Returns without events when the state already matches. The person path raises
    /// VisibilityChanged, Changed and AnyChanged; the own-calendar path saves and raises
    /// VisibilityChanged and AnyChanged only.
    /// </summary>
    public void SetVisible(string calendarId, bool visible)
    {
        if (IsPersonCalendar(calendarId))
        {
            var changed = visible
                ? _shownPeople.Add(calendarId)
                : _shownPeople.Remove(calendarId);
            if (!changed) return;
            VisibilityChanged?.Invoke(calendarId);
            RaiseChanged();
            return;
        }
        var hidden = _hidden();
        // This holds when the calendar is already in the requested state.
        if (visible == !hidden.Contains(calendarId)) return;
        if (visible) hidden.Remove(calendarId);
        else hidden.Add(calendarId);
        _saveHidden();
        VisibilityChanged?.Invoke(calendarId);
        AnyChanged?.Invoke();
    }

    public event Action<string> VisibilityChanged;

    public async Task RefreshConfigAsync()
    {
        if (_api is null) return;
        var wasOn = IsOn;
        try
        {
            // A server too old for calendars yields a null Config, which turns the service off.
            Config = Versions.ServerSupportsCalendars(_api.ServerVersion)
                ? await Task.Run(() => _api.GetCalendarConfig())
                : null;
        }
        catch (InvalidOperationException e) when (ApiErrors.IsUnknownMethod(e))
        {
            // A server that does not know the config method is treated like one without calendars.
            Config = null;
        }
        catch (Exception e) when (e is InvalidOperationException
            or UnauthorizedAccessException or HttpRequestException
            or IOException)
        {
            // On transport or access failures the previous Config and cache stay as they were, and
            // no event fires.
            return;
        }
        if (IsOn)
        {
            await RefreshAsync(true);
            await RefreshMeetingsAsync();
        }
        else
        {
            Calendars = Array.Empty<CalendarInfo>();
            Upcoming = Array.Empty<CalendarOccurrence>();
        }
        // Raises when calendars switched on or off, or while off; when on, a successful load has
        // already raised through Apply.
        if (wasOn != IsOn || !IsOn) RaiseChanged();
    }

    public async Task RefreshAsync(bool force = false)
    {
        if (!IsOn || _api is null) return;
        // Unforced calls within a minute of the last load do nothing.
        if (!force && _utcNow() - _loadedAt < TimeSpan.FromMinutes(1)) return;
        if (_loading)
        {
            // An unforced call during a load is dropped, while a forced one is queued for after
            // it.
            _reloadPending |= force;
            return;
        }
        _loading = true;
        try
        {
            var today = LocalNow.Date;
            var from = CalendarTime.ToUtc(today.AddDays(-1), _zone);
            var to = CalendarTime.ToUtc(today.AddDays(UpcomingDays + 1), _zone);
            var api = _api;
            var people = ViewsPeople;
            // Both requests run in one worker task; with ViewsPeople the calendar list is
            // requested with true, which may add other people's calendars.
            var (calendars, events) = await Task.Run(() =>
                (people ? api.GetCalendars(true) : api.GetCalendars(),
                 api.GetCalendarEvents(from, to)));
            Apply(calendars, events);
        }
        catch (Exception e) when (e is InvalidOperationException
            or UnauthorizedAccessException or HttpRequestException
            or IOException)
        {
            // keep the last loaded events
        }
        finally
        {
            _loading = false;
        }
        // The queued forced refresh runs once, after _loading is cleared so it is not itself
        // queued.
        if (_reloadPending)
        {
            _reloadPending = false;
            await RefreshAsync(true);
        }
    }

    /// <summary>
    /// Replaces the cache wholesale, expands events over the same local window as RefreshAsync, and
    /// restarts the one-minute throttle.
    /// </summary>
    public void Apply(IReadOnlyList<CalendarInfo> calendars,
        IEnumerable<CalendarEvent> events)
    {
        Calendars = calendars;
        var today = LocalNow.Date;
        Upcoming = CalendarExpander.ExpandAll(events,
            today.AddDays(-1), today.AddDays(UpcomingDays + 1), _zone);
        _loadedAt = _utcNow();
        RaiseChanged();
    }

    /// <summary>
    /// Sets Config without refreshing or raising any event.
    /// </summary>
    public void ApplyConfig(CalendarConfig config) => Config = config;

    public async Task<List<CalendarOccurrence>> LoadRangeAsync(
        DateTime fromLocal, DateTime toLocal)
    {
        if (!IsOn || _api is null) return new();
        var api = _api;
        var fromUtc = CalendarTime.ToUtc(fromLocal, _zone);
        var toUtc = CalendarTime.ToUtc(toLocal, _zone);
        // Shown people whose calendars are no longer in Calendars are left out of the request.
        var people = _shownPeople.Where(IsPersonCalendar).ToList();
        var events = await Task.Run(() =>
        {
            var list = api.GetCalendarEvents(fromUtc, toUtc);
            if (people.Count > 0)
                list.AddRange(api.GetCalendarEvents(fromUtc, toUtc, people));
            return list;
        });
        // The result is not cached and does not touch Upcoming.
        return CalendarExpander.ExpandAll(events, fromLocal, toLocal, _zone);
    }

    public void OnServerEvents(IReadOnlyList<ServerEvent> events)
    {
        // A config change wins because RefreshConfigAsync reloads events anyway when on; both
        // refreshes run without being awaited.
        if (events.Any(e => e.Type == "calendar.config"))
            _ = RefreshConfigAsync();
        else if (IsOn && events.Any(e => e.Type == "calendar.changed"))
            _ = RefreshAsync(true);

        // Each meeting update carries JSON state, and each one that parses and names a meeting is
        // applied in turn.
        foreach (var e in events.Where(e =>
            e.Type == "calendar.meeting" && !string.IsNullOrEmpty(e.Message)))
        {
            try
            {
                var state = JsonSerializer.Deserialize<CalendarMeetingState>(
                    e.Message, ApiCrypto.Json);
                if (state is not null && !string.IsNullOrEmpty(state.MeetingId))
                    ApplyMeeting(state);
            }
            catch (JsonException)
            {
                // ignore a malformed meeting update
            }
        }
    }

    public List<CalendarOccurrence> WorkToday(NodeTree tree, ConnectionNode node)
    {
        if (!IsOn) return new();
        var now = _utcNow();
        var today = LocalNow.Date;
        // Events tied to the node itself or to any of its ancestors count.
        var ids = tree.Ancestors(node).Select(n => n.Id).Append(node.Id)
            .ToHashSet(StringComparer.Ordinal);
        // Keeps occurrences on visible shared or team calendars that have not ended and overlap
        // today's local date, listing the active ones first and the rest by start.
        return Upcoming
            .Where(o => o.Event.NodeId is not null
                && ids.Contains(o.Event.NodeId)
                && IsWorkCalendar(o.Event.CalendarId)
                && o.EndUtc > now
                && o.Start < today.AddDays(1)
                && o.End > today)
            .OrderByDescending(o => o.IsActiveAt(now))
            .ThenBy(o => o.StartUtc)
            .ToList();
    }

    /// <summary>
    /// The first active item of WorkToday's list, or null.
    /// </summary>
    public CalendarOccurrence WorkInProgress(NodeTree tree, ConnectionNode node) =>
        WorkToday(tree, node).FirstOrDefault(o => o.IsActiveAt(_utcNow()));

    bool IsWorkCalendar(string calendarId) =>
        Calendar(calendarId)?.Kind is "shared" or "team"
        && IsVisible(calendarId);

    public List<CalendarOccurrence> Next(int count)
    {
        var now = _utcNow();
        // Takes the first count matches in Upcoming's own order.
        return Upcoming
            .Where(o => o.EndUtc > now && IsVisible(o.Event.CalendarId))
            .Take(count)
            .ToList();
    }

    /// <summary>
    /// Reports reminders whose time falls in (last check, now]; with the last check at 8:59 and now
    /// 9:00, a 10-minute reminder for a 9:10 start (due 9:00) fires.
    /// </summary>
    public List<CalendarReminder> CheckReminders()
    {
        var now = _utcNow();
        var since = _lastReminderCheck;
        _lastReminderCheck = now;
        // The window moves on even while off, so switching on later does not replay missed
        // reminders.
        if (!IsOn) return new();

        var due = new List<CalendarReminder>();
        foreach (var o in Upcoming)
        {
            // timed meetings also remind at their start
            IEnumerable<int> minutes = o.Event.Meeting && !o.AllDay
                ? o.Event.Reminders.Append(0).Distinct()
                : o.Event.Reminders;
            if (!minutes.Any() || !IsVisible(o.Event.CalendarId)) continue;
            foreach (var m in minutes)
            {
                var at = o.StartUtc.AddMinutes(-m);
                if (at <= since || at > now) continue;
                // The fired set stops a repeat if windows overlap, as after the clock goes back.
                if (_fired.Add($"{o.Event.Id}|{o.Key}|{m}"))
                    due.Add(new CalendarReminder(o, m, Calendar(o.Event.CalendarId)));
            }
        }
        if (due.Count > 0) RemindersDue?.Invoke(due);
        return due;
    }

    static readonly CalendarInfo ConnectionsCalendar = CalendarConnections.Calendar;
}
