using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calendar;
using RDPConnManager.Wpf.ViewModels.Calendar;

namespace RDPConnManager.Tests.Calendar;

public class CalendarEditorTests
{
    private static CalendarEventEditorViewModel Editor()
    {
        var store = new ApiConnectionStore("https://rcm.example.test/", new FakeApiServer());
        var service = new CalendarService(new ApiCalendarApi(store));
        // 14 December 2026 is a Monday.
        var ev = new CalendarEvent
        {
            Title = "Backup", Start = "2026-12-14T09:00:00", End = "2026-12-14T10:00:00",
            TimeZone = CalendarTime.LocalZoneId(), Recurrence = "FREQ=DAILY", ExDates = ["2026-12-15"],
        };
        return new CalendarEventEditorViewModel(service, null, ev, null);
    }

    [Fact]
    public void EditorBuildsAWeeklySeriesWithTheCountClampedAndDropsItWhenRepeatIsOff()
    {
        var vm = Editor();
        // RepeatIndex 2 gives a weekly series and RepeatEndIndex 2 ends it after a count, as the
        // asserts below expect.
        vm.RepeatIndex = 2;
        vm.RepeatEndIndex = 2;
        vm.Count = "5000";
        var (ev, error) = vm.Build();
        Assert.Null(error);
        Assert.Equal(CalendarFrequency.Weekly, ev!.Rule!.Frequency);
        // The requested 5000 occurrences are clamped to 1000.
        Assert.Equal(1000, ev.Rule.Count);
        // The weekday comes from the start date, Monday 14 December.
        Assert.Equal([DayOfWeek.Monday], ev.Rule.Days);

        // Turning repeat off must also drop the exception dates, because they only apply to a
        // series.
        vm.RepeatIndex = 0;
        (ev, _) = vm.Build();
        Assert.Null(ev!.Recurrence);
        Assert.Empty(ev.ExDates);
    }

    [Fact]
    public void EditorRejectsAnEndBeforeTheStartAndAnUnreadableStart()
    {
        var vm = Editor();
        // 08:00 is before the 09:00 start. Once the start itself is unreadable, badTime is
        // reported instead.
        vm.EndTime = "08:00";
        Assert.Equal("calendar.errors.endBeforeStart", vm.Build().Error);
        vm.StartTime = "noon";
        Assert.Equal("calendar.errors.badTime", vm.Build().Error);
    }
}
