/*
 * Holds one cell of a small month picker, with period and event markers.
 */
namespace RDPConnManager.Wpf.ViewModels.Calendar;

public sealed record CalendarMiniDay(DateTime Date, string Text, bool IsToday, bool IsOtherMonth, bool InPeriod, bool HasEvents);
