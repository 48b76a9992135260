using System.Globalization;

namespace RDPConnManager.Models;

/// <summary>Local calendar times: their text form, time zones and conversion to and from UTC.</summary>
public static class CalendarTime
{
    public const string DefaultZone = "Europe/Warsaw";

    /// <summary>Local time without an offset, as stored in <see cref="CalendarEvent.Start"/>.</summary>
    public const string LocalFormat = "yyyy-MM-dd'T'HH:mm:ss";

    private static readonly string[] LocalFormats = [LocalFormat, "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd"];

    public static DateTime? ParseLocal(string? text)
        => DateTime.TryParseExact(text?.Trim(), LocalFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
            ? DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
            : null;

    public static string FormatLocal(DateTime local) => local.ToString(LocalFormat, CultureInfo.InvariantCulture);

    /// <summary>The zone with the given IANA or Windows id; the default zone when it is unknown.</summary>
    public static TimeZoneInfo Find(string? zoneId)
    {
        if (!string.IsNullOrWhiteSpace(zoneId))
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(zoneId.Trim()); }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        try { return TimeZoneInfo.FindSystemTimeZoneById(DefaultZone); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }

    /// <summary>A known zone id in IANA form; the default zone for a blank or unknown one.</summary>
    public static string NormalizeZone(string? zoneId)
    {
        if (string.IsNullOrWhiteSpace(zoneId)) return DefaultZone;
        try { return IanaId(TimeZoneInfo.FindSystemTimeZoneById(zoneId.Trim()).Id); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return DefaultZone; }
    }

    /// <summary>The IANA id of this computer's zone.</summary>
    public static string LocalZoneId() => IanaId(TimeZoneInfo.Local.Id);

    private static string IanaId(string id)
        => !TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out _) && TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var iana)
            ? iana
            : id;

    /// <summary>
    /// The UTC instant of a local time in <paramref name="zone"/>. A time skipped by a DST change
    /// takes the offset before the change; an ambiguous one takes the standard offset.
    /// </summary>
    public static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
    {
        var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        var ticks = unspecified.Ticks - zone.GetUtcOffset(unspecified).Ticks;
        return new DateTime(Math.Clamp(ticks, DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks), DateTimeKind.Utc);
    }

    public static DateTime FromUtc(DateTime utc, TimeZoneInfo zone)
        => DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone), DateTimeKind.Unspecified);

    /// <summary>Midnight of the day that starts the week holding <paramref name="day"/>.</summary>
    public static DateTime WeekStart(DateTime day, DayOfWeek first)
        => day.Date.AddDays(-(((int)day.DayOfWeek - (int)first + 7) % 7));
}
