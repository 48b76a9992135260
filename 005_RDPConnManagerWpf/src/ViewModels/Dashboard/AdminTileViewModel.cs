/*
 * Dashboard tile that shows a short admin health summary built from one server status snapshot.
 * LoadRemoteAsync fetches the status through the host API, when there is one, and stores it in
 * _status. Problems, Badge, BadgeColor and Chips are all computed again from that field on every
 * read, so they always reflect the latest load. Before any data arrives Badge is null and Chips is
 * empty.
 */
using System.Windows.Media;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Dashboard;
using WpfColor = System.Windows.Media.Color;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>
/// Dlazdice: mini health admina (online, tunely, brany, backup). Bez pripojeni k API se nic nenacita.
/// </summary>
public sealed class AdminTileViewModel : DashTileViewModel
{
    /// <summary>
    /// The tile's only state. It stays null until a load succeeds.
    /// </summary>
    private ServerStatus? _status;

    public sealed record Chip(string Label, string Value, WpfColor? Color);

    public AdminTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    public override TimeSpan? RefreshEvery => TimeSpan.FromMinutes(2);
    public override Action? HeaderClick => Host.ShowManager;
    public override bool HasData => _status is not null;

    public ServerStatus? Status => _status;

    /// <summary>Problemove sluzby (varovani nebo chyba), nejhorsi nahore.</summary>
    public List<ServiceCheck> Problems => _status?.Services
        .Where(s => s.Health is ServiceHealth.Warning or ServiceHealth.Error)
        .OrderByDescending(s => s.Health).ToList() ?? [];

    /// <summary>
    /// Problems is rebuilt on each access, so this expression runs the service query twice. For
    /// example, two warning services give the localized count text for 2.
    /// </summary>
    public override string? Badge => _status is null
        ? null
        : Problems.Count > 0 ? L.N("reports.dashboard.toCheck", Problems.Count) : "OK";

    /// <summary>
    /// With no status Problems is empty, so the colour falls through to Ok even while Badge is
    /// null.
    /// </summary>
    public override WpfColor? BadgeColor => Problems.Any(p => p.Health == ServiceHealth.Error)
        ? DashColors.Err
        : Problems.Count > 0 ? DashColors.Warn : DashColors.Ok;

    /// <summary>Souhrnne udaje o stavu serveru; bez dat prazdny seznam.</summary>
    public List<Chip> Chips
    {
        get
        {
            // Reads the field once so that all four chips come from the same snapshot.
            var s = _status;
            if (s is null) return [];
            // Case is ignored when counting logins, so sessions for "Admin" and "admin" count as
            // one user. Tunnels turn red when any tunnel failed, and gateways turn red when fewer
            // are online than the total. The backup chip shows the time of day for a backup made
            // today and day.month otherwise. It warns when the backup is missing, cannot be parsed
            // or is more than 26 hours old, so a backup at 22:00 yesterday is still fine at 23:00
            // today (25 hours).
            return
            [
                new(L.T("reports.dashboard.chip.signedIn"),
                    s.Online.Select(o => o.Login).Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(), null),
                new(L.T("reports.dashboard.chip.tunnels"), $"{s.TunnelsUp}/{s.TunnelsTotal}",
                    s.TunnelsFailed > 0 ? DashColors.Err : null),
                new(L.T("reports.dashboard.chip.gateways"), $"{s.GatewaysOnline}/{s.GatewaysTotal}",
                    s.GatewaysOnline < s.GatewaysTotal ? DashColors.Err : null),
                new(L.T("reports.dashboard.chip.backup"),
                    s.LastBackup is not null && DateTime.TryParse(s.LastBackup, out var b)
                        ? b.Date == DateTime.Today ? b.ToString("HH:mm") : b.ToString("dd.MM")
                        : L.T("reports.dashboard.chip.none"),
                    s.LastBackup is null || !DateTime.TryParse(s.LastBackup, out var bb)
                        || DateTime.Now - bb > TimeSpan.FromHours(26) ? DashColors.Warn : null),
            ];
        }
    }

    protected override Task LoadRemoteAsync()
    {
        // Without an API client nothing loads, so HasData stays false.
        if (Host.Api is not { } api) return Task.CompletedTask;
        return LoadAsync(api.GetServerStatus, s => _status = s);
    }

    public void OpenManager() => Host.ShowManager();
}
