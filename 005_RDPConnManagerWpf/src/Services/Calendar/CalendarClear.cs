/*
 * Clears one of the user's own writable calendars after asking first. It counts the calendar's
 * events on a worker thread and reports a failed count as an error. An empty calendar gets only an
 * info message. Otherwise it opens a confirmation dialog built on a view model that holds the
 * service, the calendar and the count.
 */
using System.IO;
using System.Net.Http;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Calendar;
using RDPConnManager.Wpf.Views.Calendar;

namespace RDPConnManager.Wpf.Services.Calendar;

/// <summary>Leeren eines eigenen, beschreibbaren Kalenders nach Rückfrage.</summary>
public static class CalendarClear
{
    public static async System.Threading.Tasks.Task<int?> RunAsync(IDialogService dialogs, CalendarService service, CalendarInfo calendar)
    {
        // Without clear support, without an API, or for automatic or read-only calendars, it
        // returns null before any server call.
        if (!service.SupportsClear || service.Api is not { } api || calendar.IsAutomatic || !calendar.CanWrite) return null;
        int count;
        // A default-bodied ICalendarApi throws NotSupportedException here, which the filter below
        // shows as a failed clear.
        try { count = (await System.Threading.Tasks.Task.Run(() => api.CountCalendarEvents(calendar.Id))).Events; }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException or NotSupportedException)
        { dialogs.Error(L.T("calendar.clear.failed"), ex); return null; }
        if (count == 0)
        {
            dialogs.Info(L.F("calendar.clear.empty", ("name", calendar.DisplayName)), L.T("calendar.clear.title"));
            return null;
        }
        CalendarClearViewModel model = new(service, calendar, count);
        // A cancelled or closed dialog (false or null) yields null instead of the view model's
        // Deleted value.
        return dialogs.ShowDialog(new CalendarClearWindow(model)) == true ? model.Deleted : null;
    }
}
