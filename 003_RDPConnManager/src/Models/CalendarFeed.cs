/*
 * Supports per-user iCal subscriptions. CalendarFeedToken creates the secret carried in a feed
 * path, hashes it and checks it against the stored hash. CalendarIcs renders already expanded
 * occurrences into RFC 5545 text, folding every line. CalendarTeamView gathers team ids for
 * CalendarAccess write checks.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace RDPConnManager.Models;

/// <summary>Zespoły użytkownika oraz użytkownicy, którymi zarządza.</summary>
public sealed class CalendarTeamView
{
    public CalendarTeamView(IReadOnlyCollection<string> teamIds, IReadOnlyCollection<string> managedUserIds)
    {
        TeamIds = teamIds;
        ManagedUserIds = managedUserIds;
    }

    public IReadOnlyCollection<string> TeamIds { get; }
    public IReadOnlyCollection<string> ManagedUserIds { get; }

    /// <summary>
    /// Team ids go into an ordinal HashSet, which CanWrite searches for a team calendar's owner id.
    /// </summary>
    public static CalendarTeamView Of(IReadOnlyCollection<Team> teams, string userId) =>
        new(TeamDirectory.TeamsOf(teams, userId).Select(t => t.Id).ToHashSet(StringComparer.Ordinal),
            TeamDirectory.ManagedUserIds(teams, userId));
}

/// <summary>
/// Sekret w ścieżce kanału iCal. Przechowywany jest SHA-256, nie oryginał; porównanie
/// jest stałoczasowe.
/// </summary>
public static class CalendarFeedToken
{
    /// <summary>Klucz ustawienia: "calendar.feed.{userId}".</summary>
    public const string MetaPrefix = "calendar.feed.";

    public static string MetaKey(string userId) => MetaPrefix + userId;

    /// <summary>
    /// 32 random bytes give 44 Base64 characters with one "=" pad. Dropping the pad and replacing
    /// "+" and "/" with "-" and "_" leaves 43 characters that need no escaping in a URL path.
    /// </summary>
    public static string NewSecret()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Uppercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters.
    /// </summary>
    public static string Hash(string secret)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    public static bool Matches(string secret, string storedHash)
    {
        // Hex ma stałą długość – różnica ujawnia tylko to, co i tak jest stałe.
        if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(storedHash) || secret.Length > 100)
        {
            return false;
        }
        var expected = Hash(secret);
        // Only the part before the first "|" is compared, so the stored value may carry more after
        // that separator; FixedTimeEquals returns false when lengths differ.
        var actual = storedHash.Split('|')[0];
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(actual));
    }

    /// <summary>
    /// The user id is escaped but the secret is not, which relies on NewSecret's URL-safe alphabet;
    /// e.g. user "a b" gives "/api/calendar/feed/a%20b/{secret}.ics".
    /// </summary>
    public static string Path(string userId, string secret)
        => $"/api/calendar/feed/{Uri.EscapeDataString(userId)}/{secret}.ics";
}

/// <summary>Budowanie pliku iCal (RFC 5545). Wystąpienia powtarzalne są już rozwinięte.</summary>
public static class CalendarIcs
{
    public const string ContentType = "text/calendar; charset=utf-8";

    /// <summary>
    /// Writes the header once, then one VEVENT per item in the given order; utcNow becomes the
    /// DTSTAMP shared by every event.
    /// </summary>
    public static string Build(
        string name, IEnumerable<(CalendarInfo Calendar, CalendarOccurrence Occurrence)> items,
        DateTime utcNow)
    {
        var text = new StringBuilder();
        Line(text, "BEGIN:VCALENDAR");
        Line(text, "VERSION:2.0");
        Line(text, "PRODID:-//Example Vendor//RDP Connection Manager//EN");
        Line(text, "CALSCALE:GREGORIAN");
        Line(text, "METHOD:PUBLISH");
        Line(text, "X-WR-CALNAME:" + Escape(name));
        // Bez push – subskrybenci odświeżają raz na godzinę.
        Line(text, "REFRESH-INTERVAL;VALUE=DURATION:PT1H");
        Line(text, "X-PUBLISHED-TTL:PT1H");

        var stamp = Utc(utcNow);
        foreach (var (calendar, occurrence) in items)
        {
            var ev = occurrence.Event;
            Line(text, "BEGIN:VEVENT");
            // Appending the occurrence key gives each expanded occurrence its own UID.
            Line(text, $"UID:{Escape(ev.Id)}-{occurrence.Key}@rcm");
            Line(text, "DTSTAMP:" + stamp);
            // All-day occurrences use date-only values with the exclusive end and are marked
            // transparent, so they do not show as busy.
            if (ev.AllDay)
            {
                Line(text, "DTSTART;VALUE=DATE:" + occurrence.Start.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                Line(text, "DTEND;VALUE=DATE:" + occurrence.End.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                Line(text, "TRANSP:TRANSPARENT");
            }
            else
            {
                Line(text, "DTSTART:" + Utc(occurrence.StartUtc));
                // A zero or negative span is stretched to one minute, keeping DTEND after DTSTART.
                Line(text, "DTEND:" + Utc(occurrence.EndUtc > occurrence.StartUtc
                    ? occurrence.EndUtc : occurrence.StartUtc.AddMinutes(1)));
            }
            Line(text, "SUMMARY:" + Escape(ev.Title));
            // Joins the description and a "– " lead-name line with a newline and skips blank
            // parts; with neither, no DESCRIPTION is written.
            var description = string.Join("\n", new[] { ev.Description, ev.LeadName is { Length: > 0 } l ? "– " + l : null }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (description.Length > 0)
            {
                Line(text, "DESCRIPTION:" + Escape(description));
            }
            Line(text, "CATEGORIES:" + Escape(calendar.DisplayName));
            if (ev.UpdatedAt is { } updated && DateTime.TryParse(updated, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var modified))
            {
                Line(text, "LAST-MODIFIED:" + Utc(modified));
            }
            // Each reminder becomes a display alarm, e.g. 30 gives TRIGGER:-PT30M; at most five
            // are written.
            foreach (var minutes in ev.Reminders.Take(CalendarEvent.MaxReminders))
            {
                Line(text, "BEGIN:VALARM");
                Line(text, "ACTION:DISPLAY");
                Line(text, "DESCRIPTION:" + Escape(ev.Title));
                Line(text, "TRIGGER:-PT" + minutes.ToString(CultureInfo.InvariantCulture) + "M");
                Line(text, "END:VALARM");
            }
            Line(text, "END:VEVENT");
        }
        Line(text, "END:VCALENDAR");
        return text.ToString();
    }

    /// <summary>
    /// The kind is relabelled, not converted, so values must already be UTC.
    /// </summary>
    private static string Utc(DateTime value)
        => DateTime.SpecifyKind(value, DateTimeKind.Utc).ToString("yyyyMMdd'T'HHmmss'Z'",
            CultureInfo.InvariantCulture);

    /// <summary>Escapowanie wartości tekstowych zgodnie z RFC 5545 §3.3.11.</summary>
    public static string Escape(string value)
        => (value ?? "")
            .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
            .Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");

    /// <summary>Wiersze dłuższe niż 75 bajtów są zawijane przez CRLF ze spacją.</summary>
    private static void Line(StringBuilder text, string line)
    {
        // Octets are counted per rune, so a multi-byte character is never split across a fold.
        var limit = 75;
        var count = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            var size = rune.Utf8SequenceLength;
            if (count + size > limit)
            {
                text.Append("\r\n ");
                // Counting restarts at 1 because the leading space counts, so a 200-byte ASCII
                // line folds as 75, then space plus 74, then space plus 51.
                count = 1;
            }
            text.Append(rune.ToString());
            count += size;
        }
        text.Append("\r\n");
    }
}
