using System.Globalization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Tests;

public class WpfCalendarTests
{
    /// <summary>
    /// The title serves as both the event title and the occurrence label, and start and end fill
    /// both time pairs of the occurrence.
    /// </summary>
    private static CalendarOccurrence At(string title, DateTime start, DateTime end, bool allDay = false) =>
        new(new CalendarEvent { Title = title, AllDay = allDay }, start, end, title, start, end);

    [Fact]
    public void PeriodNamesRoundTripAndUnknownNamesGiveTheWeek()
    {
        foreach (var mode in Enum.GetValues<CalendarViewMode>())
            Assert.Equal(mode, CalendarPeriods.Parse(CalendarPeriods.Name(mode)));
        Assert.Equal(CalendarViewMode.Week, CalendarPeriods.Parse("fortnight"));
    }

    [Fact]
    public void RangesStartOnMondayAndMonthStepsLandOnTheFirst()
    {
        // December 13, 2026 is a Sunday with a time of day, so this checks that weeks run Monday
        // to Sunday and that the time is dropped.
        var sunday = new DateTime(2026, 12, 13, 15, 30, 0);
        Assert.Equal((new DateTime(2026, 12, 7), new DateTime(2026, 12, 14)), CalendarPeriods.Range(CalendarViewMode.Week, sunday));
        // The month grid starts on the Monday before December 1 and spans six weeks: November 30
        // plus 42 days is January 11, an exclusive end.
        Assert.Equal((new DateTime(2026, 11, 30), new DateTime(2027, 1, 11)), CalendarPeriods.Range(CalendarViewMode.Month, sunday));
        Assert.Equal((sunday.Date, sunday.Date.AddDays(30)), CalendarPeriods.Range(CalendarViewMode.Agenda, sunday));
        // Stepping a month from January 31 lands on February 1 rather than clamping to February
        // 28.
        Assert.Equal(new DateTime(2027, 2, 1), CalendarPeriods.Step(CalendarViewMode.Month, new DateTime(2027, 1, 31), 1));
        // Two weeks back from December 13 is November 29, with the time of day dropped.
        Assert.Equal(new DateTime(2026, 11, 29), CalendarPeriods.Step(CalendarViewMode.TwoWeeks, sunday, -1));
        Assert.Equal("December 2026", CalendarPeriods.Title(CalendarViewMode.Month, sunday, CultureInfo.GetCultureInfo("en-US")));
    }

    [Fact]
    public void DayLayoutPutsCloseStartsInLanesAndCascadesLateOnes()
    {
        var day = new DateTime(2026, 12, 14);
        var lanes = CalendarLayout.LayoutDays(
            [At("a", day.AddHours(9), day.AddHours(10)), At("b", day.AddHours(9.25), day.AddHours(10))], day, 1);
        // Starts 15 minutes apart sit side by side at half width each.
        Assert.Equal([0.0, 0.5], lanes.Select(b => b.Left));
        Assert.All(lanes, b => Assert.Equal(0.5, b.Width));

        var cascade = CalendarLayout.LayoutDays(
            [At("a", day.AddHours(9), day.AddHours(11)), At("b", day.AddHours(10), day.AddHours(11))], day, 1);
        Assert.All(cascade, b => Assert.True(b.Cascaded));
        // Starts an hour apart cascade instead, and the later box is indented to 0.3.
        Assert.Equal(0.3, cascade[1].Left, 3);

        // Past midnight the event is cut into two days; a 24-hour one goes to the all-day band.
        var night = CalendarLayout.LayoutDays(
            [At("n", day.AddHours(22), day.AddHours(26)), At("long", day, day.AddDays(1))], day, 2);
        // 22:00 is minute 1320 (22 × 60), so the night event splits at 1440; the
        // midnight-to-midnight event yields no timed box.
        Assert.Equal([(0, 1320.0, 1440.0, false, true), (1, 0.0, 120.0, true, false)],
            night.Select(b => (b.Day, b.StartMinutes, b.EndMinutes, b.ContinuesBefore, b.ContinuesAfter)));
    }

    [Fact]
    public void WeekLayoutKeepsMultiDayBarsOnTopAndEndsAtMidnightOnThePreviousDay()
    {
        var monday = new DateTime(2026, 12, 14);
        var bars = CalendarLayout.LayoutWeek(
        [
            At("single", monday.AddDays(1).AddHours(9), monday.AddDays(1).AddHours(10)),
            At("trip", monday, monday.AddDays(3), allDay: true),
            At("before", monday.AddDays(-2), monday.AddDays(1)),
        ], monday, 7);
        var trip = bars.Single(b => b.Occurrence.Event.Title == "trip");
        // The trip ends at Thursday midnight, which is exclusive, so it covers three columns,
        // Monday to Wednesday.
        Assert.Equal((0, 3), (trip.StartColumn, trip.Span));
        var before = bars.Single(b => b.Occurrence.Event.Title == "before");
        // Starting two days before the week, the bar is clipped to Monday and flagged as
        // continuing.
        Assert.Equal((0, 1, true), (before.StartColumn, before.Span, before.ContinuesBefore));
        // Under the trip, the single entry shares the second row with the clipped bar.
        Assert.Equal((1, 1), (before.Lane, bars.Single(b => b.Occurrence.Event.Title == "single").Lane));
        // 37 minutes snaps to 30.
        Assert.Equal(30, CalendarLayout.Snap(37));
    }
}
