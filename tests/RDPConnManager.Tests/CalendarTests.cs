using RDPConnManager.Models;

namespace RDPConnManager.Tests;

public class CalendarTests
{
    private static readonly TimeZoneInfo Warsaw = CalendarTime.Find("Europe/Warsaw");

    private static CalendarEvent Event(string start, string end, string? rule, params string[] exDates) => new()
    {
        Title = "Przegląd",
        Start = start,
        End = end,
        TimeZone = "Europe/Warsaw",
        Recurrence = rule,
        ExDates = [.. exDates],
    };

    [Fact]
    public void RuleParsesAndFormatsInCanonicalForm()
    {
        // Parsing accepts the "RRULE:" prefix and lowercase names, and keeps BYDAY in written
        // order. Format sorts days into week order, orders the parts FREQ, INTERVAL, BYDAY, UNTIL,
        // and writes UNTIL as a date only.
        var rule = CalendarRule.Parse("RRULE:freq=weekly;BYDAY=WE,MO;INTERVAL=2;UNTIL=20250630T000000Z")!;

        Assert.Equal(CalendarFrequency.Weekly, rule.Frequency);
        Assert.Equal(2, rule.Interval);
        Assert.Equal([DayOfWeek.Wednesday, DayOfWeek.Monday], rule.Days);
        Assert.Equal(new DateOnly(2025, 6, 30), rule.Until);
        Assert.Equal("FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE;UNTIL=20250630", rule.Format());
    }

    /// <summary>
    /// The cases are a missing FREQ, a non-numeric COUNT, and an UNTIL that is not a full date.
    /// Normalize reports each of them as badRecurrence.
    /// </summary>
    [Theory]
    [InlineData("INTERVAL=2")]
    [InlineData("FREQ=DAILY;COUNT=x")]
    [InlineData("FREQ=DAILY;UNTIL=2025")]
    public void MalformedRulesAreRejected(string text)
    {
        Assert.Null(CalendarRule.Parse(text));
        var ev = Event("2025-01-06T09:00:00", "2025-01-06T10:00:00", text);
        Assert.Equal("calendar.errors.badRecurrence", ev.Normalize());
    }

    [Fact]
    public void UnsupportedRuleIsKeptVerbatimAndExpandsToItsStart()
    {
        // The expander does not apply BYSETPOS. The rule still normalizes, stays as written, and
        // expands to the first start only.
        var ev = Event("2025-01-06T09:00:00", "2025-01-06T10:00:00", "FREQ=MONTHLY;BYSETPOS=-1;BYDAY=FR");
        Assert.Null(ev.Normalize());
        Assert.Equal("FREQ=MONTHLY;BYSETPOS=-1;BYDAY=FR", ev.Recurrence);

        var occurrences = CalendarExpander.Expand(ev, new DateTime(2025, 1, 1), new DateTime(2025, 3, 1), Warsaw).ToList();
        Assert.Equal(new DateTime(2025, 1, 6, 9, 0, 0), Assert.Single(occurrences).Start);
    }

    [Fact]
    public void WeeklyExpansionSpendsTheCountOnExcludedDays()
    {
        // The excluded 8 January still uses up one of the four counts. Of 6, 8, 13 and 15 January,
        // only three occurrences come back.
        var ev = Event("2025-01-06T09:00:00", "2025-01-06T10:00:00", "FREQ=WEEKLY;BYDAY=MO,WE;COUNT=4", "2025-01-08");

        var occurrences = CalendarExpander.Expand(ev, new DateTime(2025, 1, 1), new DateTime(2025, 2, 1), Warsaw).ToList();

        Assert.Equal(["2025-01-06", "2025-01-13", "2025-01-15"], occurrences.Select(o => o.Key));
        // Warsaw is UTC+1 in January.
        Assert.Equal(new DateTime(2025, 1, 6, 8, 0, 0, DateTimeKind.Utc), occurrences[0].StartUtc);
        // Start and End stay in local wall-clock time; only StartUtc is converted.
        Assert.Equal(new DateTime(2025, 1, 6, 10, 0, 0), occurrences[0].End);
    }

    [Fact]
    public void MonthlyExpansionSkipsMonthsWithoutTheDay()
    {
        // A monthly rule on the 31st skips February and April, so COUNT=3 lands on 31 January, 31
        // March and 31 May.
        var ev = Event("2025-01-31T12:00:00", "2025-01-31T13:00:00", "FREQ=MONTHLY;COUNT=3");

        var starts = CalendarExpander.Expand(ev, new DateTime(2025, 1, 1), new DateTime(2026, 1, 1), Warsaw).Select(o => o.Start);

        Assert.Equal([new DateTime(2025, 1, 31, 12, 0, 0), new DateTime(2025, 3, 31, 12, 0, 0), new DateTime(2025, 5, 31, 12, 0, 0)], starts);
    }

    [Fact]
    public void TimesInTheSpringGapTakeTheOffsetBeforeTheChange()
    {
        // 30 March 2025, 02:30 does not exist in Warsaw; it is read with the winter offset.
        Assert.Equal(new DateTime(2025, 3, 30, 1, 30, 0, DateTimeKind.Utc), CalendarTime.ToUtc(new DateTime(2025, 3, 30, 2, 30, 0), Warsaw));
        // July is UTC+2 in Warsaw, so 10:00 UTC reads as 12:00 local. The test also expects an
        // unknown zone id to normalize to Europe/Warsaw.
        Assert.Equal(new DateTime(2025, 7, 1, 12, 0, 0), CalendarTime.FromUtc(new DateTime(2025, 7, 1, 10, 0, 0, DateTimeKind.Utc), Warsaw));
        Assert.Equal("Europe/Warsaw", CalendarTime.NormalizeZone("no/such-zone"));
    }

    [Fact]
    public void FeedWritesOccurrencesAsUtcEventsWithFoldedLines()
    {
        var ev = Event("2025-01-06T09:00:00", "2025-01-06T10:00:00", "FREQ=DAILY;COUNT=2");
        ev.Id = "ev1";
        // The ';' and ',' must be escaped in SUMMARY. The 80 extra characters push the line past
        // the fold limit.
        ev.Title = "Przegląd; serwerów, " + new string('x', 80);
        ev.Reminders = [15];
        var calendar = new CalendarInfo { Kind = CalendarKinds.Shared, Name = "Serwis" };
        var items = CalendarExpander.Expand(ev, new DateTime(2025, 1, 1), new DateTime(2025, 2, 1), Warsaw).Select(o => (calendar, o));

        var ics = CalendarIcs.Build("Mój kalendarz", items, new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        // Each occurrence gets its own UID: event id plus occurrence date. 09:00 in Warsaw in
        // January is written as 08:00Z.
        Assert.Contains("UID:ev1-2025-01-07@rcm\r\n", ics);
        Assert.Contains("DTSTART:20250106T080000Z\r\n", ics);
        Assert.Contains("SUMMARY:Przegląd\\; serwerów\\, xx", ics);
        Assert.Contains("TRIGGER:-PT15M", ics);
        Assert.Equal(2, ics.Split("BEGIN:VEVENT").Length - 1);
        // Every line, folded continuations included, stays within 75 bytes. Counting UTF-8 bytes
        // matters because 'ę' and 'ó' take two bytes each.
        Assert.All(ics.Split("\r\n"), line => Assert.True(System.Text.Encoding.UTF8.GetByteCount(line) <= 75));
    }

    [Fact]
    public void CalendarVisibilityFollowsOwnerGroupsAndTeams()
    {
        var anna = new AppUser { Id = "anna", Role = UserRole.User };
        var boss = new AppUser { Id = "boss", Role = UserRole.User };
        var teams = new List<Team> { new() { Id = "t1", ManagerUserId = "boss", MemberIds = ["anna"], GroupIds = ["g9"] } };
        var annaPersonal = new CalendarInfo { Kind = CalendarKinds.Personal, OwnerUserId = "anna" };
        var groupShared = new CalendarInfo { Kind = CalendarKinds.Shared, Everyone = false, GroupIds = ["g1"] };
        var teamCalendar = new CalendarInfo { Kind = CalendarKinds.Team, OwnerUserId = "t1" };

        Assert.True(CalendarAccess.CanSee(annaPersonal, anna, []));
        Assert.False(CalendarAccess.CanSee(annaPersonal, boss, []));
        // boss manages team t1, which has anna as a member. He sees her personal calendar only
        // when the team view is passed.
        Assert.True(CalendarAccess.CanSee(annaPersonal, boss, [], CalendarTeamView.Of(teams, "boss")));
        Assert.False(CalendarAccess.CanSee(groupShared, anna, ["g2"]));
        Assert.True(CalendarAccess.CanSee(groupShared, anna, ["g1"]));
        Assert.True(CalendarAccess.CanSee(teamCalendar, anna, [], CalendarTeamView.Of(teams, "anna")));
        Assert.True(CalendarAccess.CanWrite(teamCalendar, anna, CalendarTeamView.Of(teams, "anna")));
        // Without the team view, membership alone does not reveal the team calendar.
        Assert.False(CalendarAccess.CanSee(teamCalendar, anna, []));
        // An inactive user sees nothing, not even a calendar they own.
        Assert.False(CalendarAccess.CanSee(annaPersonal, new AppUser { Id = "anna", IsActive = false }, []));
        Assert.Equal(["g9"], TeamDirectory.GroupIdsOf(teams, "anna"));
    }
}
