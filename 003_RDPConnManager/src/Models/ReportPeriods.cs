using RDPConnManager.Localization;

namespace RDPConnManager.Models;

/// <summary>
/// Calendar ranges offered by the reports tab, plus the name shown on the
/// label. `all` is a bounded year back.
/// </summary>
public static class ReportPeriods
{
    public static (string Key, string Label)[] All =>
    [
        ("today", L.T("core.reportPeriods.today")),
        ("yesterday", L.T("core.reportPeriods.yesterday")),
        ("week", L.T("core.reportPeriods.week")),
        ("lastWeek", L.T("core.reportPeriods.lastWeek")),
        ("last7", L.T("core.reportPeriods.last7")),
        ("month", L.T("core.reportPeriods.month")),
        ("lastMonth", L.T("core.reportPeriods.lastMonth")),
        ("last30", L.T("core.reportPeriods.last30")),
        ("quarter", L.T("core.reportPeriods.quarter")),
        ("year", L.T("core.reportPeriods.year")),
        ("all", L.T("core.reportPeriods.all")),
    ];

    /// <summary>
    /// An unknown key matches nothing, so FirstOrDefault yields a default tuple whose Label is null
    /// and the month label is used instead.
    /// </summary>
    public static string Name(string key) => All.FirstOrDefault(p => p.Key == key).Label
                                             ?? L.T("core.reportPeriods.month");

    /// <summary>
    /// The date range a key names. Week starts on Monday; quarter is the
    /// last three months (not calendar-aligned).
    /// </summary>
    public static (DateTime Start, DateTime End) Range(string key, DateTime today)
    {
        // Drops the time of day so every range boundary falls on midnight.
        today = today.Date;
        // Shifts DayOfWeek so Monday is 0: a Sunday gives (0+6)%7 = 6 days back, a Wednesday gives
        // 2.
        var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        var monthStart = new DateTime(today.Year, today.Month, 1);
        switch (key)
        {
            case "today": return (today, today);
            case "yesterday": return (today.AddDays(-1), today.AddDays(-1));
            case "week": return (monday, today);
            case "lastWeek": return (monday.AddDays(-7), monday.AddDays(-1));
            case "last7": return (today.AddDays(-6), today);
            // Ends on the day before this month's first, so a March 15 today gives Feb 1 to Feb 28
            // or 29.
            case "lastMonth": return (monthStart.AddMonths(-1), monthStart.AddDays(-1));
            case "last30": return (today.AddDays(-29), today);
            // On May 15 this gives Feb 16 to May 15; AddMonths clamps day overflow, so May 31
            // starts at Mar 1.
            case "quarter": return (today.AddMonths(-3).AddDays(1), today);
            case "year": return (new DateTime(today.Year, 1, 1), today);
            // One year back inclusive of today, e.g. 2024-06-10 gives 2023-06-11 to 2024-06-10.
            case "all": return (today.AddYears(-1).AddDays(1), today);
            // Any unrecognised key, including "month", falls through to month-to-date.
            default: return (monthStart, today);
        }
    }
}
