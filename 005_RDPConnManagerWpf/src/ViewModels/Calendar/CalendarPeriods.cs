namespace RDPConnManager.Wpf.ViewModels.Calendar;

using System;
using System.Globalization;
using RDPConnManager.Models;

/// <summary>
/// Périodes de la grille d'agenda : jour, semaine (du lundi), deux semaines,
/// mois (6 semaines alignées sur le lundi) ou agenda
/// (prochains jours). Élément pur — testable sans interface.
/// </summary>
public static class CalendarPeriods
{
    /// <summary>
    /// Width of the agenda range and of one agenda step, so stepping lands right after the current
    /// range.
    /// </summary>
    public const int AgendaDays = 30;

    /// <summary>Lit le nom d'un mode ; tout nom inconnu donne la semaine.</summary>
    public static CalendarViewMode Parse(string? name) => name switch
    {
        "day" => CalendarViewMode.Day,
        "twoWeeks" => CalendarViewMode.TwoWeeks,
        "month" => CalendarViewMode.Month,
        "agenda" => CalendarViewMode.Agenda,
        _ => CalendarViewMode.Week,
    };

    /// <summary>Nom stable d'un mode, inverse de <see cref="Parse"/>.</summary>
    public static string Name(CalendarViewMode mode) => mode switch
    {
        CalendarViewMode.Day => "day",
        CalendarViewMode.TwoWeeks => "twoWeeks",
        CalendarViewMode.Month => "month",
        CalendarViewMode.Agenda => "agenda",
        _ => "week",
    };

    /// <summary>
    /// Intervalle affiché : [début, fin) en dates locales, calculé à partir
    /// de la date d'ancrage.
    /// </summary>
    public static (DateTime Start, DateTime End) Range(CalendarViewMode mode, DateTime anchor)
    {
        // Only the date part counts; a time of day in the anchor never shifts the range.
        var day = anchor.Date;
        // Month always spans 42 days from the Monday on or before the first of the month, so six
        // full rows fit any month.
        return mode switch
        {
            CalendarViewMode.Day => (day, day.AddDays(1)),
            CalendarViewMode.Week => (
                CalendarTime.WeekStart(day, DayOfWeek.Monday),
                CalendarTime.WeekStart(day, DayOfWeek.Monday).AddDays(7)),
            CalendarViewMode.TwoWeeks => (
                CalendarTime.WeekStart(day, DayOfWeek.Monday),
                CalendarTime.WeekStart(day, DayOfWeek.Monday).AddDays(14)),
            CalendarViewMode.Month => (
                CalendarTime.WeekStart(new DateTime(day.Year, day.Month, 1), DayOfWeek.Monday),
                CalendarTime.WeekStart(new DateTime(day.Year, day.Month, 1), DayOfWeek.Monday).AddDays(42)),
            _ => (day, day.AddDays(AgendaDays)),
        };
    }

    /// <summary>Date ancrée après un geste « précédent / suivant ».</summary>
    public static DateTime Step(CalendarViewMode mode, DateTime anchor, int direction) => mode switch
    {
        CalendarViewMode.Day => anchor.Date.AddDays(direction),
        CalendarViewMode.Week => anchor.Date.AddDays(7 * direction),
        CalendarViewMode.TwoWeeks => anchor.Date.AddDays(14 * direction),
        CalendarViewMode.Month => new DateTime(anchor.Year, anchor.Month, 1).AddMonths(direction),
        _ => anchor.Date.AddDays(AgendaDays * direction),
    };

    /// <summary>
    /// Titre de la période : la date en clair pour le mode jour, le mois pour
    /// la vue mois, la plage de dates pour les autres vues.
    /// </summary>
    public static string Title(CalendarViewMode mode, DateTime anchor, CultureInfo culture)
    {
        var (start, end) = Range(mode, anchor);
        // End is exclusive, so the title shows the day before it; a one-week range from Monday 3
        // ends on Sunday 9.
        var last = end.AddDays(-1);
        return mode switch
        {
            CalendarViewMode.Day => Capitalize(anchor.ToString(culture.DateTimeFormat.LongDatePattern, culture), culture),
            CalendarViewMode.Month => Capitalize(anchor.ToString(culture.DateTimeFormat.YearMonthPattern, culture), culture),
            _ => Capitalize(RangeText(mode == CalendarViewMode.Agenda ? anchor.Date : start, last, culture), culture),
        };
    }

    /// <summary>
    /// Plage de dates en clair, compactée selon que l'année ou le mois
    /// diffèrent entre le premier et le dernier jour.
    /// </summary>
    public static string RangeText(DateTime first, DateTime last, CultureInfo culture)
    {
        var monthDay = culture.DateTimeFormat.MonthDayPattern;
        // Drops the weekday from the long date so a range reads as plain dates, then trims the
        // spaces and commas the removal leaves at either end.
        var longDate = culture.DateTimeFormat.LongDatePattern.Replace("dddd", "").Trim(' ', ',');
        if (first.Year != last.Year)
        {
            // A range that crosses a year boundary needs both years, so both ends use the full
            // date without the weekday.
            return first.ToString(longDate, culture) + " – " + last.ToString(longDate, culture);
        }

        if (first.Month != last.Month)
        {
            // Same year, different months: the first date shows month and day only, and the year
            // appears once, on the last date.
            return first.ToString(monthDay, culture) + " – " + last.ToString(longDate, culture);
        }

        // Same month and year: only the first day number is written before the dash, so that
        // date's month and year come from the last date.
        return first.Day.ToString(culture) + "–" + last.ToString(longDate, culture);
    }

    /// <summary>Majuscule initiale selon la culture.</summary>
    public static string Capitalize(string text, CultureInfo culture)
        => text.Length == 0 ? text : char.ToUpper(text[0], culture) + text[1..];
}
