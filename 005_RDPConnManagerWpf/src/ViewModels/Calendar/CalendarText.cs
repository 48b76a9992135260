/*
 * Turns calendar data into text and colours for display. It formats occurrence time ranges,
 * reminder lead times and repeat-rule summaries with the current UI culture and L lookups. It also
 * derives brushes, tints and ink colours from a calendar's hex colour.
 */
namespace RDPConnManager.Wpf.ViewModels.Calendar;

using System;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using RDPConnManager.Models;

/// <summary>Display strings and the colour maths of the calendar surfaces.</summary>
public static class CalendarText
{
    private static CultureInfo Culture => L.Culture;

    public static string Time(DateTime value) => value.ToString("t", Culture);
    public static string ShortDate(DateTime value) => value.ToString(dayPattern, Culture);

    /// <summary>
    /// This is the culture's month-day pattern with full month names shortened, e.g. "MMMM d"
    /// becomes "MMM d".
    /// </summary>
    private static string dayPattern =>
        Culture.DateTimeFormat.MonthDayPattern.Replace("MMMM", "MMM");

    public static string Range(CalendarOccurrence o)
    {
        if (o.AllDay)
        {
            // All-day ends are exclusive: a day from the 5th to the 6th has its last day on the
            // 5th and shows only the all-day text, while the 5th to the 8th shows "5th – 7th".
            var last = o.End.AddDays(-1);
            return last.Date <= o.Start.Date
                ? L.T("calendar.text.allDay")
                : $"{ShortDate(o.Start)} – {ShortDate(last.Date)}";
        }
        if (o.End == o.Start) return Time(o.Start);
        // Dates are added only for timed spans that cross days. An event ending exactly at
        // midnight the next day, such as 22:00–00:00, still counts as same-day.
        if (o.End.Date != o.Start.Date && (o.End.TimeOfDay != TimeSpan.Zero || o.End.Date != o.Start.Date.AddDays(1)))
            return $"{ShortDate(o.Start)} {Time(o.Start)} – {ShortDate(o.End)} {Time(o.End)}";
        return $"{Time(o.Start)} – {Time(o.End)}";
    }

    /// <summary>"15 Minuten/Stunden/Tage vorher", or "zum Start".</summary>
    public static string Lead(int minutes)
    {
        if (minutes == 0) return L.T("calendar.reminder.atStart");
        // The largest unit that divides evenly is used (10080 minutes a week, 1440 a day): 2880
        // gives 2 days, 90 gives 90 minutes.
        if (minutes % 10080 == 0) return L.N("calendar.reminder.weeks", minutes / 10080);
        if (minutes % 1440 == 0) return L.N("calendar.reminder.days", minutes / 1440);
        if (minutes % 60 == 0) return L.N("calendar.reminder.hours", minutes / 60);
        return L.N("calendar.reminder.minutes", minutes);
    }

    /// <summary>Describes the repeat rule, its weekdays and its end in the UI language.</summary>
    public static string Recurrence(CalendarRule? rule)
    {
        if (rule == null || rule.Frequency == CalendarFrequency.None) return L.T("calendar.repeat.none");
        // Any frequency other than the three named ones is described in years.
        var text = rule.Frequency switch
        {
            CalendarFrequency.Daily => L.N("calendar.repeat.everyDays", rule.Interval),
            CalendarFrequency.Weekly => L.N("calendar.repeat.everyWeeks", rule.Interval),
            CalendarFrequency.Monthly => L.N("calendar.repeat.everyMonths", rule.Interval),
            _ => L.N("calendar.repeat.everyYears", rule.Interval),
        };
        if (rule.Frequency == CalendarFrequency.Weekly && rule.Days.Count > 0)
        {
            var names = rule.Days
                .OrderBy(d => ((int)d + 6) % 7)
                .Select(d => Culture.DateTimeFormat.GetAbbreviatedDayName(d));
            text += $": {string.Join(", ", names)}";
        }
        // An end date takes precedence over a count.
        if (rule.Until is { } until)
            text += $", {L.F("calendar.repeat.untilText", ("date", until.ToDateTime(TimeOnly.MinValue).ToString("d", Culture)))}";
        else if (rule.Count is { } count)
            text += $", {L.N("calendar.repeat.countText", count)}";
        return text;
    }

    public static Color ColorOf(string? hex)
    {
        try
        {
            // A missing or invalid hex falls back to the same blue that the catch branch returns.
            return (Color)ColorConverter.ConvertFromString(CalendarColors.Normalize(hex, "#4F7CFF"))!;
        }
        catch (FormatException)
        {
            return Color.FromRgb(0x4f, 0x7c, 0xff);
        }
    }

    public static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush is immutable and can be shared across threads.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A tint of <paramref name="color"/> over the surface, so a calendar
    /// reads as its colour without dropping the text contrast.
    /// </summary>
    public static Color Tint(Color color, bool dark, double amount = -1)
    {
        // A negative amount selects the default strength: 30% on dark surfaces and 16% on light
        // ones.
        var strength = amount >= 0 ? amount : dark ? 0.30 : 0.16;
        // This is a linear blend toward the background: channel 0x4F over white at 0.16 gives 255
        // + (79 − 255) × 0.16 = 226.84, which rounds to 227.
        byte Mix(byte c, byte bg) => (byte)Math.Round(bg + (c - bg) * strength);
        var background = dark ? Color.FromRgb(0x20, 0x21, 0x27) : Color.FromRgb(0xFF, 0xFF, 0xFF);
        return Color.FromRgb(Mix(color.R, background.R), Mix(color.G, background.G), Mix(color.B, background.B));
    }

    /// <summary>Strong text colour in the calendar's own hue.</summary>
    public static Color Ink(Color color, bool dark)
    {
        // On dark surfaces each channel moves 55% toward white (124 becomes 196); on light
        // surfaces each channel keeps 45% of its value (124 becomes 56).
        byte Up(byte c) => (byte)Math.Round(c + (255 - c) * 0.55);
        byte Down(byte c) => (byte)Math.Round(c * 0.45);
        return dark ? Color.FromRgb(Up(color.R), Up(color.G), Up(color.B))
            : Color.FromRgb(Down(color.R), Down(color.G), Down(color.B));
    }
}
