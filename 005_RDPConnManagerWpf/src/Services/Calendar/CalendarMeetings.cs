using System.Net.Http;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Calls;
using RDPConnManager.Wpf.Views.Calls;

namespace RDPConnManager.Wpf.Services.Calendar;

/// <summary>Zusammenspiel des Kalenders mit den Anrufen: Beitrittsfenster, "Jetzt starten"
/// (Besprechungsauswahl öffnen) und Beitritt zu einer geplanten Besprechung über ICallManager/CallUiController.</summary>
public static class CalendarMeetings
{
    /// <summary>Teilnehmer und Veranstalter: ab 10 Min. bzw. 24 Std. vor Beginn bis 30 Min. nach Ende.
    /// Alle Zeiten in UTC.</summary>
    public static readonly TimeSpan EarlyJoin = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Organizers may open the meeting a full day early; everyone else has ten minutes.
    /// </summary>
    public static readonly TimeSpan EarlyOrganizer = TimeSpan.FromHours(24);
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Replaceable so the join logic can run without the real call services.
    /// </summary>
    public static Func<ICallManager?> Manager { get; set; } = () => CallServices.Manager;

    public static Action<System.Windows.Window> OpenPicker { get; set; } =
        over => CallUiController.Current?.OpenMeetingPicker(over);

    public static bool JoinWindowOpen(CalendarOccurrence o, DateTime nowUtc, bool organizer)
    {
        // All-day entries and non-meetings never have a join window, whatever the time.
        if (!o.Event.Meeting || o.AllDay) return false;
        TimeSpan early = organizer ? EarlyOrganizer : EarlyJoin;
        // The start bound is inclusive and the end bound exclusive: at exactly end plus 30 minutes
        // joining is closed.
        return nowUtc >= o.StartUtc - early && nowUtc < o.EndUtc + Grace;
    }

    /// <summary>Anrufe sind verfügbar.</summary>
    public static bool CanStartNow
    {
        get { var m = Manager(); return m is { Available: true }; }
    }

    public static void StartNow(System.Windows.Window over) => OpenPicker(over);

    /// <summary>Tritt einer geplanten Besprechung bei; Fehler werden als Warnung gemeldet.</summary>
    public static async System.Threading.Tasks.Task<bool> JoinAsync(string eventId, string occurrenceKey, IDialogService dialogs)
    {
        var manager = Manager();
        // An unavailable manager is reported as a warning and never throws.
        if (manager is not { Available: true })
        {
            dialogs.Warning(L.T("calendar.meeting.callsUnavailable"), L.T("calendar.meeting.joinFailed"));
            return false;
        }
        // A null result from the manager counts as a failed join, but no warning is shown for it.
        try { return await manager.JoinMeetingAsync(eventId, occurrenceKey) is not null; }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or System.IO.IOException or NotSupportedException)
        { dialogs.Warning(ex.Message, L.T("calendar.meeting.joinFailed")); return false; }
    }
}
