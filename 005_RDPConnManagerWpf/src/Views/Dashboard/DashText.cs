/*
 * Formats durations and relative event times for dashboard tiles from `L.T`/`L.F` keys.
 */
using System.Globalization;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// Teksty kafli: czas trwania w minutach i godzinach oraz czas względny
/// zdarzenia.
/// </summary>
public static class DashText
{
    public static CultureInfo Pl => L.Culture;

    public static string Minutes(double minutes)
    {
        var total = (int)Math.Round(minutes);
        // For example, 125.4 rounds to 125, which takes the hours form with hours 2 and minutes
        // "05"; 59.6 rounds to 60 and also takes the hours form.
        return total < 60
            ? L.F("reports.dashboard.minutes", ("minutes", total))
            : L.F("reports.dashboard.hoursMinutes", ("hours", total / 60), ("minutes", (total % 60).ToString("00")));
    }

    public static string Ago(string iso)
    {
        // Text that does not parse returns an empty string instead of throwing.
        if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out var at)) return "";
        at = at.ToLocalTime();
        var span = DateTime.Now - at;
        if (span.TotalMinutes < 1) return L.T("reports.dashboard.now");
        if (span.TotalMinutes < 60) return L.F("reports.dashboard.minutes", ("minutes", (int)span.TotalMinutes));
        if (at.Date == DateTime.Today) return at.ToString("HH:mm");
        if (at.Date == DateTime.Today.AddDays(-1)) return L.T("reports.dashboard.yesterday");
        return at.ToString("dd.MM");
    }
}
