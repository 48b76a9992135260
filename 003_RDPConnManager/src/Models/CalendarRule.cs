using System.Globalization;

namespace RDPConnManager.Models;

/// <summary>
/// An event's repeat rule, stored in <see cref="CalendarEvent.Recurrence"/> in iCalendar RRULE
/// form, e.g. <c>FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE;UNTIL=20250630</c>.
/// </summary>
public sealed class CalendarRule
{
    private static readonly string[] DayCodes = ["SU", "MO", "TU", "WE", "TH", "FR", "SA"];

    public CalendarFrequency Frequency { get; set; }
    public int Interval { get; set; } = 1;
    public List<DayOfWeek> Days { get; set; } = [];
    /// <summary>Last day an instance may start on, inclusive.</summary>
    public DateOnly? Until { get; set; }
    public int? Count { get; set; }

    /// <summary>The stored text of a rule with parts this client does not know.</summary>
    private string? _raw;

    /// <summary>
    /// Null for an empty text or one without a valid FREQ. A rule with a frequency or part this
    /// client cannot expand comes back as <see cref="CalendarFrequency.Unsupported"/>.
    /// </summary>
    public static CalendarRule? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var body = text.Trim();
        if (body.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase)) body = body[6..];
        var rule = new CalendarRule();
        bool unsupported = false, hasFrequency = false;
        foreach (var part in body.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) return null;
            var value = part[(eq + 1)..].Trim();
            switch (part[..eq].Trim().ToUpperInvariant())
            {
                case "FREQ":
                    hasFrequency = true;
                    switch (value.ToUpperInvariant())
                    {
                        case "DAILY": rule.Frequency = CalendarFrequency.Daily; break;
                        case "WEEKLY": rule.Frequency = CalendarFrequency.Weekly; break;
                        case "MONTHLY": rule.Frequency = CalendarFrequency.Monthly; break;
                        case "YEARLY": rule.Frequency = CalendarFrequency.Yearly; break;
                        case "NONE": rule.Frequency = CalendarFrequency.None; break;
                        default: unsupported = true; break;
                    }
                    break;
                case "INTERVAL":
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var interval) || interval < 1) return null;
                    rule.Interval = interval;
                    break;
                case "COUNT":
                    if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var count) || count < 1) return null;
                    rule.Count = count;
                    break;
                case "UNTIL":
                    if (value.Length < 8 || !DateOnly.TryParseExact(value[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var until)) return null;
                    rule.Until = until;
                    break;
                case "BYDAY":
                    foreach (var code in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        var day = Array.IndexOf(DayCodes, code.ToUpperInvariant());
                        // Ordinal forms such as 1MO ("first Monday") are not expanded here.
                        if (day < 0) { unsupported = true; continue; }
                        if (!rule.Days.Contains((DayOfWeek)day)) rule.Days.Add((DayOfWeek)day);
                    }
                    break;
                case "WKST":
                    break;
                default:
                    unsupported = true;
                    break;
            }
        }
        if (!hasFrequency) return null;
        if (unsupported)
        {
            rule.Frequency = CalendarFrequency.Unsupported;
            rule._raw = body;
        }
        return rule;
    }

    /// <summary>The rule in RRULE form; an unsupported rule gives back the text it was parsed from.</summary>
    public string Format()
    {
        if (Frequency == CalendarFrequency.Unsupported && _raw is not null) return _raw;
        var parts = new List<string> { "FREQ=" + Frequency.ToString().ToUpperInvariant() };
        if (Interval > 1) parts.Add("INTERVAL=" + Interval.ToString(CultureInfo.InvariantCulture));
        if (Frequency == CalendarFrequency.Weekly && Days.Count > 0)
            parts.Add("BYDAY=" + string.Join(",", Days.Distinct().OrderBy(d => ((int)d + 6) % 7).Select(d => DayCodes[(int)d])));
        if (Until is { } until) parts.Add("UNTIL=" + until.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        else if (Count is { } count) parts.Add("COUNT=" + count.ToString(CultureInfo.InvariantCulture));
        return string.Join(";", parts);
    }
}

/// <summary>
/// One instance of an event: local times in the viewer's zone, the same instant in UTC, and the
/// instance key (the local start date in the event's zone, as used by ExDates).
/// </summary>
public sealed record CalendarOccurrence(
    CalendarEvent Event,
    DateTime Start,
    DateTime End,
    string Key,
    DateTime StartUtc,
    DateTime EndUtc)
{
    public bool AllDay => Event.AllDay;

    /// <summary>True while <paramref name="utcNow"/> lies between the start and the end.</summary>
    public bool IsActiveAt(DateTime utcNow) => StartUtc <= utcNow && utcNow < EndUtc;
}
