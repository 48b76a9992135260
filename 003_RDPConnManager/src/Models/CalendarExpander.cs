using System.Globalization;

namespace RDPConnManager.Models;

/// <summary>
/// Expands calendar events into concrete occurrences
/// inside a window, in UTC and in the viewer's zone:
/// recurrence instances, start-but-not-end events, and
/// the single event when there is none.
/// </summary>
public static class CalendarExpander
{
    /// <summary>
    /// The most occurrences one expansion may produce. A
    /// rule with no count and no until must not generate
    /// an indefinite walk.
    /// </summary>
    public const int MaxCandidates = 20000;

    /// <summary>
    /// The occurrences of <paramref name="ev"/> that
    /// intersect <c>[from, to)</c>, viewer-zone lazy.
    /// </summary>
    public static IEnumerable<CalendarOccurrence> Expand(
        CalendarEvent ev, DateTime from, DateTime to, TimeZoneInfo viewer)
    {
        // An event missing either end produces nothing.
        if (ev.StartLocal is not DateTime start
            || ev.EndLocal is not DateTime end)
            yield break;

        if (to <= from) yield break;

        TimeZoneInfo zone = CalendarTime.Find(ev.TimeZone);
        TimeSpan duration = end - start;
        // A negative span is treated as an instant.
        if (duration < TimeSpan.Zero) duration = TimeSpan.Zero;

        HashSet<string>? exdates = ev.ExDates.Count == 0
            ? null
            : ev.ExDates.ToHashSet(StringComparer.Ordinal);

        // Two days of slack on either side: the event's
        // zone and the viewer's may lie more than a day
        // apart.
        DateTime horizon = to.AddDays(2);
        // The duration is subtracted so an occurrence that starts before the window but is still
        // running is included.
        DateTime earliest = from.AddDays(-2) - duration;

        foreach (DateTime candidate in Candidates(
            start, CalendarRule.Parse(ev.Recurrence), earliest, horizon))
        {
            // Excluded days match the candidate's local date in the event's own zone, as an
            // ordinal yyyy-MM-dd string.
            string instance = candidate.ToString(
                "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (exdates is not null && exdates.Contains(instance))
                continue;

            CalendarOccurrence occ;
            if (ev.AllDay)
            {
                // All-day events float. They take the viewer's zone rather than the event's.
                DateTime localStart = candidate.Date;
                // The length is rounded to whole days with a minimum of one, so a 47-hour span
                // across a DST change still gives 2 days.
                DateTime localEnd = localStart.AddDays(Math.Max(1,
                    Math.Round(duration.TotalDays)));
                occ = new CalendarOccurrence(ev,
                    localStart, localEnd, instance,
                    CalendarTime.ToUtc(localStart, viewer),
                    CalendarTime.ToUtc(localEnd, viewer));
            }
            else
            {
                DateTime utc = CalendarTime.ToUtc(candidate, zone);
                DateTime utcEnd = CalendarTime.ToUtc(candidate + duration, zone);
                // A DST gap can map the local end to before the start, so the end is clamped to
                // the start.
                if (utcEnd < utc) utcEnd = utc;
                occ = new CalendarOccurrence(ev,
                    CalendarTime.FromUtc(utc, viewer),
                    CalendarTime.FromUtc(utcEnd, viewer),
                    instance, utc, utcEnd);
            }

            if (occ.Start >= to) continue;
            // A zero-length occurrence sitting exactly on from is kept, even though its end is not
            // after from.
            if (occ.End <= from
                && !(occ.End == occ.Start && occ.Start >= from))
                continue;
            yield return occ;
        }
    }

    /// <summary>
    /// Every event's occurrences in the window, ordered
    /// for display. All-day events sort ahead of timed
    /// ones occurring at the same local instant.
    /// </summary>
    public static List<CalendarOccurrence> ExpandAll(
        IEnumerable<CalendarEvent> events,
        DateTime from, DateTime to, TimeZoneInfo viewer)
        => events.SelectMany(e => Expand(e, from, to, viewer))
            .OrderBy(o => o.Start)
            .ThenByDescending(o => o.AllDay)
            .ThenByDescending(o => o.End - o.Start)
            .ThenBy(o => o.Event.Title, StringComparer.CurrentCulture)
            .ToList();

    /// <summary>
    /// The UTC bounds of any occurrence the event can
    /// ever produce: start bound, and an end bound unless
    /// the rule is unbounded (no count, no until).
    /// </summary>
    public static (DateTime StartUtc, DateTime? EndUtc) Bounds(CalendarEvent ev)
    {
        DateTime start = ev.StartLocal ?? DateTime.MinValue;
        DateTime end = ev.EndLocal ?? start;
        TimeZoneInfo zone = ev.AllDay
            ? TimeZoneInfo.Utc
            : CalendarTime.Find(ev.TimeZone);

        // A floating all-day date can begin up to a day before its UTC date in some zone, so the
        // bound moves back one day.
        DateTime startUtc = ev.AllDay
            ? CalendarTime.ToUtc(start.Date.AddDays(-1), zone)
            : CalendarTime.ToUtc(start, zone);

        CalendarRule? rule = CalendarRule.Parse(ev.Recurrence);
        if (rule is null)
        {
            return (startUtc, ev.AllDay
                ? CalendarTime.ToUtc(end.AddDays(1), zone)
                : CalendarTime.ToUtc(end, zone));
        }

        DateTime? lastStart;
        // With an until, the bound assumes a start on the until date itself, whether or not an
        // instance actually lands there.
        if (rule.Until is DateOnly u)
            lastStart = u.ToDateTime(TimeOnly.FromTimeSpan(start.TimeOfDay));
        else if (rule.Count is not null)
        {
            // The horizon is kept a year below MaxValue so later additions cannot overflow. When
            // no instance exists, the start is used.
            lastStart = Candidates(start, rule, DateTime.MinValue,
                DateTime.MaxValue.AddYears(-1)).LastOrDefault(start);
        }
        else
            return (startUtc, null);

        DateTime lastEndLocal = lastStart.Value + (end - start);
        return (startUtc, ev.AllDay
            ? CalendarTime.ToUtc(lastEndLocal.AddDays(1), zone)
            : CalendarTime.ToUtc(lastEndLocal, zone));
    }

    /// <summary>
    /// The recurrence instances of a local start: day
    /// anchors `by-day` weeks from the local week start
    /// Monday, month and year anchors `by-monthday`
    /// their block start; skipping January 31 until
    /// March is the rule's choice. A `count` spends
    /// instances where the event exists; an
    /// <c>until</c> is date-inclusive.
    /// </summary>
    public static IEnumerable<DateTime> Candidates(
        DateTime start, CalendarRule rule,
        DateTime earliest, DateTime horizon)
    {
        if (rule is null || rule.Frequency == CalendarFrequency.Unsupported)
        {
            // Without a usable rule, the event is its single start.
            if (start <= horizon) yield return start;
            yield break;
        }

        int interval = Math.Max(1, rule.Interval);
        int produced = 0;
        int guard = 0;
        TimeSpan timeOfDay = start.TimeOfDay;
        DateTime? untilEnd = rule.Until is DateOnly u
            ? u.ToDateTime(TimeOnly.MinValue).AddDays(1)
            : null;
        // Skipping ahead is only allowed without a count. Skipped instances would otherwise never
        // be counted, and the count would end too late.
        bool windowLimited = rule.Count is null
            && earliest > start;

        // A candidate can pass the stop checks and still not be yielded. It returns false when it
        // falls before the earliest bound.
        bool Emit(DateTime candidate, out bool halt)
        {
            if (candidate > horizon
                || (untilEnd is DateTime e && candidate >= e)
                || ++guard > MaxCandidates)
            {
                halt = true;
                return false;
            }
            halt = false;
            // The count is spent before the earliest check, so instances ahead of the window still
            // use up the count. A null count compares false here, which leaves the walk unlimited.
            if (++produced > rule.Count)
            {
                halt = true;
                return false;
            }
            return candidate >= earliest;
        }

        switch (rule.Frequency)
        {
            case CalendarFrequency.Daily:
            {
                // Example: start Jan 1, earliest Jan 31, interval 7. floor(30/7) - 1 = 3, so the
                // walk resumes at Jan 22.
                long index = 0;
                // A windowed walk across a long gap
                // skips to one interval before the
                // earliest — the guard and `until` still
                // clip from there.
                if (windowLimited)
                    index = Math.Max(0,
                        (long)Math.Floor((earliest.Date - start.Date).TotalDays
                            / interval) - 1);
                for (; ; ++index)
                {
                    if (Emit(start.AddDays(index * interval), out bool h))
                        yield return start.AddDays(index * interval);
                    if (h) yield break;
                }
            }

            case CalendarFrequency.Weekly:
            {
                List<DayOfWeek> days =
                    rule.Days.Count > 0 ? rule.Days : [start.DayOfWeek];
                // Days are ordered Monday first: Monday maps to 0 and Sunday to 6. This keeps
                // emission chronological within a week, which the horizon halt relies on.
                days = [.. days.Distinct().OrderBy(d => ((int)d + 6) % 7)];
                long index = 0;
                DateTime workWeekStart = CalendarTime.WeekStart(start, DayOfWeek.Monday);
                if (windowLimited)
                    index = Math.Max(0,
                        (long)Math.Floor(
                            (CalendarTime.WeekStart(earliest, DayOfWeek.Monday)
                                - workWeekStart).TotalDays / 7.0 / interval) - 1);
                for (; ; ++index)
                {
                    DateTime weekStart = workWeekStart.AddDays(
                        index * 7 * interval);
                    foreach (DayOfWeek day in days)
                    {
                        DateTime candidate = weekStart
                            .AddDays(((int)day + 6) % 7);
                        // In the first week, listed days that come before the start are dropped.
                        // Later weeks are always on or after it.
                        if (candidate < start.Date) continue;
                        candidate += timeOfDay;
                        if (Emit(candidate, out bool h))
                            yield return candidate;
                        if (h) yield break;
                    }
                }
            }

            case CalendarFrequency.Monthly:
            case CalendarFrequency.Yearly:
            {
                // Month anchors walk months; a year
                // interval stretches to twelve of them.
                int monthStep = rule.Frequency == CalendarFrequency.Monthly
                    ? interval
                    : interval * 12;

                long index = 0;
                if (windowLimited)
                {
                    int monthsAhead = (earliest.Year - start.Year) * 12
                        + earliest.Month - start.Month;
                    // Stepping back one block keeps a start just before the earliest bound from
                    // being missed.
                    index = Math.Max(0, monthsAhead / monthStep - 1);
                }
                for (; ; ++index)
                {
                    var anchor = new DateTime(start.Year,
                        start.Month, 1);
                    // The offset is capped at 12000 months so AddMonths stays in range. Anything
                    // past the cap ends the walk just below.
                    DateTime monthStart = anchor.AddMonths(
                        (int)Math.Min(index * monthStep, 12000L));
                    if (index * monthStep > 12000L)
                        yield break;

                    // Block starts the month lacks are
                    // skipped, not moved.
                    if (start.Day
                        > DateTime.DaysInMonth(
                            monthStart.Year, monthStart.Month))
                    {
                        // Skipped months never reach Emit. They charge the guard and check the
                        // horizon themselves, so a day like the 31st cannot spin forever.
                        if (monthStart > horizon
                            || ++guard > MaxCandidates)
                            yield break;
                        continue;
                    }
                    DateTime candidate = monthStart
                        .AddDays(start.Day - 1) + timeOfDay;
                    if (Emit(candidate, out bool h))
                        yield return candidate;
                    if (h) yield break;
                }
            }

            default:
                yield break;
        }
    }
}
