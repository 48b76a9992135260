using System;
using System.Collections.Generic;
using System.Linq;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Calendar;

/// <summary>
/// Layout algorithms for the calendar views — pure (no UI state), so they
/// can be unit-tested directly. Week view: events are stacked into rows
/// of day segments (a long event shows as a bar across its days). Day view:
/// overlapping timed events are split into side-by-side lanes or cascaded.
/// </summary>
public static class CalendarLayout
{
    /// <summary>Minimum visual height of short events (minutes).</summary>
    public const double MinVisualMinutes = 22;

    /// <summary>
    /// Day view: in a cascaded cluster each further column starts this
    /// fraction of the full width to the right of the previous one, so
    /// each event stays readable apart from the part that is covered.
    /// </summary>
    public const double CascadeStep = 0.30;

    /// <summary>
    /// Events of a cluster in different columns whose starts lie less than
    /// this many minutes apart are laid out side by side in lanes; when no
    /// such pair exists, the cluster is cascaded.
    /// </summary>
    public const double CascadeMinGap = 30;

    /// <summary>
    /// Rows of the all-day band: explicit all-day entries plus events
    /// spanning at least 24 h (multi-day events like trainings/
    /// conferences start in the middle of the day and would otherwise be
    /// clipped on the minutes canvas) — everything else is drawn as timed.
    /// </summary>
    public static bool IsAllDayRow(CalendarOccurrence o)
        => o.AllDay || (o.End - o.Start) >= TimeSpan.FromHours(24);

    /// <summary>
    /// Day view: occurrences clipped to the days, allocated to one swim
    /// lane per overlap (minute pixels).
    /// </summary>
    public static List<TimedBlock> LayoutDays(
        IEnumerable<CalendarOccurrence> occurrences, DateTime firstDay, int days)
    {
        var result = new List<TimedBlock>();
        // Timed events clipped to each day; parts crossing midnight are
        // marked as continuing before/after.
        var items = new List<(CalendarOccurrence Occ, int DayIndex, double Start, double End, bool ContinuesBefore, bool ContinuesAfter)>();
        foreach (var o in occurrences)
        {
            if (IsAllDayRow(o)) continue;
            for (int d = 0; d < days; d++)
            {
                var dayStart = firstDay.Date.AddDays(d);
                var dayEnd = dayStart.AddDays(1);
                if (o.Start >= dayEnd) continue;
                // An occurrence with no duration has End <= dayStart exactly at midnight, so
                // without this exception a point event at 00:00 would be dropped from its own day.
                if (o.End <= dayStart && !(o.End == o.Start && o.Start == dayStart)) continue; // a point at the start of the day stays
                var s = o.Start < dayStart ? 0 : (o.Start - dayStart).TotalMinutes;
                var e = o.End > dayEnd ? 1440 : (o.End - dayStart).TotalMinutes;
                // Zero-length events pass with e == s; Math.Max below keeps End from falling under
                // Start.
                if (e <= s && o.End != o.Start) continue;
                items.Add((o, d, s, Math.Max(e, s), (o.Start < dayStart), (o.End > dayEnd)));
            }
        }

        foreach (var dayGroup in items.GroupBy(i => i.DayIndex))
        {
            var list = dayGroup
                .OrderBy(i => i.Start).ThenByDescending(i => i.End - i.Start).ThenBy(i => i.Occ.Event.Title, StringComparer.CurrentCulture)
                .ToList();
            // Lane assignment greedily per overlap cluster.
            var cluster = new List<(int ListIndex, int Column)>();
            double clusterEnd = double.MinValue;
            var columnsEnd = new List<double>();
            for (int i = 0; i < list.Count; i++)
            {
                var cur = list[i];
                // Short events occupy at least MinVisualMinutes, so a 5-minute event at 10:00
                // blocks its lane until 10:22 and later events cannot be drawn over it.
                var visualEnd = Math.Max(cur.End, cur.Start + MinVisualMinutes);
                // A new cluster begins once the event starts at or after the
                // visual end of every event in the current cluster.
                if (cluster.Count > 0 && cur.Start >= clusterEnd)
                {
                    FlushCluster(cluster, list, columnsEnd, result);
                }
                // find free lane
                int col = columnsEnd.FindIndex(end => end <= cur.Start);
                if (col < 0) { col = columnsEnd.Count; columnsEnd.Add(visualEnd); }
                else columnsEnd[col] = visualEnd;
                cluster.Add((i, col));
                // The first event resets clusterEnd, so the leftover value from the previous
                // cluster is never carried over.
                clusterEnd = cluster.Count == 1 ? visualEnd : Math.Max(clusterEnd, visualEnd);
            }
            // The last cluster of a day is never followed by a starting event, so it must be
            // flushed here.
            if (cluster.Count > 0) FlushCluster(cluster, list, columnsEnd, result);
        }
        return result;

        // A cluster with several columns is cascaded unless two events in
        // different columns start less than CascadeMinGap apart; those are
        // laid out as side-by-side lanes.
        void FlushCluster(
            List<(int ListIndex, int Column)> cluster,
            List<(CalendarOccurrence Occ, int DayIndex, double Start, double End, bool ContinuesBefore, bool ContinuesAfter)> list,
            List<double> columnsEnd,
            List<TimedBlock> result)
        {
            int columns = columnsEnd.Count;
            // A single column is never cascaded; the pair check looks only at events in different
            // columns, so two events in one column never force lanes.
            bool cascade = columns > 1 &&
                !cluster.Any(a => cluster.Any(b =>
                    b.Column != a.Column &&
                    Math.Abs(list[a.ListIndex].Start - list[b.ListIndex].Start) < CascadeMinGap));

            if (cascade)
            {
                // Cascaded: every column is shifted a step further to the
                // right and reaches to the right edge. The step shrinks with
                // more columns so that the last one keeps enough width.
                var step = Math.Min(CascadeStep, 0.6 / (columns - 1));
                foreach (var (li, col) in cluster)
                {
                    var s = list[li];
                    result.Add(new TimedBlock(
                        s.Occ, s.DayIndex, s.Start, s.End, col, columns,
                        col * step, 1 - col * step,
                        s.ContinuesBefore, s.ContinuesAfter)
                    { Cascaded = true });
                }
                // Both lists are shared with the caller's loop and must be emptied so the next
                // cluster starts with lane 0.
                cluster.Clear(); columnsEnd.Clear();
                return;
            }

            // Side-by-side lanes: an event widens over the following
            // columns as long as none of their events overlaps it visually.
            foreach (var (li, col) in cluster)
            {
                var s = list[li];
                var visualEnd = Math.Max(s.End, s.Start + MinVisualMinutes);
                int span = 1;
                // Widening stops at the first blocked column, so an event never jumps over an
                // occupied column to reach a free one further right.
                for (int next = col + 1; next < columns; next++)
                {
                    // Does an event of that column overlap this one visually?
                    if (cluster.Any(c => c.Column == next &&
                        list[c.ListIndex].Start < visualEnd &&
                        Math.Max(list[c.ListIndex].End, list[c.ListIndex].Start + MinVisualMinutes) > s.Start))
                        break;
                    span++;
                }
                result.Add(new TimedBlock(
                    s.Occ, s.DayIndex, s.Start, s.End, col, columns,
                    (double)col / columns, (double)span / columns,
                    s.ContinuesBefore, s.ContinuesAfter));
            }
            cluster.Clear(); columnsEnd.Clear();
        }
    }

    /// <summary>
    /// Week view: occurrences clipped to days, stacked into rows — multi-day
    /// bars first (by start column, longer ones first), then single-day
    /// entries; each goes into the first row whose days are still free.
    /// </summary>
    public static List<WeekBar> LayoutWeek(
        IEnumerable<CalendarOccurrence> occurrences, DateTime weekStart, int days,
        Func<CalendarOccurrence, bool>? include = null)
    {
        var weekEnd = weekStart.Date.AddDays(days);
        var items = new List<(CalendarOccurrence Occ, int StartCol, int Span, bool Before, bool After)>();
        foreach (var o in occurrences)
        {
            if (include != null && !include(o)) continue;
            var s = o.Start.Date;
            // An end exactly at midnight belongs to the previous day, so an event ending Tuesday
            // 00:00 covers Monday only; zero-length events keep their date.
            var e = (o.End > o.Start && o.End.TimeOfDay == TimeSpan.Zero) ? o.End.Date.AddDays(-1) : o.End.Date;
            // Guards against an end before the start, giving such an event one day.
            if (e < s) e = s;
            if (s >= weekEnd || e < weekStart.Date) continue;
            var a = s < weekStart.Date ? weekStart.Date : s;
            var b = e >= weekEnd ? weekEnd.AddDays(-1) : e;
            // Span counts both clipped days inclusively: columns 2 to 4 give span 3. Before and
            // After flag bars cut off by the week edges.
            items.Add((o, (a - weekStart.Date).Days, (b - a).Days + 1, s < weekStart.Date, e >= weekEnd));
        }
        var rows = new List<bool[]>();
        var bars = new List<WeekBar>();
        // Placing multi-day bars first keeps them in the top rows, so short entries fill gaps
        // below instead of pushing bars down.
        foreach (var i in items.OrderByDescending(i => i.Span > 1).ThenBy(i => i.StartCol).ThenByDescending(i => i.Span)
                               .ThenByDescending(i => i.Occ.AllDay).ThenBy(i => i.Occ.Start).ThenBy(i => i.Occ.Event.Title, StringComparer.CurrentCulture))
        {
            int row = 0;
            for (; row < rows.Count; row++)
            {
                var occupied = rows[row];
                bool free = true;
                for (int c = i.StartCol; c < i.StartCol + i.Span && free; c++) free = !occupied[c];
                if (free) break;
            }
            // No existing row had every day free, so a new row is opened; rows only grow.
            if (row == rows.Count) rows.Add(new bool[days]);
            for (int c = i.StartCol; c < i.StartCol + i.Span; c++) rows[row][c] = true;
            bars.Add(new WeekBar(i.Occ, i.StartCol, i.Span, row, i.Before, i.After));
        }
        return bars;
    }

    /// <summary>Snap a minute value to the 15-min grid.</summary>
    public static double Snap(double minutes, double step = 15)
        => Math.Round(minutes / step) * step;
}
