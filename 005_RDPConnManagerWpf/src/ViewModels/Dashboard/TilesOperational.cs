/*
 * Two dashboard tiles that turn data into display rows. One lists items from the host's store that
 * expire within 30 days of today, keeps only those whose client the host lets the user see, and
 * sorts them by days left. The other lists the next occurrences from CalendarService. Each tile's
 * LoadRemoteAsync fills or refreshes its source, and HasData, Badge, BadgeColor and Rows are
 * computed from that state each time they are read. Opening a row leads to the item's client card
 * or to the calendar on the occurrence's date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calendar;
using RDPConnManager.Wpf.ViewModels.Calendar;
using RDPConnManager.Wpf.Views.Dashboard;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>
/// Vencimientos: certificados, dominios y contratos que caducan pronto, con el mismo cálculo que usa Informes.
/// </summary>
public sealed class TermsTileViewModel : DashTileViewModel
{
    /// <summary>
    /// Null until the first load finishes, which is what HasData reports; an empty list means the
    /// load finished with nothing due.
    /// </summary>
    private List<ExpiringItem>? mItems;

    /// <summary>Infraestructura, no datos del usuario: cada diez minutos basta.</summary>
    public override TimeSpan? RefreshEvery => TimeSpan.FromMinutes(10);

    public TermsTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    public override Action? HeaderClick => () => Host.ShowExpiring();

    public override bool HasData => mItems != null;
    /// <summary>
    /// No badge both before loading and when the list is empty; three items show "3".
    /// </summary>
    public override string? Badge => mItems is { Count: > 0 } list ? list.Count.ToString() : null;
    /// <summary>
    /// Red as soon as one item is past its date (DaysLeft below zero), otherwise amber, including
    /// when nothing is loaded.
    /// </summary>
    public override Color? BadgeColor => mItems?.Any(i => i.DaysLeft < 0) == true ? DashColors.Err : DashColors.Warn;

    /// <summary>
    /// Rebuilt from mItems on every read. The detail adds the until-date only when ValidUntil
    /// parses as a date. The right-hand text maps negative days to overdue, 0 to today, 1 to
    /// tomorrow and any other value to a day count. Its colour is red when overdue, amber up to 7
    /// days and muted beyond, so 5 days left gives amber.
    /// </summary>
    public IReadOnlyList<TermRow>? Rows => mItems?.Select(i => new TermRow(
        i,
        i.ClientName + " – " + i.Title,
        i.CategoryName + (DateTime.TryParse(i.ValidUntil, out var until)
            ? "  •  " + L.F("reports.dashboard.until", ("date", until.ToString("d"))) : ""),
        i.DaysLeft < 0 ? L.T("reports.reminder.overdue")
            : i.DaysLeft == 0 ? L.T("reports.expiring.today")
            : i.DaysLeft == 1 ? L.T("reports.expiring.tomorrow")
            : L.N("reports.expiring.days", i.DaysLeft),
        i.DaysLeft < 0 ? DashColors.Err : (i.DaysLeft <= 7 ? DashColors.Warn : DashColors.Off))).ToList();

    protected override Task LoadRemoteAsync()
    {
        // Store and host are read once here, so the loader and its callback use the instances
        // current when the load started.
        var store = Host.Store;
        var host = Host;
        // The cut-off passed to the store is 30 days after today.
        return LoadAsync(() => store.GetExpiringItems(DateTime.Today.AddDays(30)),
            list => mItems = list.Where(i => host.CanSeeClient(i.ClientId)).OrderBy(i => i.DaysLeft).ToList());
    }

    public void Open(TermRow row) => Host.OpenClientCard(row.Item.ClientId);

    /// <param name="Right">Lo que aparece a la derecha: los días que quedan, o un indicador.</param>
    public sealed record TermRow(ExpiringItem Item, string Title, string Detail, string Right, Color Color);
}

/// <summary>
/// Próximos eventos del calendario. La fuente es <see cref="CalendarService"/>, no el almacén remoto.
/// </summary>
public sealed class EventsTileViewModel : DashTileViewModel
{
    public EventsTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model)
    {
        // Subscribing here lets calendar changes redraw the rows without waiting for the
        // one-minute refresh.
        CalendarService.AnyChanged += OnCalendarChanged;
    }

    private void OnCalendarChanged() => RefreshLocal();

    /// <summary>Si el calendario está activado ahora.</summary>
    public bool IsOn => CalendarService.IsOnNow;

    public override TimeSpan? RefreshEvery => TimeSpan.FromMinutes(1); // que "ahora" no se quede atrasado

    public override Action? HeaderClick => () => Features.OpenCalendar(null);

    /// <summary>
    /// With the calendar off, the tile counts as having data and is not left waiting. When it is
    /// on, data means a current service with at least one calendar.
    /// </summary>
    public override bool HasData => !IsOn || CalendarService.Current?.Calendars.Count > 0;
    public override string? Badge => Rows is { Count: > 0 } r ? r.Count.ToString() : null;
    /// <summary>
    /// Only an occurrence happening now gets the red right colour, so the badge turns red just in
    /// that case.
    /// </summary>
    public override Color? BadgeColor => Rows?.Any(r => r.RightColor == DashColors.Err) == true ? DashColors.Err : DashColors.Off;

    public IReadOnlyList<EventRow>? Rows
    {
        get
        {
            var service = CalendarService.Current;
            // No rows when there is no service, it is switched off, or it has no calendars.
            if (service is not { IsOn: true, Calendars.Count: > 0 }) return null;

            var now = service.UtcNow;
            var today = service.LocalNow.Date;
            return service.Next(8).Select(o =>
            {
                var cal = service.Calendar(o.Event.CalendarId);
                // Day label: today, tomorrow, or a short weekday-and-date in the UI culture,
                // capitalised.
                var day = o.Start.Date == today ? L.T("calendar.text.today")
                    : o.Start.Date == today.AddDays(1) ? L.T("calendar.text.tomorrow")
                    : CalendarPeriods.Capitalize(o.Start.ToString("ddd d MMM", L.Culture), L.Culture);
                // Minutes from now to the start, both in UTC. The right-hand text is chosen in
                // this order: "now" in red while active; then, under 60 minutes, "in N minutes" in
                // amber, rounded up with a minimum of 1 (12.3 gives 13, 0.2 gives 1); then the
                // start time for later today; otherwise the day label.
                var until = (o.StartUtc - now).TotalMinutes;
                var (right, rightColor) = o.IsActiveAt(now)
                    ? (L.T("calendar.tile.now"), (Color?)DashColors.Err)
                    : until < 60 ? (L.N("calendar.tile.inMinutes", Math.Max(1, (int)Math.Ceiling(until))), (Color?)DashColors.Warn)
                    : o.Start.Date == today ? (CalendarText.Time(o.Start), (Color?)DashColors.Off)
                    : (day, (Color?)DashColors.Off);
                // All-day occurrences show only the day, and others add their time range. The
                // calendar name is appended when the calendar was found.
                var detail = (o.AllDay ? day : day + "  " + CalendarText.Range(o))
                    + (cal is not null ? "  •  " + cal.DisplayName : "");
                // The glyph depends on the calendar: shared, automatic, or neither; a calendar
                // that was not found gets the last one.
                return new EventRow(
                    o,
                    o.Event.Title,
                    detail,
                    right,
                    rightColor,
                    CalendarText.ColorOf(cal?.Color),
                    cal is { IsShared: true } ? "\uE821" : cal is { IsAutomatic: true } ? "\uE823" : "\uE787");
            }).ToList();
        }
    }

    /// <summary>
    /// The service is refreshed only when it is on, but RefreshLocal runs in every case, so the
    /// rows also follow the calendar being switched off.
    /// </summary>
    protected override async Task LoadRemoteAsync()
    {
        var service = CalendarService.Current;
        if (service is { IsOn: true })
        {
            await service.RefreshAsync(false);
        }
        RefreshLocal();
    }

    /// <summary>
    /// The date is formatted culture-independently, so the calendar receives the same text in every
    /// UI language.
    /// </summary>
    public void Open(EventRow row) => Features.OpenCalendar(row.Occurrence.Start.ToString("yyyy-MM-dd",
        System.Globalization.CultureInfo.InvariantCulture));

    /// <param name="Detail">Fecha y, si procede, el calendario de procedencia.</param>
    /// <param name="Right">Lo que aparece a la derecha: la hora, «ahora» o un aviso.</param>
    public sealed record EventRow(CalendarOccurrence Occurrence, string Title, string Detail,
        string Right, Color? RightColor, Color Color, string Glyph);
}
