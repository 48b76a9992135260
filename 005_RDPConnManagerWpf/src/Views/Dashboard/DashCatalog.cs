/*
 * Describes each dashboard tile kind and keeps the lookup tables the dashboard reads: the tile
 * kinds, the clock's time zones and the default action bar. `Kinds` and `Zones` build new arrays
 * on every read, so their display texts come from `L.T` at the moment of access. `Of` resolves a
 * stored type id to a kind. `Available` asks an `IDashboardHost` whether that kind can be shown,
 * based on the server connection, admin rights, the calendar switch or a shared store.
 * `DefaultActions` holds `DashAction` ids that `MainDashboardHost.Actions` also creates, though it
 * adds "messages" and "vpn" only when `Api` is set.
 */
using System.Windows;
using System.Windows.Media;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// Rodzaj kafla pulpitu: identyfikator, nazwa, opis, ikona, kolor i domyślny
/// rozmiar. Wszystkie rodzaje zbiera <see cref="DashCatalog"/>.
/// </summary>
public sealed record DashTileKind(
    string Type,
    string Name,
    string Description,
    string Glyph,
    Color Color,
    string DefaultSize);

/// <summary>
/// Katalog rodzajów kafli pulpitu, stref czasowych zegara i domyślnych akcji.
/// </summary>
public static class DashCatalog
{
    /// <summary>
    /// Wszystkie rodzaje kafli; tworzone przy każdym odczycie, by nazwy
    /// szły za bieżącym językiem.
    /// </summary>
    public static DashTileKind[] Kinds => new DashTileKind[]
    {
        new("stats", L.T("reports.dashboard.tile.stats.name"), L.T("reports.dashboard.tile.stats.description"), "\uE9D2", DashColors.Blue, "l"),
        new("weather", L.T("reports.dashboard.tile.weather.name"), L.T("reports.dashboard.tile.weather.description"), "\uE706", DashColors.Amber, "m"),
        new("clock", L.T("reports.dashboard.tile.clock.name"), L.T("reports.dashboard.tile.clock.description"), "\uE823", DashColors.Violet, "s"),
        new("tunnels", L.T("reports.dashboard.tile.tunnels.name"), L.T("reports.dashboard.tile.tunnels.description"), "\uEBD2", DashColors.Green, "m"),
        new("messages", L.T("reports.dashboard.tile.messages.name"), L.T("reports.dashboard.tile.messages.description"), "\uE715", DashColors.Blue, "m"),
        new("people", L.T("reports.dashboard.tile.people.name"), L.T("reports.dashboard.tile.people.description"), "\uE716", DashColors.Teal, "m"),
        new("worktime", L.T("reports.dashboard.tile.worktime.name"), L.T("reports.dashboard.tile.worktime.description"), "\uE821", DashColors.Orange, "s"),
        new("recent", L.T("reports.dashboard.tile.recent.name"), L.T("reports.dashboard.tile.recent.description"), "\uE81C", DashColors.Slate, "m"),
        new("favorites", L.T("reports.dashboard.tile.favorites.name"), L.T("reports.dashboard.tile.favorites.description"), "\uE735", DashColors.Amber, "m"),
        new("terms", L.T("reports.dashboard.tile.terms.name"), L.T("reports.dashboard.tile.terms.description"), "\uE787", DashColors.Red, "m"),
        new("quick", L.T("reports.dashboard.tile.quick.name"), L.T("reports.dashboard.tile.quick.description"), "\uE768", DashColors.Green, "m"),
        new("note", L.T("reports.dashboard.tile.note.name"), L.T("reports.dashboard.tile.note.description"), "\uE70B", DashColors.Amber, "s"),
        new("admin", L.T("reports.dashboard.tile.admin.name"), L.T("reports.dashboard.tile.admin.description"), "\uE705", DashColors.Red, "m"),
        new("budgets", L.T("reports.dashboard.tile.budgets.name"), L.T("reports.dashboard.tile.budgets.description"), "\uE9D2", DashColors.Orange, "m"),
        new("report", L.T("reports.dashboard.tile.report.name"), L.T("reports.dashboard.tile.report.description"), "\uE9D2", DashColors.Violet, "m"),
        new("events", L.T("calendar.tile.name"), L.T("calendar.tile.description"), "\uE787", DashColors.Blue, "m"),
    };

    /// <summary>
    /// Matching uses exact, case-sensitive string equality, and any id with no match falls back to
    /// the first kind ("stats") instead of null, so callers always get a kind; for example,
    /// `Of("Clock")` or `Of(null)` returns the stats kind. Every call rebuilds `Kinds`, so the
    /// returned name and description follow the current language.
    /// </summary>
    public static DashTileKind Of(string type) => Kinds.FirstOrDefault(k => k.Type == type) ?? Kinds[0];

    /// <summary>
    /// Czy rodzaj kafla jest dostępny dla danego hosta: część wymaga serwera,
    /// uprawnień administratora, włączonego kalendarza albo wspólnej bazy;
    /// pozostałe muszą być znanym rodzajem układu.
    /// </summary>
    public static bool Available(string type, IDashboardHost host) => type switch
    {
        "weather" or "tunnels" or "budgets" or "messages" or "report" => host.Api is not null,
        "admin" => host.Api is not null && host.IsAdmin,
        "events" => Services.Calendar.CalendarService.IsOnNow,
        "people" => host.Store.IsShared,
        _ => DashboardLayout.Types.Contains(type),
    };

    /// <summary>Miasta wyboru strefy czasowej, w kolejności pokazywania.</summary>
    public static (string Id, string Name)[] Zones => new (string, string)[]
    {
        ("Etc/UTC", "UTC"),
        ("Europe/London", L.T("reports.dashboard.zone.london")), ("Europe/Lisbon", L.T("reports.dashboard.zone.lisbon")), ("Europe/Berlin", L.T("reports.dashboard.zone.berlin")), ("Europe/Kiev", L.T("reports.dashboard.zone.kyiv")), ("Europe/Istanbul", L.T("reports.dashboard.zone.istanbul")),
        ("Asia/Dubai", L.T("reports.dashboard.zone.dubai")), ("Asia/Kolkata", L.T("reports.dashboard.zone.delhi")), ("Asia/Singapore", L.T("reports.dashboard.zone.singapore")), ("Asia/Shanghai", L.T("reports.dashboard.zone.shanghai")), ("Asia/Tokyo", L.T("reports.dashboard.zone.tokyo")),
        ("Australia/Sydney", L.T("reports.dashboard.zone.sydney")),
        ("America/New_York", L.T("reports.dashboard.zone.newYork")), ("America/Chicago", L.T("reports.dashboard.zone.chicago")), ("America/Los_Angeles", L.T("reports.dashboard.zone.losAngeles")), ("America/Sao_Paulo", L.T("reports.dashboard.zone.saoPaulo")),
    };

    /// <summary>Domyślny zestaw akcji paska.</summary>
    public static readonly string[] DefaultActions =
    {
        "quick", "newconn", "messages", "vpn", "work", "terms",
    };
}
