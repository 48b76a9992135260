/*
 * Holds one day cell of a month grid. The day number text is formatted once with L.Culture when
 * the cell is built. Only Hidden can change after construction.
 */
namespace RDPConnManager.Wpf.ViewModels.Calendar;

public sealed class CalendarMonthCell
{
    public CalendarMonthCell(DateTime date, bool isToday, bool isOtherMonth, bool isWeekend)
    {
        Date = date;
        DayText = date.Day.ToString(L.Culture);
        IsToday = isToday;
        IsOtherMonth = isOtherMonth;
        IsWeekend = isWeekend;
    }

    public DateTime Date { get; }

    public string DayText { get; }

    public bool IsToday { get; }

    public bool IsOtherMonth { get; }

    public bool IsWeekend { get; }

    public int Hidden { get; set; }
}
