/*
 * Calendar models used by CalendarAccess and CalendarIcs: kind and color constants, calendars,
 * events, meeting state and settings. CalendarInfo.Normalize and CalendarEvent.Normalize first
 * clean their fields in place and then return null when valid, or the localization key of the
 * first rule that fails. Because of that order, an instance is changed even when it is rejected.
 * Events keep local times and recurrence as text, parsed through CalendarTime and CalendarRule
 * each time StartLocal, EndLocal or Rule is read. Clone methods copy lists, so a copy can be
 * edited without touching the original.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>
/// Kinds are matched by exact, case-sensitive string comparison, so a stored kind must equal one of
/// these constants. The four auto.* kinds are the automatic ones: CalendarInfo.Normalize rejects
/// them and CalendarAccess.CanWrite never allows them.
/// </summary>
public static class CalendarKinds
{
    public const string Personal = "personal";
    public const string Shared = "shared";
    public const string Team = "team";
    public const string Deadlines = "auto.deadlines";
    public const string Schedules = "auto.schedules";
    public const string Connections = "auto.connections";
    public const string Invitations = "auto.invitations";

    /// <summary>
    /// Returns true only for the four auto.* constants; personal, shared, team and any unknown
    /// string give false.
    /// </summary>
    public static bool IsAutomatic(string kind)
        => kind is Deadlines or Schedules or Connections or Invitations;
}

public sealed class CalendarParticipant
{
    /// <summary>"user" lub "group".</summary>
    public string Kind { get; set; } = "user";

    public string Id { get; set; } = "";

    public string? Name { get; set; }

    /// <summary>
    /// Copies all three values into a new instance, which lets CalendarEvent.Clone give each event
    /// copy its own participant objects.
    /// </summary>
    public CalendarParticipant Clone() => new() { Kind = Kind, Id = Id, Name = Name };
}

public static class CalendarColors
{
    public const string Blue = "#4F7CFF";
    public const string Green = "#1FA971";
    public const string Red = "#E5484D";
    public const string Amber = "#E8A317";
    public const string Violet = "#8B5CF6";
    public const string Cyan = "#0EA5C6";
    public const string Pink = "#E0479E";
    public const string Lime = "#7CB518";
    public const string Slate = "#64748B";
    public const string Orange = "#F07B1D";

    public static readonly IReadOnlyList<string> Palette =
    [
        Blue, Green, Red, Amber, Violet, Cyan, Pink, Lime, Slate, Orange,
    ];

    /// <summary>
    /// After trimming, accepts only "#" followed by exactly six hex digits and returns it
    /// uppercased; anything else, null included, yields the fallback. Example: " #4f7cff " becomes
    /// "#4F7CFF", while "#FFF" or "4F7CFF" return the fallback.
    /// </summary>
    public static string Normalize(string? color, string fallback = Blue)
    {
        var value = (color ?? "").Trim();
        return value.Length == 7 && value[0] == '#' && value[1..].All(Uri.IsHexDigit)
            ? value.ToUpperInvariant()
            : fallback;
    }

    /// <summary>
    /// CalendarInfo.Normalize uses this when the stored color is invalid; personal and any
    /// unrecognised kind fall to Blue.
    /// </summary>
    public static string DefaultFor(string kind) => kind switch
    {
        CalendarKinds.Deadlines => Red,
        CalendarKinds.Schedules => Slate,
        CalendarKinds.Connections => Cyan,
        CalendarKinds.Invitations => Violet,
        CalendarKinds.Shared => Amber,
        CalendarKinds.Team => Green,
        _ => Blue,
    };
}

public sealed class CalendarInfo
{
    public const int MaxNameLength = 100;
    public const int MaxGroups = 200;

    /// <summary>
    /// Each new instance gets a fresh GUID string, which deserialization and Clone replace with the
    /// existing id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>"personal", "shared", "team" oraz stałe auto.*.</summary>
    public string Kind { get; set; } = "shared";

    public string Name { get; set; } = "";
    public string Color { get; set; } = CalendarColors.Amber;
    public string? OwnerUserId { get; set; }
    public string? OwnerName { get; set; }
    public bool Everyone { get; set; } = true;
    public List<string> GroupIds { get; set; } = new();
    public int SortOrder { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
    public bool CanWrite { get; set; }

    /// <summary>
    /// These flags are excluded from JSON and computed from Kind and the owner fields on every
    /// read.
    /// </summary>
    [JsonIgnore] public bool IsPersonal => Kind == CalendarKinds.Personal;
    [JsonIgnore] public bool IsShared => Kind == CalendarKinds.Shared;
    [JsonIgnore] public bool IsTeam => Kind == CalendarKinds.Team;

    /// <summary>Identyfikator zespołu – dla kalendarza zespołu to OwnerUserId.</summary>
    [JsonIgnore] public string? TeamId => IsTeam ? OwnerUserId : null;

    /// <summary>
    /// True for a personal calendar that carries an owner name; DisplayName then shows that name
    /// instead of Name.
    /// </summary>
    [JsonIgnore] public bool IsOtherPerson => IsPersonal && OwnerName is not null;
    [JsonIgnore] public bool IsAutomatic => CalendarKinds.IsAutomatic(Kind);

    /// <summary>Nazwa do wyświetlenia; kalendarze auto.* mają stałe nazwy z lokalizacji.</summary>
    [JsonIgnore]
    public string DisplayName => Kind switch
    {
        CalendarKinds.Personal when OwnerName is not null => OwnerName,
        CalendarKinds.Personal when string.IsNullOrWhiteSpace(Name) => L.T("calendar.names.personal"),
        CalendarKinds.Deadlines => L.T("calendar.names.deadlines"),
        CalendarKinds.Schedules => L.T("calendar.names.schedules"),
        CalendarKinds.Connections => L.T("calendar.names.connections"),
        CalendarKinds.Invitations => L.T("calendar.names.invitations"),
        _ => Name,
    };

    /// <summary>
    /// Name, Color and GroupIds are cleaned before any check, so they stay cleaned even when an
    /// error key is returned. The checks then run in the order kind, required name, name length.
    /// </summary>
    public string? Normalize()
    {
        Name = (Name ?? "").Trim();
        // An invalid color becomes the kind's default, e.g. a shared calendar stored with "red"
        // gets Amber.
        Color = CalendarColors.Normalize(Color, CalendarColors.DefaultFor(Kind));
        // Blank ids are dropped and the rest are trimmed before ordinal de-duplication, so " g1"
        // and "g1" merge. A longer list is silently cut to the first MaxGroups entries rather than
        // producing an error.
        GroupIds = (GroupIds ?? [])
            .Where(g => !string.IsNullOrWhiteSpace(g))
            .Select(g => g.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(MaxGroups)
            .ToList();

        // Only personal, shared and team pass, so auto.* kinds and unknown strings are rejected
        // here.
        if (Kind is not (CalendarKinds.Personal or CalendarKinds.Shared or CalendarKinds.Team))
        {
            return "calendar.errors.badKind";
        }

        // A personal calendar may keep an empty name because DisplayName substitutes a localized
        // default; shared and team calendars need one.
        if (Kind is CalendarKinds.Shared or CalendarKinds.Team && Name.Length == 0)
        {
            return "calendar.errors.nameRequired";
        }

        if (Name.Length > MaxNameLength)
        {
            return "calendar.errors.nameTooLong";
        }

        return null;
    }

    /// <summary>
    /// GroupIds is copied into a new list, so editing the copy's groups leaves the original
    /// untouched.
    /// </summary>
    public CalendarInfo Clone() => new()
    {
        Id = Id,
        Kind = Kind,
        Name = Name,
        Color = Color,
        OwnerUserId = OwnerUserId,
        OwnerName = OwnerName,
        Everyone = Everyone,
        GroupIds = GroupIds.ToList(),
        SortOrder = SortOrder,
        CreatedAt = CreatedAt,
        CreatedBy = CreatedBy,
        UpdatedAt = UpdatedAt,
        UpdatedBy = UpdatedBy,
        CanWrite = CanWrite,
    };
}

public sealed class CalendarEvent
{
    public const int MaxTitleLength = 200;
    public const int MaxDescriptionLength = 4000;
    public const int MaxReminders = 5;
    /// <summary>
    /// 60 × 24 × 28 = 40320 minutes, so a reminder can be set at most 28 days before the start.
    /// </summary>
    public const int MaxReminderMinutes = 60 * 24 * 28;
    public const int MaxExDates = 500;
    /// <summary>
    /// Compared with the normalized span: an event may last exactly 366 days, but not a minute
    /// more.
    /// </summary>
    public const int MaxDurationDays = 366;
    public const int MaxParticipants = 100;

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string CalendarId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }

    /// <summary>Czas lokalny w strefie TimeZone, bez sufiksu.</summary>
    public string Start { get; set; } = "";

    /// <summary>
    /// Same local format as Start. For all-day events Normalize stores the exclusive end, the
    /// midnight after the last day.
    /// </summary>
    public string End { get; set; } = "";
    public bool AllDay { get; set; }
    public string TimeZone { get; set; } = "Europe/Warsaw";
    public string? Recurrence { get; set; }
    public List<string> ExDates { get; set; } = new();
    public string? NodeId { get; set; }
    /// <summary>
    /// Minutes before the start. CalendarIcs turns each one into an alarm trigger, e.g. 15 becomes
    /// -PT15M.
    /// </summary>
    public List<int> Reminders { get; set; } = new();
    public string? LeadUserId { get; set; }
    public string? LeadName { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public string? UpdatedAt { get; set; }
    public string? UpdatedBy { get; set; }
    public int Version { get; set; }
    public bool ReadOnly { get; set; }

    /// <summary>Spotkanie online z listą uczestników.</summary>
    public bool Meeting { get; set; }
    public List<CalendarParticipant> Participants { get; set; } = new();

    /// <summary>Uczestnik tego spotkania – dostaje je w swoim kalendarzu "Zaproszenia".</summary>
    public bool Invited { get; set; }

    /// <summary>
    /// Parsed from Recurrence on every read, so the text is the only stored form.
    /// </summary>
    [JsonIgnore] public CalendarRule? Rule => CalendarRule.Parse(Recurrence);
    /// <summary>
    /// True only when Recurrence parses and its frequency is not None; null or unparseable text
    /// gives false.
    /// </summary>
    [JsonIgnore] public bool IsRecurring => Rule is { Frequency: not CalendarFrequency.None };
    [JsonIgnore] public DateTime? StartLocal => CalendarTime.ParseLocal(Start);
    [JsonIgnore] public DateTime? EndLocal => CalendarTime.ParseLocal(End);

    /// <summary>
    /// Lists are copied and participants cloned one by one, with a null participant list treated as
    /// empty, so the copy shares no lists with the original.
    /// </summary>
    public CalendarEvent Clone() => new()
    {
        Id = Id,
        CalendarId = CalendarId,
        Title = Title,
        Description = Description,
        Start = Start,
        End = End,
        AllDay = AllDay,
        TimeZone = TimeZone,
        Recurrence = Recurrence,
        ExDates = ExDates.ToList(),
        NodeId = NodeId,
        Reminders = Reminders.ToList(),
        LeadUserId = LeadUserId,
        LeadName = LeadName,
        CreatedAt = CreatedAt,
        CreatedBy = CreatedBy,
        UpdatedAt = UpdatedAt,
        UpdatedBy = UpdatedBy,
        Version = Version,
        ReadOnly = ReadOnly,
        Meeting = Meeting,
        Participants = (Participants ?? []).Select(p => p.Clone()).ToList(),
        Invited = Invited,
    };

    /// <summary>
    /// Fields are cleaned in place and validated in a fixed order; fields cleaned before a failing
    /// check keep their new values.
    /// </summary>
    public string? Normalize()
    {
        Title = (Title ?? "").Trim();
        // Blank descriptions become null. Others get CRLF and lone CR turned into LF before
        // trimming, e.g. "a\r\nb\r" becomes "a\nb", and the length limit applies to this result.
        Description = string.IsNullOrWhiteSpace(Description)
            ? null
            : Description.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        NodeId = string.IsNullOrWhiteSpace(NodeId) ? null : NodeId.Trim();
        LeadUserId = string.IsNullOrWhiteSpace(LeadUserId) ? null : LeadUserId.Trim();
        TimeZone = CalendarTime.NormalizeZone(TimeZone);

        if (Title.Length == 0)
        {
            return "calendar.errors.titleRequired";
        }
        if (Title.Length > MaxTitleLength)
        {
            return "calendar.errors.titleTooLong";
        }
        if (Description is { Length: > MaxDescriptionLength })
        {
            return "calendar.errors.descriptionTooLong";
        }

        // An unparseable Start stops validation before End, Recurrence and the lists are touched.
        if (CalendarTime.ParseLocal(Start) is not { } start)
        {
            return "calendar.errors.badTime";
        }
        // A missing or unreadable End defaults to the next midnight for all-day events and to one
        // hour after the start otherwise.
        var end = CalendarTime.ParseLocal(End) ?? (AllDay ? start.Date.AddDays(1) : start.AddHours(1));

        if (AllDay)
        {
            // All-day spans are widened to whole days, so a start at 09:30 on day D becomes D
            // 00:00.
            start = start.Date;
            // An end at exactly midnight is kept, and any other end is rounded up to the next
            // midnight, e.g. 14:00 on day D becomes D+1 00:00.
            end = end.TimeOfDay == TimeSpan.Zero ? end.Date : end.Date.AddDays(1);
            // An end on or before the start, such as midnight of the start day, becomes a one-day
            // span.
            if (end <= start)
            {
                end = start.AddDays(1);
            }
        }

        // Equal start and end pass, so a timed event may have zero length.
        if (end < start)
        {
            return "calendar.errors.endBeforeStart";
        }
        // TotalDays is fractional, so 366 days and one minute already fails.
        if ((end - start).TotalDays > MaxDurationDays)
        {
            return "calendar.errors.tooLong";
        }

        Start = CalendarTime.FormatLocal(start);
        End = CalendarTime.FormatLocal(end);

        // Reformatting through Format stores a canonical rule, and a rule whose frequency is None
        // is dropped to null.
        if (!string.IsNullOrWhiteSpace(Recurrence))
        {
            var rule = CalendarRule.Parse(Recurrence);
            if (rule is null)
            {
                return "calendar.errors.badRecurrence";
            }
            // Until is compared with the date of the normalized start, so an Until on the start
            // day itself is allowed.
            if (rule.Until is { } until && until < DateOnly.FromDateTime(start))
            {
                return "calendar.errors.untilBeforeStart";
            }
            Recurrence = rule.Frequency == CalendarFrequency.None ? null : rule.Format();
        }
        else
        {
            Recurrence = null;
        }

        // Without recurrence the exceptions are cleared. Otherwise entries are trimmed and parsed
        // as yyyy-MM-dd, unparseable ones are dropped silently, and the rest are de-duplicated and
        // sorted; ordinal order of this fixed-width format equals date order.
        ExDates = Recurrence is null
            ? []
            : (ExDates ?? [])
                .Select(d => DateOnly.TryParseExact((d ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                     DateTimeStyles.None, out var date)
                    ? (DateOnly?)date
                    : null)
                .Where(d => d is not null)
                .Select(d => d!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                .Distinct(StringComparer.Ordinal)
                .Order(StringComparer.Ordinal)
                .ToList();
        if (ExDates.Count > MaxExDates)
        {
            return "calendar.errors.tooManyExceptions";
        }

        // Duplicates are removed and values sorted before the checks, e.g. [30, 10, 30] becomes
        // [10, 30], so repeats do not count toward MaxReminders.
        Reminders = (Reminders ?? [])
            .Distinct()
            .Order()
            .ToList();
        if (Reminders.Count > MaxReminders)
        {
            return "calendar.errors.tooManyReminders";
        }
        // Runs after the count check, so six entries report tooManyReminders even if one is also
        // out of range.
        if (Reminders.Any(m => m < 0 || m > MaxReminderMinutes))
        {
            return "calendar.errors.badReminder";
        }

        // Kept only for meetings. Null entries, blank ids and kinds other than "user" or "group"
        // are dropped, ids are trimmed, and the first entry of each (Kind, Id) pair wins.
        Participants = Meeting
            ? (Participants ?? [])
                .Where(p => p is not null && !string.IsNullOrWhiteSpace(p.Id) && p.Kind is "user" or "group")
                .Select(p => new CalendarParticipant { Kind = p.Kind, Id = p.Id.Trim(), Name = p.Name })
                .DistinctBy(p => (p.Kind, p.Id))
                .ToList()
            : [];
        if (Participants.Count > MaxParticipants)
        {
            return "calendar.errors.tooManyParticipants";
        }
        // A meeting must be timed; this is checked after all cleaning is done.
        if (Meeting && AllDay)
        {
            return "calendar.errors.meetingAllDay";
        }

        return null;
    }
}

public sealed class CalendarEventCount
{
    public string CalendarId { get; set; } = "";
    public int Events { get; set; }
}

/// <summary>Stan spotkania (call) powiązanego z wydarzeniem.</summary>
public sealed class CalendarMeetingState
{
    public string MeetingId { get; set; } = "";
    public string Title { get; set; } = "";

    /// <summary>Identyfikator pokoju voice chat.</summary>
    public string CallId { get; set; } = "";

    public List<string> Joined { get; set; } = new();

    /// <summary>Identyfikatory obecnych – żeby klient rozpoznawał kontakt mimo zmiany wyświetlanej nazwy.</summary>
    public List<string> JoinedIds { get; set; } = new();

    public string? EventId { get; set; }
    public string? OccurrenceKey { get; set; }
    public bool Ended { get; set; }

    /// <summary>
    /// Joins the event id and occurrence key with "|", e.g. Key("e1", "k1") gives "e1|k1".
    /// </summary>
    public static string Key(string eventId, string occurrenceKey) => eventId + "|" + occurrenceKey;
}

/// <summary>Ustawienia kalendarza instancji.</summary>
public sealed class CalendarSettings
{
    public const string SettingsKey = "calendar.settings";

    /// <summary>Funkcja włączona przez administratora.</summary>
    public bool Enabled { get; set; }

    /// <summary>Połączenia pojawiają się automatycznie w kalendarzu.</summary>
    public bool ConnectionLog { get; set; }

    /// <summary>
    /// ConnectWarning and Feeds default to true, while Enabled and ConnectionLog default to false,
    /// so a fresh settings object has the feature off.
    /// </summary>
    public bool ConnectWarning { get; set; } = true;

    /// <summary>Kanały iCal dla użytkowników.</summary>
    public bool Feeds { get; set; } = true;
}

/// <summary>Konfiguracja dla klienta: włączenie plus uprawnienia aktualnego użytkownika.</summary>
public sealed class CalendarConfig
{
    public bool Enabled { get; set; }

    /// <summary>Pełny panel kalendarza dostępny jest tylko dla konta z uprawnieniem.</summary>
    public bool CanManage { get; set; }

    public bool ConnectionLog { get; set; }
    public bool ConnectWarning { get; set; } = true;
    public bool HasFeed { get; set; }
    public bool Feeds { get; set; } = true;
    public bool Meetings { get; set; }
    public bool People { get; set; }
}

public sealed class CalendarFeedLink
{
    public string Path { get; set; } = "";
    public string? CreatedAt { get; set; }
}
