/*
 * Groups one week's month cells with the WeekBar items laid over them.
 */
namespace RDPConnManager.Wpf.ViewModels.Calendar;

public sealed record CalendarWeekRow(DateTime Start, IReadOnlyList<CalendarMonthCell> Cells, IReadOnlyList<WeekBar> Bars);
