/*
 * Keeps the admin dashboard's status tiles, problem list and online-session list in step with the
 * server status snapshot. Reload fetches the snapshot off the UI thread through
 * ApiConnectionStore.GetServerStatus, and Fill then rebuilds every list from it, assigning each
 * through Set so bindings refresh. A 30-second DispatcherTimer calls Reload between PageActivated
 * and PageClosed or OnClosed. The _loading flag drops reloads that overlap, whether they come from
 * the timer or the refresh command. A failed load shows the error in Info and keeps whatever Fill
 * last produced.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Dados do resumo do dashboard (<c>/admin/dashboard-data</c>) — serviços, servidor,
/// conexões VPN, gateways, agentes, backup e uso de logs.
/// </summary>
public sealed class DashboardViewModel : WindowViewModel
{
    private readonly ApiConnectionStore _api;
    /// <summary>
    /// Receives a tab name such as "vpn" or "services", taken from a tile's or problem row's Target
    /// through NavigateCommand.
    /// </summary>
    private readonly System.Action<string> _navigate;
    /// <summary>
    /// Built in the field initializer, so it ticks on the dispatcher of the thread that creates the
    /// view model; it stays stopped until PageActivated.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = System.TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Reentrancy guard: it is set before the await and cleared in finally, so a tick or refresh
    /// that arrives during a slow request is skipped, not queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set by Fill and never cleared; after a failure it chooses between the "stale" text and an
    /// empty one.
    /// </summary>
    private bool _filled;
    private bool _isBusy;
    private bool _hasData;
    private string _updatedText = "";
    private string? _problemsBadge;
    /// <summary>
    /// Starts true so skeletons show until the first load succeeds or fails.
    /// </summary>
    private bool _showSkeleton = true;
    private bool _nobodyOnline;
    private string? _onlineBadge;
    private IReadOnlyList<StatTile> _tiles = System.Array.Empty<StatTile>();
    private IReadOnlyList<ProblemRow> _problems = System.Array.Empty<ProblemRow>();
    private IReadOnlyList<OnlineRow> _online = System.Array.Empty<OnlineRow>();

    /// <summary>Faixa de erro local.</summary>
    public InfoBarState Info { get; } = new();

    public DashboardViewModel(ApiConnectionStore api, System.Action<string> navigate)
    {
        _api = api;
        _navigate = navigate;
        // Reload is async void, so the tick handler returns at once and any overlap is handled by
        // _loading.
        _timer.Tick += (_, _) => Reload();
        NavigateCommand = new RelayCommand<string>(target =>
        {
            // A null command parameter is ignored rather than passed to the navigation callback.
            if (target is not null) _navigate(target);
        });
        RefreshCommand = new RelayCommand(() => Reload());
    }

    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }

    public string UpdatedText { get => _updatedText; private set => Set(ref _updatedText, value); }

    /// <summary>True antes do primeiro carregamento — esqueletos discretos.</summary>
    public bool ShowSkeleton { get => _showSkeleton; private set => Set(ref _showSkeleton, value); }

    public bool HasData { get => _hasData; private set => Set(ref _hasData, value); }

    public IReadOnlyList<StatTile> Tiles { get => _tiles; private set => Set(ref _tiles, value); }

    public IReadOnlyList<ProblemRow> Problems { get => _problems; private set => Set(ref _problems, value); }

    public string? ProblemsBadge { get => _problemsBadge; private set => Set(ref _problemsBadge, value); }

    public IReadOnlyList<OnlineRow> Online { get => _online; private set => Set(ref _online, value); }

    public bool NobodyOnline { get => _nobodyOnline; private set => Set(ref _nobodyOnline, value); }

    public string? OnlineBadge { get => _onlineBadge; private set => Set(ref _onlineBadge, value); }

    public ICommand NavigateCommand { get; }

    public ICommand RefreshCommand { get; }

    /// <summary>Chamado quando o item "Dashboard" é ativado — inicia o auto-refresh de 30 s.</summary>
    public void PageActivated()
    {
        // Loads at once instead of waiting 30 seconds for the first tick.
        Reload();
        _timer.Start();
    }

    /// <summary>Chamado ao sair do dashboard — pausa o auto-refresh.</summary>
    public void PageClosed() => _timer.Stop();

    /// <summary>
    /// Stops the timer when the window closes, so ticks no longer reload into a closed view.
    /// </summary>
    public override void OnClosed() => _timer.Stop();

    /// <summary>
    /// Only the server fetch runs on the thread pool. The await resumes on the caller's context, so
    /// when Reload is started from the UI thread, Fill and the property setters run there.
    /// </summary>
    private async void Reload()
    {
        if (_loading) return;
        _loading = true;
        IsBusy = true;
        UpdatedText = L.T("admin.dashboard.checking");
        ServerStatus s;
        try
        {
            s = await Task.Run(_api.GetServerStatus);
        }
        catch (System.Exception ex)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.dashboard.loadFailed"), ex.Message);
            // If the first load fails, the text is empty. If a later load fails, the stale text
            // appears beside the tiles already shown.
            UpdatedText = _filled ? L.T("admin.dashboard.stale") : "";
            // Hides the skeletons even on failure so they do not stay up forever; HasData remains
            // false until a Fill.
            ShowSkeleton = false;
            return;
        }
        finally
        {
            // Runs before the early return in catch and before Fill, so the flag is cleared on
            // both paths.
            _loading = false;
            IsBusy = false;
        }

        Info.IsOpen = false;
        Fill(s);
    }

    /// <summary>Preenche os blocos a partir da resposta de <c>/admin/dashboard-data</c> (mesmos nomes de campo da API).</summary>
    public void Fill(ServerStatus s)
    {
        _filled = true;
        Info.IsOpen = false;
        ShowSkeleton = false;
        HasData = true;

        // If StartedAt is missing or does not parse, the start falls back to now and uptime shows
        // as zero.
        var started = System.DateTime.TryParse(s.StartedAt, out var st) ? st : System.DateTime.Now;
        // Example: 1 day 5 h 30 min gives TotalDays 1.23, so the days template gets days=1 and
        // hours=5. A value of 3 h 20 min uses the hours template with hours=3 and minutes=20.
        var uptime = System.DateTime.Now - started;
        var svcErr = s.Services.Count(x => x.Health == ServiceHealth.Error);
        var svcWarn = s.Services.Count(x => x.Health == ServiceHealth.Warning);
        // The backup tile takes its tone from the first check in the "backups" section, or Off
        // when there is none.
        var backupHealth = s.Services.FirstOrDefault(x => ServiceSections.Of(x) == "backups")?.Health
                           ?? ServiceHealth.Off;

        // Tiles appear in this order. The services value shows the error count ahead of the
        // warning count, and its detail uses the warnings variant only when errors and warnings
        // both exist. The online value counts distinct logins without regard to case, so "Ana" and
        // "ana" count once. The tunnel tile turns Warning on any failure, Success when tunnels
        // exist, and Normal otherwise. A missing gateway gives Error, a missing agent gives
        // Warning, and a total of zero gives Off. The log tile is Success when there are only
        // warnings.
        var tiles = new List<StatTile>
        {
            new(L.T("admin.dashboard.tiles.services.title"),
                svcErr > 0 ? L.N("admin.dashboard.tiles.services.errors", svcErr)
                : svcWarn > 0 ? L.N("admin.dashboard.tiles.services.warnings", svcWarn)
                : L.T("admin.dashboard.tiles.services.allOk"),
                svcErr > 0 && svcWarn > 0
                    ? L.N("admin.dashboard.tiles.services.checkedWithWarnings", s.Services.Count, ("warnings", svcWarn))
                    : L.N("admin.dashboard.tiles.services.checked", s.Services.Count),
                HealthTone(svcErr > 0 ? ServiceHealth.Error : svcWarn > 0 ? ServiceHealth.Warning : ServiceHealth.Ok),
                "services", "\uE9D9"),
            new(L.T("admin.dashboard.tiles.server.title"),
                L.F("admin.dashboard.tiles.server.version", ("version", s.Version)),
                L.F("admin.dashboard.tiles.server.detail",
                    ("machine", s.Machine),
                    ("memory", s.MemoryMb),
                    ("uptime", uptime.TotalDays >= 1
                        ? L.F("admin.dashboard.tiles.server.uptimeDays", ("days", (int)uptime.TotalDays), ("hours", uptime.Hours))
                        : L.F("admin.dashboard.tiles.server.uptimeHours", ("hours", uptime.Hours), ("minutes", uptime.Minutes)))),
                Tone.Normal, "logs", "\uE968"),
            new(L.T("admin.dashboard.tiles.online.title"),
                s.Online.Select(o => o.Login).Distinct(System.StringComparer.OrdinalIgnoreCase).Count().ToString(),
                L.N("admin.dashboard.tiles.online.detail", s.Users, ("connections", s.ActiveConnections)),
                Tone.Normal, "users", "\uE716"),
            new(L.T("admin.dashboard.tiles.tunnels.title"), $"{s.TunnelsUp} / {s.TunnelsTotal}",
                s.TunnelsFailed > 0 ? L.N("admin.dashboard.tiles.tunnels.failed", s.TunnelsFailed) : L.T("admin.dashboard.tiles.tunnels.detail"),
                s.TunnelsFailed > 0 ? Tone.Warning : (s.TunnelsTotal > 0 ? Tone.Success : Tone.Normal),
                "vpn", "\uE72E"),
            new(L.T("admin.dashboard.tiles.gateways.title"), $"{s.GatewaysOnline} / {s.GatewaysTotal}",
                L.T("admin.dashboard.tiles.gateways.detail"),
                HealthTone(s.GatewaysOnline < s.GatewaysTotal ? ServiceHealth.Error : s.GatewaysTotal == 0 ? ServiceHealth.Off : ServiceHealth.Ok),
                "gateways", "\uE839"),
            new(L.T("admin.dashboard.tiles.agents.title"), $"{s.AgentsOnline} / {s.AgentsTotal}",
                L.T("admin.dashboard.tiles.agents.detail"),
                HealthTone(s.AgentsOnline < s.AgentsTotal ? ServiceHealth.Warning : s.AgentsTotal == 0 ? ServiceHealth.Off : ServiceHealth.Ok),
                "services", "\uE7F4"),
            new(L.T("admin.dashboard.tiles.backup.title"),
                s.LastBackup is null ? L.T("admin.dashboard.tiles.backup.none")
                : System.DateTime.TryParse(s.LastBackup, out var bk) ? bk.ToString("g") : s.LastBackup,
                L.T("admin.dashboard.tiles.backup.detail"),
                HealthTone(backupHealth), "backups", "\uE74E"),
            new(L.T("admin.dashboard.tiles.log.title"), $"{s.LogErrorsToday} / {s.LogWarningsToday}",
                L.T("admin.dashboard.tiles.log.detail"),
                s.LogErrorsToday > 0 ? Tone.Error : Tone.Success, "logs", "\uE8FD"),
        };
        // Replacing the whole list, not changing it in place, is what raises the change
        // notification for the grid.
        Tiles = tiles;

        // Only Error and Warning checks become rows, ordered by descending ServiceHealth value;
        // each row's Target comes from TargetOf.
        var problems = s.Services
            .Where(x => x.Health is ServiceHealth.Error or ServiceHealth.Warning)
            .OrderByDescending(x => x.Health)
            .Select(check => new ProblemRow
            {
                Title = check.Category + ": " + check.Name,
                Detail = check.Detail,
                Tone = AdminUi.HealthTone(check.Health),
                Target = TargetOf(check),
            })
            .ToList();
        // Adds a success row with no Target when nothing is wrong, so the list is never empty.
        if (problems.Count == 0)
            problems.Add(new ProblemRow
            {
                Title = L.T("admin.dashboard.problems.noneTitle"),
                Detail = L.T("admin.dashboard.problems.noneDetail"),
                Tone = Tone.Success,
            });
        Problems = problems;
        // Example: 2 errors and 1 warning give "3". With none, the badge is null.
        ProblemsBadge = svcErr + svcWarn > 0 ? (svcErr + svcWarn).ToString() : null;

        // One row per session, with a null Ip shown as "". Two sessions of the same login make
        // OnlineBadge "2" while the online tile shows "1".
        var online = s.Online.Select(u => new OnlineRow(u.Login, u.Ip ?? "", u.Since)).ToList();
        Online = online;
        NobodyOnline = online.Count == 0;
        OnlineBadge = online.Count > 0 ? online.Count.ToString() : null;
        // Passes the current time as a DateTime; the localized template decides how it is
        // formatted.
        UpdatedText = L.F("admin.dashboard.updated", ("time", System.DateTime.Now));
    }

    /// <summary>Aba do editor de configuração de cada serviço. Serviços sem editor dedicado caem em
    /// "services", que concentra o fallback.</summary>
    public static string TargetOf(ServiceCheck check)
        => ServiceSections.Of(check) switch
        {
            "vpn" => "vpn",
            "gateways" => "gateways",
            "backups" => "backups",
            "logs" => "logs",
            "crowdsec" => "crowdsec",
            _ => "services",
        };

    /// <summary>Uma faixa do grid de status (ícone leve + título + detalhe + valor com cor do estado).</summary>
    public sealed record StatTile(string Title, string Value, string Detail, Tone Tone, string Target,
        string Glyph = "\uE946");

    /// <summary>Uma linha de "problemas detectados" — clicável leva a aba de detalhes do componente.</summary>
    public sealed class ProblemRow : ToneRow
    {
        public string Title { get; init; } = "";
        public string Detail { get; init; } = "";
        public string? Target { get; init; }
        /// <summary>
        /// Computed from the Tone inherited from ToneRow, so the icon always matches the row's
        /// colour.
        /// </summary>
        public string Glyph => AdminUi.Glyph(Tone);
    }

    /// <summary>Uma sessão web/túnel ativa — espelho do snapshot <c>online[]</c>.</summary>
    public sealed record OnlineRow(string Login, string Ip, string Since);

    /// <summary>
    /// The tiles use this shared wrapper, while the problem rows call AdminUi.HealthTone directly;
    /// both go through the same mapping.
    /// </summary>
    internal static Tone HealthTone(ServiceHealth h) => AdminUi.HealthTone(h);
}
