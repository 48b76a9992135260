/*
 * Holds one day header of a multi-day grid, with weekend and today flags.
 */
namespace RDPConnManager.Wpf.ViewModels.Calendar;

public sealed record CalendarDayColumn(DateTime Date, string Weekday, string DayText, bool IsToday, bool IsWeekend);
