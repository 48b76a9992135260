/*
 * Drives the tunnel panel: it loads tunnel statuses from the API connection store every three
 * seconds and mirrors them into observable rows, summary tiles, lease and statistics lists for the
 * selected tunnel. Reload fetches on a worker thread, sorts by tree path and hands off to Fill,
 * which updates rows in place and then refreshes the selection, filter, detail lists, command
 * states and the skeleton/empty/list flags through UpdateActivity. User actions go through Act,
 * which runs the API call off the UI thread behind a cancellable busy window, can poll until the
 * tunnel is up or failed, and offers an OTP retry. Preview freezes the panel on given rows and
 * blocks every later load.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.Views.Common;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

internal sealed class VpnPanelViewModel : WindowViewModel
{
    private static string DialogTitle => L.T("tunnels.panel.dialogTitle");
    public InfoBarState Info { get; } = new();

    private readonly ApiConnectionStore _api;
    private readonly NodeTree _tree;
    private readonly bool _isAdmin;
    private readonly Action _changed;
    private readonly IMainHost? _host;
    private List<TunnelStatus> _rows = [];
    /// <summary>
    /// _loading guards against overlapping loads; _loaded turns true after the first successful
    /// load and stays true; _acting blocks a second action while one runs; _closed stops work after
    /// the window closes; _failed means no load has ever succeeded; _loadErrorShown keeps a failing
    /// refresh from re-posting its error every tick.
    /// </summary>
    private bool _loading, _loaded, _acting, _closed, _failed, _loadErrorShown;
    private bool _preview;
    /// <summary>
    /// Last counter sample per tunnel id, kept between refreshes so UpdateRates can derive a rate
    /// from two successive samples.
    /// </summary>
    private readonly Dictionary<string, (DateTime At, long Received, long Sent)> _previous = [];
    /// <summary>
    /// Last computed rate in bytes per second per tunnel id; it keeps its old value when a sample
    /// cannot give a valid rate.
    /// </summary>
    private readonly Dictionary<string, (double Down, double Up)> _rates = [];
    /// <summary>
    /// Each tick calls Reload. The timer starts in OnLoaded and stops in OnClosed and in Preview.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };

    public ObservableCollection<TunnelRow> Items { get; } = [];
    private TunnelRow? _selectedRow;
    private bool _rateVisible;
    private bool _isBusy;
    private bool _showSkeleton;
    private bool _showEmpty;
    private bool _showList;
    private bool _showEmptyNew;
    private bool _showEmptyRetry;
    private Cursor? _busyCursor;
    public ObservableCollection<NewTarget> NewTargets { get; } = [];

    /// <summary>
    /// The order is tied to Matches: index 0 means any state, and 1 to 4 map to Up, Failed,
    /// Connecting and Down.
    /// </summary>
    public IReadOnlyList<string> StateFilters { get; } = [L.T("tunnels.panel.stateAll"), L.T("tunnels.state.up"), L.T("tunnels.state.failed"), L.T("tunnels.panel.stateConnecting"), L.T("tunnels.state.down")];
    /// <summary>
    /// The order is tied to Matches: index 0 means any place, 1 server, 2 gateway, 3 agent.
    /// </summary>
    public IReadOnlyList<string> PlaceFilters { get; } = [L.T("tunnels.panel.placeAll"), L.T("tunnels.panel.placeServer"), L.T("tunnels.panel.placeGateway"), L.T("tunnels.panel.placeAgent")];
    private string _searchText = "";
    /// <summary>
    /// Tunnel whose log the result bar links to, set by ShowInfo; null hides the link through
    /// HasResultLog.
    /// </summary>
    private TunnelDefinition? _resultLog;
    private int _stateFilter;
    private int _placeFilter;
    private ICommand? _clearFilter;
    private string _filterText = "";
    /// <summary>
    /// Trend data keyed by tunnel id, replaced as a whole at most once a minute by ReloadTimelines
    /// and read by Fill.
    /// </summary>
    private Dictionary<string, TunnelTimeline> _timelines = [];
    /// <summary>
    /// UTC time of the last trend fetch attempt; its default value lets the first Reload fetch at
    /// once.
    /// </summary>
    private DateTime _timelinesAt;

    /// <summary>
    /// Wires the commands and calls the Fill helpers once on the still-empty row list, so tiles and
    /// captions have values before the first load.
    /// </summary>
    public VpnPanelViewModel(ApiConnectionStore api, NodeTree tree, bool isAdmin, Action changed, IMainHost? host)
    {
        _api = api;
        _tree = tree;
        _isAdmin = isAdmin;
        _changed = changed;
        _host = host;
        // The handler ignores ticks while a load is running, after close and in preview, so a slow
        // server never stacks requests.
        _timer.Tick += (_, _) => Reload();
        EditCommand = new RelayCommand(EditSelected, () => Selected is not null && !_acting);
        // Connect is offered only for a Down or Failed tunnel the user may control; admins may
        // control every tunnel, clients only those flagged CanControl.
        ConnectCommand = new RelayCommand(() => ConnectSelected(null, 0), () => !_acting && Selected?.State is TunnelState.Down or TunnelState.Failed && CanControl(Selected));
        // Disconnect is also offered while the tunnel still has leases, even if its state is no
        // longer Connecting or Up.
        DisconnectCommand = new RelayCommand(DisconnectSelected, () => !_acting && (Selected?.State is TunnelState.Connecting or TunnelState.Up || Selected?.Leases is { Count: > 0 }) && CanControl(Selected));
        DeleteCommand = new RelayCommand(DeleteSelected, () => Selected is not null && !_acting);
        GatewaysCommand = new RelayCommand(() =>
        {
            if (_host is not null)
            {
                Features.Open("admin.gateways", new FeatureContext(_host));
            }
        });
        ExportCommand = new RelayCommand(() => TunnelSettingsTransfer.Export(Owner, _api, _tree, _rows));
        ImportCommand = new RelayCommand(() =>
        {
            // A false return from Import leaves the panel untouched; only a completed import
            // notifies the rest of the application and reloads.
            if (!TunnelSettingsTransfer.Import(Owner, _api, _tree, _rows))
            {
                return;
            }

            // les cibles et le mode du catalogue changent : on le dit au reste
            // de l'application et on relit la liste.
            _changed();
            Reload();
        });
        LogCommand = new RelayCommand(() =>
        {
            if (Selected is { } r)
            {
                ShowLog(r.Tunnel);
            }
        }, () => Selected is not null);
        CheckCommand = new RelayCommand(() =>
        {
            if (Selected is { } r)
            {
                Dialogs.ShowDialog(new TunnelCheckWindow(_api, r.Tunnel, _isAdmin));
            }
        }, () => Selected is not null);
        HistoryCommand = new RelayCommand(() =>
        {
            if (Selected is { } r)
            {
                Dialogs.ShowDialog(new TunnelHistoryWindow(_api, r.Tunnel));
            }
        }, () => Selected is not null);
        RefreshCommand = new RelayCommand(Reload);
        // The row argument is ignored: activation always acts on Selected, so the row must already
        // be selected.
        ActivateCommand = new RelayCommand<TunnelRow>(_ => ActivateSelected(),
            _ => _isAdmin || Selected is not null && CanControl(Selected));
        // The list is reloaded and the change callback runs after the dialog closes whatever its
        // outcome, since the dialog result is not read.
        NewTunnelCommand = new RelayCommand<NewTarget>(t =>
        {
            Dialogs.ShowDialog(new TunnelWindow(_api, t.Node!, null, _tree, _host));
            _changed();
            Reload();
        }, t => t?.Node is not null);
        ResultLogCommand = new RelayCommand(() =>
        {
            if (_resultLog is { } t)
            {
                ShowLog(t);
            }
        });
        // With _rows still empty, these calls set zero tiles, the 'select a tunnel' captions and
        // an empty stats list, and leave the skeleton shown.
        FillTiles();
        FillLeases();
        FillStats();
        UpdateActivity();
    }

    public bool IsAdmin => _isAdmin;

    /// <summary>Un client non administrateur ne voit la colonne de contrôle que
    /// si l'un des tunnels l'autorise à le démarrer et l'arrêter.</summary>
    public bool ShowControl => _isAdmin || _rows.Any(r => r.Tunnel.CanControl);

    /// <summary>
    /// A null status can only pass for an admin.
    /// </summary>
    private bool CanControl(TunnelStatus? status) => _isAdmin || (status?.Tunnel.CanControl ?? false);

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (Set(ref _searchText, value))
            {
                ApplyFilter();
            }
        }
    }

    public int StateFilter
    {
        get => _stateFilter;
        set
        {
            if (Set(ref _stateFilter, value))
            {
                ApplyFilter();
            }
        }
    }

    public int PlaceFilter
    {
        get => _placeFilter;
        set
        {
            if (Set(ref _placeFilter, value))
            {
                ApplyFilter();
            }
        }
    }

    public string FilterText
    {
        get => _filterText;
        private set => Set(ref _filterText, value);
    }

    /// <summary>
    /// Whitespace-only search text counts as no filter.
    /// </summary>
    public bool IsFiltered => _searchText.Trim().Length > 0 || _stateFilter > 0 || _placeFilter > 0;

    /// <summary>
    /// Created lazily once. The three backing fields are written directly so the filter runs once
    /// instead of once per property setter; the change notifications are then raised by hand so the
    /// bound controls reset.
    /// </summary>
    public ICommand ClearFilterCommand => _clearFilter ??= new RelayCommand(() =>
    {
        _searchText = "";
        _stateFilter = 0;
        _placeFilter = 0;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(StateFilter));
        OnPropertyChanged(nameof(PlaceFilter));
        ApplyFilter();
    });

    /// <summary>
    /// Filters the default collection view of Items, updates the 'x of y' text and moves the
    /// selection off a row the filter hides.
    /// </summary>
    private void ApplyFilter()
    {
        var view = CollectionViewSource.GetDefaultView(Items);
        // A null filter shows every row, which is cheaper than a filter that always returns true.
        view.Filter = IsFiltered ? o => o is TunnelRow r && Matches(r) : null;
        view.Refresh();
        // Counted separately from the view so FilterText can show shown and total, e.g. 3 of 12
        // when three rows match.
        int shown = Items.Count(Matches);
        FilterText = IsFiltered ? L.F("tunnels.panel.filtered", ("shown", shown), ("total", Items.Count)) : "";
        OnPropertyChanged(nameof(IsFiltered));
        if (SelectedRow is not null && !Matches(SelectedRow))
        {
            // ne pas garder une sélection masquée : boutons et détails
            // s'appliquaient à un tunnel que la liste ne montrait plus.
            SelectedRow = Items.FirstOrDefault(Matches);
        }
    }

    /// <summary>
    /// A row matches when it passes the state filter, the place filter and every search word; with
    /// no filter active all rows match.
    /// </summary>
    private bool Matches(TunnelRow row)
    {
        if (!IsFiltered)
        {
            return true;
        }

        TunnelState? state = _stateFilter switch
        {
            1 => TunnelState.Up,
            2 => TunnelState.Failed,
            3 => TunnelState.Connecting,
            4 => TunnelState.Down,
            _ => null
        };
        if (state is not null && row.State != state)
        {
            return false;
        }

        // The place comes from the tunnel definition, not from the row. When the row has no
        // matching status, the place filter is skipped for it.
        var tunnel = _rows.FirstOrDefault(r => r.Tunnel.Id == row.Id)?.Tunnel;
        if (_placeFilter > 0 && tunnel is not null)
        {
            // An agent tunnel counts as place 3 whatever its location, so a gateway-located agent
            // tunnel only matches the agent filter.
            int place = tunnel.Type == TunnelType.Agent ? 3 : tunnel.Location == TunnelLocation.Gateway ? 2 : 1;
            if (place != _placeFilter)
            {
                return false;
            }
        }

        // Words are split on single spaces; every word must occur somewhere in the joined fields,
        // ignoring case: 'prod gw' matches a row whose path holds 'Prod' and whose place holds
        // 'GW', even across different fields.
        var words = _searchText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return true;
        }

        // Null values such as a missing server join as empty text, so they add nothing to the
        // haystack.
        string haystack = string.Join(' ',
            row.Name, row.Path, row.KindFull, row.Place, row.Users, row.Interface, row.Error, tunnel?.Server);
        return words.All(w => haystack.Contains(w, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Changing the selection rebuilds the lease and statistics lists and rechecks every command,
    /// since most of them read Selected.
    /// </summary>
    public TunnelRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (!Set(ref _selectedRow, value))
            {
                return;
            }

            FillLeases();
            FillStats();
            UpdateButtons();
        }
    }

    private IReadOnlyList<Tile> _tiles = Array.Empty<Tile>();
    private List<LeaseRow> _leases = [];
    private List<StatRow> _stats = [];
    private string _summaryText = L.T("tunnels.panel.loading");
    private string _updatedText = L.T("tunnels.panel.refreshEvery");
    private string _leaseCaption = L.T("tunnels.panel.leaseCaption");
    private string _leaseEmptyText = L.T("tunnels.panel.leaseEmpty");
    private string _statsCaption = L.T("tunnels.panel.statsCaption");
    private string _rateDown = "";
    private string _rateUp = "";

    public IReadOnlyList<Tile> Tiles
    {
        get => _tiles;
        private set => Set(ref _tiles, value);
    }
    public List<LeaseRow> Leases
    {
        get => _leases;
        private set => Set(ref _leases, value);
    }
    public List<StatRow> Stats
    {
        get => _stats;
        private set => Set(ref _stats, value);
    }
    public string SummaryText
    {
        get => _summaryText;
        private set => Set(ref _summaryText, value);
    }
    public string UpdatedText
    {
        get => _updatedText;
        private set => Set(ref _updatedText, value);
    }
    public string LeaseCaption
    {
        get => _leaseCaption;
        private set => Set(ref _leaseCaption, value);
    }
    public string LeaseEmptyText
    {
        get => _leaseEmptyText;
        private set => Set(ref _leaseEmptyText, value);
    }
    public string StatsCaption
    {
        get => _statsCaption;
        private set => Set(ref _statsCaption, value);
    }
    public bool RateVisible
    {
        get => _rateVisible;
        private set => Set(ref _rateVisible, value);
    }
    public string RateDown
    {
        get => _rateDown;
        private set => Set(ref _rateDown, value);
    }
    public string RateUp
    {
        get => _rateUp;
        private set => Set(ref _rateUp, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    /// <summary>Le patron de liste pendant le premier chargement, pour ne pas
    /// laisser un panneau vide derrière une fenêtre déjà ouverte.</summary>
    public bool ShowSkeleton
    {
        get => _showSkeleton;
        private set => Set(ref _showSkeleton, value);
    }

    public bool ShowList
    {
        get => _showList;
        private set => Set(ref _showList, value);
    }

    public bool ShowEmpty
    {
        get => _showEmpty;
        private set => Set(ref _showEmpty, value);
    }

    private string _emptyGlyph = "\uE968";
    private string _emptyTitle = L.T("tunnels.panel.emptyTitle");
    private string _emptyDescription = L.T("tunnels.panel.emptyAdmin");
    public string EmptyGlyph
    {
        get => _emptyGlyph;
        private set => Set(ref _emptyGlyph, value);
    }
    public string EmptyTitle
    {
        get => _emptyTitle;
        private set => Set(ref _emptyTitle, value);
    }
    public string EmptyDescription
    {
        get => _emptyDescription;
        private set => Set(ref _emptyDescription, value);
    }

    /// <summary>Créer un tunnel fait partie de l'<em>état</em> vide : cela ne vaut
    /// ni pour un client (il ne peut pas en créer) ni quand on ne rejoint pas le
    /// serveur (le catalogue n'a probablement rien à offrir non plus).</summary>
    public bool ShowEmptyNew
    {
        get => _showEmptyNew;
        private set => Set(ref _showEmptyNew, value);
    }

    public bool ShowEmptyRetry
    {
        get => _showEmptyRetry;
        private set => Set(ref _showEmptyRetry, value);
    }

    public Cursor? BusyCursor
    {
        get => _busyCursor;
        private set => Set(ref _busyCursor, value);
    }

    public bool HasResultLog => _resultLog is not null;
    public ICommand EditCommand { get; }
    public ICommand ConnectCommand { get; }
    public ICommand DisconnectCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand GatewaysCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand LogCommand { get; }
    public ICommand CheckCommand { get; }
    public ICommand HistoryCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ActivateCommand { get; }
    public ICommand NewTunnelCommand { get; }
    public ICommand ResultLogCommand { get; }

    /// <summary>
    /// Dialogs and the busy window are owned by the window Dialogs reports, not by a window passed
    /// in.
    /// </summary>
    private Window? Owner => Dialogs.Owner;

    /// <summary>
    /// The first load and the three-second timer start only once the view is loaded.
    /// </summary>
    public override void OnLoaded()
    {
        Reload();
        UpdateActivity();
        _timer.Start();
    }

    /// <summary>
    /// Other methods check _closed after each await so that late results do not touch a closed
    /// panel.
    /// </summary>
    public override void OnClosed()
    {
        _closed = true;
        _timer.Stop();
    }

    private void ShowLog(TunnelDefinition tunnel) =>
        Dialogs.ShowDialog(new TunnelLogWindow(_api, tunnel));

    /// <summary>
    /// Remplit le panneau avec des données figées, sans se connecter au serveur.
    /// </summary>
    public void Preview(List<TunnelStatus> rows)
    {
        // _preview makes Reload and ReloadTimelines return at once, and the timer is stopped too,
        // so the given rows are never replaced by server data.
        _preview = true;
        Info.Close();
        _timer.Stop();
        _loading = true;
        _loaded = true;
        _rows = rows;
        Fill();
        UpdatedText = L.F("tunnels.panel.refreshedAt", ("time", DateTime.Now.ToString("HH:mm:ss")));
        _loading = false;
        UpdateActivity();
    }

    /// <summary>
    /// Maps the selected row back to its current status by id; null when nothing is selected or the
    /// row's tunnel is no longer in _rows.
    /// </summary>
    private TunnelStatus? Selected
    {
        get
        {
            var row = SelectedRow;
            return row is null ? null : _rows.FirstOrDefault(r => r.Tunnel.Id == row.Id);
        }
    }

    /// <summary>
    /// Asks every relay command to re-evaluate its CanExecute, since several depend on _acting and
    /// on the selection.
    /// </summary>
    private static void UpdateButtons() => RelayCommand.Refresh();

    /// <summary>
    /// Derives every visibility flag from the load flags: skeleton before the first result, offline
    /// empty state when no load has ever succeeded, empty state when a load returned no rows,
    /// otherwise the list.
    /// </summary>
    private void UpdateActivity()
    {
        if (_closed)
        {
            return;
        }

        // The busy indicator also stays on while any tunnel is Connecting, not only during
        // requests.
        IsBusy = _acting || (_loading && !_loaded) || _rows.Any(r => r.State == TunnelState.Connecting);
        ShowSkeleton = !_loaded && !_failed;
        // The two cases exclude each other: _failed is only true while _loaded is still false.
        ShowEmpty = (_loaded && _rows.Count == 0) || (_failed && !_loaded);
        bool offline = _failed && !_loaded;
        EmptyGlyph = offline ? "\uE7BA" : "\uE968";
        EmptyTitle = offline ? L.T("tunnels.panel.offlineTitle") : L.T("tunnels.panel.emptyTitle");
        EmptyDescription = offline
            ? L.T("tunnels.panel.offlineDescription")
            : _isAdmin ? L.T("tunnels.panel.emptyAdmin") : L.T("tunnels.panel.emptyUser");
        ShowEmptyNew = _isAdmin && !offline;
        ShowEmptyRetry = offline;
        ShowList = _loaded && _rows.Count > 0;
        // The wait cursor only appears during the first load; later background refreshes keep the
        // normal cursor.
        BusyCursor = _loading && !_loaded ? Cursors.AppStarting : null;
    }

    /// <summary>
    /// Les tendances n'ont pas besoin d'être fraîches à la seconde : on les
    /// relit une fois par minute, pas à chaque rafraîchissement.
    /// </summary>
    private async void ReloadTimelines()
    {
        // At most one fetch a minute; the panel's three-second refresh would otherwise ask for
        // trends each time.
        if (DateTime.UtcNow - _timelinesAt < TimeSpan.FromMinutes(1) || _closed || _preview)
        {
            return;
        }

        // Stamped before the await, so calls during the fetch and retries after a failure also
        // wait a full minute.
        _timelinesAt = DateTime.UtcNow;
        try
        {
            // The call runs on the thread pool; after the await, work resumes on the UI thread
            // where Fill may touch the bound collections.
            var timelines = await Task.Run(() => _api.GetTunnelTimeline(7));
            _timelines = timelines.ToDictionary(t => t.TunnelId);
            if (!_closed)
            {
                Fill();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException or TaskCanceledException)
        {
            // pas de tendance n'empêche pas la liste d'être affichée.
        }
    }

    /// <summary>
    /// async void because it is fired from the timer and from commands; every expected network
    /// error is handled here and never escapes.
    /// </summary>
    private async void Reload()
    {
        // A second call during a load is dropped, not queued; the next tick or action picks up the
        // change.
        if (_loading || _closed || _preview)
        {
            return;
        }

        // Not awaited: trends load beside the main list and call Fill again on their own when they
        // arrive.
        ReloadTimelines();
        _loading = true;
        UpdateActivity();
        try
        {
            // The API call runs on the thread pool so the UI stays responsive during a slow
            // request.
            var rows = await Task.Run(_api.GetTunnels);
            if (_closed)
            {
                return;
            }

            // Sorting by tree path gives Fill a stable order, so an unchanged set of tunnels keeps
            // its rows and selection.
            _rows = rows.OrderBy(r => PathOf(r.Tunnel)).ToList();
            _loaded = true;
            _failed = false;
            // A success clears a load error shown earlier, but leaves any other message in the bar
            // untouched.
            if (_loadErrorShown)
            {
                _loadErrorShown = false;
                Info.Close();
            }
            UpdateRates();
            Fill();
            UpdatedText = L.F("tunnels.panel.refreshedAt", ("time", DateTime.Now.ToString("HH:mm:ss")));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException or TaskCanceledException)
        {
            UpdatedText = L.F("tunnels.panel.refreshErrorAt", ("time", DateTime.Now.ToString("HH:mm:ss")));
            // After one success, later failures leave the last list on screen instead of switching
            // to the offline state.
            _failed = !_loaded;
            // le panneau rafraîchit toutes les 3 s : une erreur réseau affichée
            // telle quelle se rallumait puis s'effaçait en boucle. On informe
            // une seule fois tant que le serveur reste injoignable.
            if (!_loadErrorShown && !_closed)
            {
                _loadErrorShown = true;
                ShowInfo(InfoBarSeverity.Error, _loaded ? L.T("tunnels.panel.refreshFailed") : L.T("tunnels.panel.loadFailed"), L.F("tunnels.panel.retrying", ("error", ex.Message)), null);
                if (!_loaded)
                {
                    SummaryText = L.T("tunnels.panel.noServer");
                }
            }
        }
        finally
        {
            // Runs on every path, including the early return after close, so _loading never stays
            // set.
            _loading = false;
            UpdateActivity();
        }
    }

    /// <summary>
    /// A tunnel whose node no longer exists in the tree gets the deleted-item label instead of a
    /// path; those tunnels sort together.
    /// </summary>
    private string PathOf(TunnelDefinition tunnel)
    {
        var node = _tree.Get(tunnel.NodeId);
        return node is null ? L.T("tunnels.panel.deletedItem") : _tree.PathOf(node);
    }

    private string PathOf(TunnelStatus r) => PathOf(r.Tunnel);

    /// <summary>
    /// Counts rows in the given state in the full list, ignoring the filter.
    /// </summary>
    private int Count(TunnelState s) => _rows.Count(r => r.State == s);

    /// <summary>Une pastille de synthèse.</summary>
    public sealed record Tile(string Label, int Count, TunnelState State, bool Alarm)
    {
        /// <summary>
        /// Glyph derived from the tile's state, so equal records also share a glyph.
        /// </summary>
        public string Glyph => TunnelUi.StateGlyph(State);
    }

    /// <summary>
    /// Records compare by value, which lets FillLeases skip replacing the list when nothing
    /// changed.
    /// </summary>
    public sealed record LeaseRow(string Login, string ClientIp, string Target, int Port, int Connections, string Last);
    public sealed record StatRow(string Name, string Value);
    /// <summary>
    /// A null Node marks the placeholder entry shown when every folder already has a tunnel;
    /// NewTunnelCommand cannot run on it.
    /// </summary>
    public sealed record NewTarget(ConnectionNode? Node, string Header, string? Glyph, Brush? Brush);

    /// <summary>
    /// Bindable row kept across refreshes: Fill writes into it in place, and each setter raises
    /// change only when the value differs.
    /// </summary>
    public sealed class TunnelRow : ObservableObject
    {
        private TunnelState _state;
        private TunnelTimeline? _timeline;
        private bool _manual;
        private string _name = "";
        private string _path = "";
        private string _kind = "";
        private string _since = "";
        private string _leases = "";
        private string _users = "";
        private string _interface = "";
        private string _error = "";
        private string _kindName = "";
        private string _timelineText = "";
        private string _place = "";
        private string _modeText = "";
        private string _modeTip = "";
        private string _down = "";
        private string _up = "";

        /// <summary>
        /// Set once at creation; Fill and Selected match rows to statuses by this id.
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// StateText and HasDot are computed from State, so their change is raised here.
        /// </summary>
        public TunnelState State
        {
            get => _state;
            set
            {
                if (!Set(ref _state, value))
                {
                    return;
                }

                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(HasDot));
            }
        }

        public string StateText => TunnelUi.StateText(State);

        /// <summary>
        /// Down is the only state shown without a dot.
        /// </summary>
        public bool HasDot => State != TunnelState.Down;

        public string Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public string Path
        {
            get => _path;
            set => Set(ref _path, value);
        }

        public string KindFull
        {
            get => _kind;
            set => Set(ref _kind, value);
        }

        public string KindName
        {
            get => _kindName;
            set => Set(ref _kindName, value);
        }

        public TunnelTimeline? Timeline
        {
            get => _timeline;
            set => Set(ref _timeline, value);
        }

        public string TimelineText
        {
            get => _timelineText;
            set => Set(ref _timelineText, value);
        }

        public string Place
        {
            get => _place;
            set => Set(ref _place, value);
        }

        public bool Manual
        {
            get => _manual;
            set => Set(ref _manual, value);
        }

        public string ModeText
        {
            get => _modeText;
            set => Set(ref _modeText, value);
        }

        public string ModeTip
        {
            get => _modeTip;
            set => Set(ref _modeTip, value);
        }

        public string TrafficDown
        {
            get => _down;
            set => Set(ref _down, value);
        }

        public string TrafficUp
        {
            get => _up;
            set => Set(ref _up, value);
        }

        public string Since
        {
            get => _since;
            set => Set(ref _since, value);
        }

        public string Leases
        {
            get => _leases;
            set => Set(ref _leases, value);
        }

        public string Users
        {
            get => _users;
            set => Set(ref _users, value);
        }

        public string Interface
        {
            get => _interface;
            set => Set(ref _interface, value);
        }

        public string Error
        {
            get => _error;
            set
            {
                if (Set(ref _error, value))
                {
                    OnPropertyChanged(nameof(ErrorTip));
                }
            }
        }

        /// <summary>
        /// Returns null instead of an empty string when there is no error.
        /// </summary>
        public string? ErrorTip => Error.Length > 0 ? Error : null;
    }

    /// <summary>
    /// Les pastilles de synthèse « x connectés · y en attente · z en erreur »,
    /// recalculées depuis les lignes courantes.
    /// </summary>
    private void FillTiles()
    {
        // Alarm is set only on the failed tile, and only when at least one tunnel has failed.
        var tiles = new[]
        {
            new Tile(L.T("tunnels.state.up"), Count(TunnelState.Up), TunnelState.Up, false),
            new Tile(L.T("tunnels.panel.stateConnecting"), Count(TunnelState.Connecting), TunnelState.Connecting, false),
            new Tile(L.T("tunnels.state.failed"), Count(TunnelState.Failed), TunnelState.Failed, Count(TunnelState.Failed) > 0),
            new Tile(L.T("tunnels.state.down"), Count(TunnelState.Down), TunnelState.Down, false)
        };
        // Records compare by value, so an unchanged set of counts raises no change notification.
        if (Tiles.SequenceEqual(tiles))
        {
            return;
        }

        Tiles = tiles;
    }

    /// <summary>Méthode de rattachement du tunnel, en clair.</summary>
    private static string PlaceOf(TunnelDefinition t) => t.Type == TunnelType.Agent
        ? L.T("tunnels.kind.agent")
        : t.Location == TunnelLocation.Gateway ? L.T("tunnels.kind.gateway") : L.T("tunnels.kind.server");


    /// <summary>
    /// L'ordre, la sélection et la table d'index restent ; chaque ligne est
    /// remplie en place.
    /// </summary>
    private void Fill()
    {
        // The id is captured before any rebuild, since clearing Items can reset the selection
        // binding.
        var selectedId = SelectedRow?.Id;
        FillTiles();
        // Same set means same ids in the same positions; any added, removed or moved tunnel
        // rebuilds the rows.
        bool sameSet = Items.Count == _rows.Count
                       && _rows.Select((r, i) => Items[i].Id == r.Tunnel.Id).All(x => x);
        if (!sameSet)
        {
            // On rebuild, rows start with only an Id; the loop below fills every other field.
            Items.Clear();
            foreach (var r in _rows)
            {
                Items.Add(new TunnelRow { Id = r.Tunnel.Id });
            }
        }

        // Items and _rows now have the same length and order, so index i maps row to status.
        for (int i = 0; i < _rows.Count; i++)
        {
            var r = _rows[i];
            var row = Items[i];
            row.State = r.State;
            row.Name = r.Tunnel.Name;
            row.Path = PathOf(r.Tunnel);
            row.KindFull = TunnelPresets.DisplayName(r.Tunnel);
            row.KindName = TunnelPresets.KindName(r.Tunnel);
            // Place reads like 'gateway · keep-alive · OTP'; each suffix appears only when its
            // option is set.
            row.Place = PlaceOf(r.Tunnel)
                        + (r.Tunnel.KeepAlive ? " · " + L.T("tunnels.panel.keepAliveSuffix") : "")
                        + (r.Tunnel.OtpMode != OtpMode.None ? " · " + L.T("tunnels.panel.otpSuffix") : "");
            // Only the Prompt OTP mode counts as manual; TOTP and no OTP both read as automatic,
            // with TOTP getting its own tooltip.
            row.Manual = r.Tunnel.OtpMode == OtpMode.Prompt;
            row.ModeText = (row.Manual ? L.T("tunnels.panel.modeManual") : L.T("tunnels.panel.modeAuto"))
                           + (r.Tunnel.KeepAlive ? " · " + L.T("tunnels.panel.modePersistent") : "");
            row.ModeTip = (row.Manual ? L.T("tunnels.panel.modeTipManual")
                : r.Tunnel.OtpMode == OtpMode.Totp ? L.T("tunnels.panel.modeTipTotp")
                : L.T("tunnels.panel.modeTipAuto"))
                          + (r.Tunnel.KeepAlive ? "\n" + L.T("tunnels.panel.modeTipPersistent") : "");
            // An UpSince that does not parse leaves the column blank.
            row.Since = TunnelUi.ParseUtc(r.UpSince) is { } since ? TunnelUi.Since(since) : "";
            // A zero lease count is shown as blank rather than 0.
            row.Leases = r.ActiveLeases > 0 ? r.ActiveLeases.ToString() : "";
            // les cumulés du serveur ne sont affichés qu'à partir d'un premier
            // trafic.
            bool moved = r.Stats is { } tx && tx.Received + tx.Sent > 0;
            row.TrafficDown = moved ? TunnelStats.FormatBytes(r.Stats!.Received) : "";
            row.TrafficUp = moved ? TunnelStats.FormatBytes(r.Stats!.Sent) : "";
            // Each login appears once even if it holds several leases, compared without regard to
            // case.
            row.Users = r.Leases is { Count: > 0 } leases ? string.Join(", ", leases.Select(l => l.Login).Distinct(StringComparer.OrdinalIgnoreCase)) : "";
            row.Interface = r.Interface ?? "";
            // An error is shown only while the tunnel is Failed, so an old error disappears once
            // the state changes.
            row.Error = r.State == TunnelState.Failed ? r.LastError ?? "" : "";
            // Trend text reads up percent, then drops and failures when non-zero, then an
            // on-demand marker when the tunnel is not kept alive.
            if (_timelines.TryGetValue(r.Tunnel.Id, out var timeline))
            {
                row.Timeline = timeline;
                row.TimelineText = L.F("tunnels.panel.timelineUp", ("percent", timeline.UpPercent.ToString("0.#", L.Culture)))
                                   + (timeline.Drops > 0 ? " · " + L.F("tunnels.panel.timelineDrops", ("count", timeline.Drops)) : "")
                                   + (timeline.Fails > 0 ? " · " + L.F("tunnels.panel.timelineFails", ("count", timeline.Fails)) : "")
                                   + (timeline.KeepAlive ? "" : " · " + L.T("tunnels.panel.timelineOnDemand"));
            }

            // les propriétés d'état de la ligne se redessinent toutes seules.
        }

        // After a rebuild the previous selection is looked up by id, since the old row objects are
        // gone.
        if (!sameSet)
        {
            SelectedRow = Items.FirstOrDefault(x => x.Id == selectedId);
        }
        // When the previous tunnel vanished or nothing was selected, the first row is selected so
        // the detail panes never stay blank while rows exist.
        if (SelectedRow is null || !Items.Contains(SelectedRow))
        {
            if (Items.Count > 0)
            {
                SelectedRow = Items[0];
            }
        }

        // Reapplied so the filter sees the new field values and a selection that no longer matches
        // is moved.
        if (IsFiltered)
        {
            ApplyFilter();
        }

        FillLeases();
        FillStats();
        UpdateButtons();
        UpdateActivity();
        // ShowControl depends on _rows and has no setter, so its change is raised by hand.
        OnPropertyChanged(nameof(ShowControl));
        // The lease total sums ActiveLeases over all rows, not only the selected tunnel.
        SummaryText = _rows.Count == 0
            ? L.T("tunnels.panel.summaryNone")
            : L.F("tunnels.panel.summary",
                ("tunnels", L.N("tunnels.panel.tunnelsCount", _rows.Count)),
                ("up", Count(TunnelState.Up)), ("connecting", Count(TunnelState.Connecting)), ("failed", Count(TunnelState.Failed)),
                ("leases", L.N("tunnels.panel.leasesCount", _rows.Sum(r => r.ActiveLeases))));
    }

    /// <summary>
    /// Qui est connecté à ce tunnel, avec d'où et jusqu'où.
    /// </summary>
    private void FillLeases()
    {
        // Works from Selected, so with no selection the list is empty and the captions ask the
        // user to pick a tunnel.
        var tunnel = Selected;
        var leases = (tunnel?.Leases ?? []).Select(l =>
        {
            // A missing or unparsable last-activity time shows as blank.
            string last = TunnelUi.ParseUtc(l.LastActivity) is { } d ? d.ToString("HH:mm:ss") : "";
            return new LeaseRow(l.Login, l.ClientIp, l.Target, l.Port, l.Connections, last);
        }).ToList();

        LeaseCaption = tunnel is null ? L.T("tunnels.panel.selectTunnel") : L.F("tunnels.panel.leaseCaptionFor", ("name", tunnel.Tunnel.Name));
        LeaseEmptyText = tunnel is null ? L.T("tunnels.panel.leaseSelect") : L.T("tunnels.panel.leaseEmpty");
        // An unchanged list is not reassigned, so the bound grid keeps its scroll and selection
        // across refreshes.
        if (Leases.SequenceEqual(leases))
        {
            return;
        }

        Leases = leases;
    }

    /// <summary>
    /// Débit observé entre deux valeurs successives des compteurs : c'est le seul
    /// <em>débit</em> du panneau, le reste est du cumulé.
    /// </summary>
    private void UpdateRates()
    {
        // One timestamp for the whole loop, so every tunnel's interval is measured from the same
        // instant.
        var now = DateTime.UtcNow;
        foreach (var r in _rows)
        {
            var s = r.Stats;
            if (s is null)
            {
                continue;
            }

            // The first sample of a tunnel only seeds _previous; a rate needs two samples.
            if (_previous.TryGetValue(r.Tunnel.Id, out var prev))
            {
                double seconds = (now - prev.At).TotalSeconds;
                // un compteur réinitialisé par un redémarrage ferait un débit négatif.
                if (seconds >= 1 && s.Received >= prev.Received && s.Sent >= prev.Sent)
                {
                    // Bytes per second over the interval: 1,000,000 then 1,300,000 received three
                    // seconds later gives 100,000 B/s down.
                    _rates[r.Tunnel.Id] = ((s.Received - prev.Received) / seconds,
                                           (s.Sent - prev.Sent) / seconds);
                }
            }

            // Stored even when the rate was skipped, so after a counter reset the next refresh
            // measures from the new baseline.
            _previous[r.Tunnel.Id] = (now, s.Received, s.Sent);
        }
    }

    /// <summary>
    /// Rebuilds the statistics list for the selected tunnel; the rate boxes show only when the
    /// server sent counters for it.
    /// </summary>
    private void FillStats()
    {
        var stats = new List<StatRow>();
        var tunnel = Selected;
        StatsCaption = tunnel is null ? L.T("tunnels.panel.selectTunnel") : L.F("tunnels.panel.statsCaptionFor", ("name", tunnel.Tunnel.Name));
        // When the tunnel has no counters, RateDown and RateUp keep their last text but stay
        // hidden.
        RateVisible = tunnel?.Stats is not null;
        if (tunnel is not null)
        {
            var since = TunnelUi.ParseUtc(tunnel.UpSince);
            // For an Up tunnel with a parseable start time, the row shows the start and how long
            // it has been up; otherwise the plain state label.
            stats.Add(new StatRow(L.T("tunnels.panel.statState"), tunnel.State switch
            {
                TunnelState.Up => since is { } s ? L.F("tunnels.panel.statUpSince", ("since", s), ("duration", TunnelUi.Duration(DateTime.Now - s))) : L.T("tunnels.panel.statUp"),
                TunnelState.Connecting => L.T("tunnels.panel.statConnecting"),
                TunnelState.Failed => L.T("tunnels.panel.statFailed"),
                _ => L.T("tunnels.panel.statDown")
            }));
            if (tunnel.Stats is { } s2)
            {
                // Before two samples exist, the rate shows as zero per second.
                var (down, up) = _rates.TryGetValue(tunnel.Tunnel.Id, out var r) ? r : (0d, 0d);
                RateDown = L.F("tunnels.panel.perSecond", ("size", TunnelStats.FormatBytes((long)down)));
                RateUp = L.F("tunnels.panel.perSecond", ("size", TunnelStats.FormatBytes((long)up)));
                stats.Add(new StatRow(L.T("tunnels.panel.statReceived"), TunnelStats.FormatBytes(s2.Received)));
                stats.Add(new StatRow(L.T("tunnels.panel.statSent"), TunnelStats.FormatBytes(s2.Sent)));
                stats.Add(new StatRow(L.T("tunnels.panel.statConnections"), L.F("tunnels.panel.statConnectionsValue", ("now", s2.ActiveConnections), ("total", s2.Connections), ("failed", s2.FailedConnections))));
                var lastAt = TunnelUi.ParseUtc(s2.LastConnectAt);
                // Shows a dash when no connection time is known, and the connect duration in
                // milliseconds only when the server gives it.
                stats.Add(new StatRow(L.T("tunnels.panel.statLastConnection"), lastAt is null ? "—" : s2.LastConnectMs is { } ms ? L.F("tunnels.panel.statLastConnectionMs", ("time", lastAt.Value.ToString("HH:mm:ss")), ("ms", ms)) : $"{lastAt:HH:mm:ss}"));
                stats.Add(new StatRow(L.T("tunnels.panel.statStarts"), s2.Starts.ToString()));
                // Gateway traffic is listed only when both directions are present.
                if (s2.GatewayRx is { } rx && s2.GatewayTx is { } tx)
                {
                    stats.Add(new StatRow(L.T("tunnels.panel.statGatewayTraffic"), L.F("tunnels.panel.statGatewayTrafficValue", ("rx", TunnelStats.FormatBytes(rx)), ("tx", TunnelStats.FormatBytes(tx)))));
                }
                var since2 = TunnelUi.ParseUtc(s2.CountingSince);
                stats.Add(new StatRow(L.T("tunnels.panel.statCountingSince"), since2 is null ? "—" : L.F("tunnels.panel.statCountingSinceValue", ("since", since2))));
            }
            else
            {
                stats.Add(new StatRow(L.T("tunnels.panel.statStats"), L.T("tunnels.panel.statNoStats")));
            }
        }

        if (Stats.SequenceEqual(stats))
        {
            return;
        }

        Stats = stats;
    }

    /// <summary>
    /// Offers folder nodes that have no tunnel yet as targets for a new one; it runs only when
    /// called from outside, not on refresh.
    /// </summary>
    public void RefreshNewTargets()
    {
        NewTargets.Clear();
        // A folder with any tunnel is excluded, whatever the tunnel's state.
        var used = _rows.Select(r => r.Tunnel.NodeId).ToHashSet();
        // Client folders come first, then paths in culture order ignoring case.
        var candidates = _tree.Nodes.Values
            .Where(n => n.IsFolder && !used.Contains(n.Id))
            .OrderByDescending(n => n.IsClient)
            .ThenBy(n => _tree.PathOf(n), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The placeholder is the only entry when no folder is free.
        if (candidates.Count == 0)
        {
            NewTargets.Add(new NewTarget(null, L.T("tunnels.panel.allHaveTunnel"), null, null));
        }
        // At most 60 targets are listed.
        foreach (var node in candidates.Take(60))
        {
            var (glyph, brush) = NodeVisuals.For(node);
            NewTargets.Add(new NewTarget(node, _tree.PathOf(node), glyph, brush));
        }
    }

    /// <summary>
    /// Chooses by what the commands allow: disconnect if allowed, else connect after a
    /// confirmation, else edit for an admin; otherwise nothing happens.
    /// </summary>
    private void ActivateSelected()
    {
        var row = Selected;
        if (row is null)
        {
            return;
        }

        // Disconnect comes first, so activating a connected tunnel asks to stop it.
        if (DisconnectCommand.CanExecute(null))
        {
            DisconnectSelected();
        }
        else if (ConnectCommand.CanExecute(null))
        {
            if (Dialogs.Ask(L.F("tunnels.panel.connectQuestion", ("name", row.Tunnel.Name)), DialogTitle))
            {
                ConnectSelected(null, 0);
            }
        }
        else if (_isAdmin)
        {
            EditSelected();
        }
    }

    private void DisconnectSelected()
    {
        var t = Selected;
        if (t is null)
        {
            return;
        }

        // When users hold leases, the question names each distinct login so the user sees who will
        // lose access.
        string question = t.Leases is { Count: > 0 } leases
            ? L.F("tunnels.panel.disconnectQuestionUsers", ("name", t.Tunnel.Name), ("users", string.Join(", ", leases.Select(x => x.Login).Distinct())))
            : L.F("tunnels.panel.disconnectQuestion", ("name", t.Tunnel.Name));
        // Nothing is sent unless the user confirms.
        if (Dialogs.Ask(question, DialogTitle, true))
        {
            Act(x => _api.DisconnectTunnel(x.Id), L.T("tunnels.panel.disconnecting"), done: L.F("tunnels.panel.disconnected", ("name", t.Tunnel.Name)));
        }
    }

    /// <summary>
    /// Delete confirmation is shown as a warning; a refusal returns without contacting the server.
    /// </summary>
    private void DeleteSelected()
    {
        var t = Selected;
        if (t is null || !Dialogs.Ask(L.F("tunnels.edit.deleteQuestion", ("name", t.Tunnel.Name)), DialogTitle, true, DialogKind.Warning))
        {
            return;
        }

        // changed is true so the application is told the catalogue changed once the delete
        // succeeds.
        Act(x => _api.DeleteTunnel(x.Id), L.T("tunnels.panel.deleting"), true, done: L.F("tunnels.panel.deleted", ("name", t.Tunnel.Name)));
    }

    /// <summary>
    /// <paramref name="attempt"/> est le nombre d'essais déjà faits pour cette
    /// connexion : un code toujours refusé après plusieurs tours n'est pas un
    /// hasard, et redemander indéfiniment boucle dans le vide.
    /// </summary>
    private void ConnectSelected(string? otpError, int attempt)
    {
        var s = Selected;
        if (s is null)
        {
            return;
        }

        // Only the Prompt mode asks for a code here; a cancelled prompt stops the connection
        // attempt.
        string? otp = null;
        if (s.Tunnel.OtpMode == OtpMode.Prompt)
        {
            if ((otp = Views.SecurityUi.OtpCodeWindow.Ask(Owner, _api, s.Tunnel, null, otpError)) is null)
            {
                return;
            }
        }

        // Act n'affiche le résultat qu'une fois le tunnel établi, en échec ou
        // le délai passé.
        Act(x =>
            {
                // Admins start the tunnel by its id through the test call; clients connect through
                // the tunnel's node id.
                if (_isAdmin)
                {
                    _api.TestTunnel(x.Id, otp);
                }
                else
                {
                    _api.ConnectTunnel(x.NodeId, otp);
                }
            },
            L.T("tunnels.panel.connecting"),
            waitUp: true,
            retry: s.Tunnel.OtpMode == OtpMode.Prompt && attempt < 3
                ? message =>
                {
                    // A retry is offered only when the error calls for a new code; otherwise the
                    // null return lets Act show the error.
                    if (!Views.SecurityUi.OtpCodeWindow.NeedsNewCode(s.Tunnel, message, otp != null))
                    {
                        return null;
                    }

                    // Each retry runs ConnectSelected again with the error shown in the prompt and
                    // the attempt count raised; retries stop after attempt 3, so at most four
                    // codes are entered.
                    return () => ConnectSelected(message, attempt + 1);
                }
                : null);
    }

    /// <summary>Un résultat à l'écran, avec le raccourci vers le journal du
    /// tunnel quand c'est un tunnel qui est en cause.</summary>
    private void ShowResult(InfoBarSeverity severity, string title, string? message, TunnelDefinition? logOf = null)
    {
        _loadErrorShown = false; // le rafraîchissement peut rétablir l'état normal
        ShowInfo(severity, title, message, logOf);
    }

    /// <summary>
    /// Every message in the bar replaces the log link: a null logOf hides it.
    /// </summary>
    private void ShowInfo(InfoBarSeverity severity, string title, string? message, TunnelDefinition? logOf)
    {
        _resultLog = logOf;
        OnPropertyChanged(nameof(HasResultLog));
        Info.Show(severity, title, message);
    }

    /// <summary>Lance <paramref name="action"/> après avoir rendu la main.</summary>
    private static async Task Later(Action action)
    {
        // Yielding lets the caller's finally block reset _acting first; a retry started before
        // that would find _acting still set and return at once.
        await Task.Yield();
        action();
    }

    /// <summary>
    /// Lance <paramref name="action"/> dans une fenêtre d'attente focalisée : le
    /// reste de l'application reste libre, on sait ce qui se passe et
    /// l'opération peut être abandonnée.  Quand <paramref name="waitUp"/> est
    /// vrai, on ne rend la main qu'une fois le tunnel réellement établi, en
    /// échec ou le délai passé.
    /// </summary>
    private async void Act(Action<TunnelDefinition> action, string progress, bool changed = false, bool waitUp = false,
                           Func<string, Action?>? retry = null, string? done = null)
    {
        // One action at a time, and only on a selected tunnel that still exists in _rows.
        if (_acting || Selected is not { } s)
        {
            return;
        }

        // The tunnel is captured now, so later selection changes during the wait cannot redirect
        // the action or its messages.
        var tunnel = s.Tunnel;
        _acting = true;
        UpdateButtons();
        UpdateActivity();
        // The busy window supplies the cancellation token; closing or cancelling it ends the wait.
        var busy = BusyWindow.Open(Owner, L.F("tunnels.panel.busyTitle", ("name", tunnel.Name)), $"{progress} ({TunnelPresets.DisplayName(tunnel)})");
        var cancel = busy.Token;
        TunnelStatus? final = null;
        try
        {
            // The action and the optional wait run on the thread pool; the result is the last
            // polled status, or null when not waiting.
            var work = Task.Run(() =>
            {
                action(tunnel);
                return waitUp ? WaitForTunnel(tunnel, busy, cancel) : null;
            });

            // Cancellation is turned into a task so the wait can end at once, without waiting for
            // a pending API call to return.
            var cancelled = new TaskCompletionSource();
            using var registration = cancel.Register(() => cancelled.TrySetResult());
            // If the cancel task wins, the panel reports the cancelled wait and the work task is
            // left to finish on its own.
            if (await Task.WhenAny(work, cancelled.Task) != work)
            {
                ShowResult(InfoBarSeverity.Informational, L.F("tunnels.panel.waitCancelled", ("name", tunnel.Name)), L.T("tunnels.panel.waitCancelledDetail"));
                return;
            }

            // Rethrows any failure of the work, which the catch clauses below handle.
            final = await work;
            if (changed)
            {
                _changed();
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the wait loop throws on cancellation before the cancel task is
            // observed; the message matches the cancel case above.
            ShowResult(InfoBarSeverity.Informational, L.F("tunnels.panel.waitCancelled", ("name", tunnel.Name)), L.T("tunnels.panel.waitCancelledDetail"));
            return;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
        {
            // When a retry is offered for the error, it replaces the error message and starts
            // after the cleanup below.
            if (!_closed && retry?.Invoke(ex.Message) is { } again)
            {
                _ = Later(again);
                return;
            }

            if (!_closed)
            {
                ShowResult(InfoBarSeverity.Error, L.F("tunnels.panel.actionFailed", ("name", tunnel.Name)), ex.Message);
            }
            return;
        }
        finally
        {
            // The busy window may already be closed by the user's cancel.
            if (!busy.IsClosed)
            {
                busy.Close();
            }

            // Cleared on every path, including the early returns above, so the buttons come back.
            _acting = false;
            if (!_closed)
            {
                UpdateButtons();
                UpdateActivity();
                // Every action ends with a reload, so the list shows the tunnel's new state even
                // on failure or cancel.
                Reload();
            }
        }

        // Results after close are dropped, since the panel is gone.
        if (_closed)
        {
            return;
        }

        // Without waiting, the done message is shown if one was given; with waiting, Up is a
        // success and anything else is a failure or a timeout.
        switch (waitUp, final)
        {
            case (false, _):
                if (done is not null)
                {
                    ShowResult(InfoBarSeverity.Success, done, null);
                }
                break;
            // The interface name is added only when the server reports a non-empty one.
            case (true, { State: TunnelState.Up }):
                ShowResult(InfoBarSeverity.Success, L.F("tunnels.panel.upTitle", ("name", tunnel.Name)),
                    final.Interface is { Length: > 0 } iface ? L.F("tunnels.panel.interface", ("name", iface)) : null);
                break;
            default:
            {
                // A null final status, or one without an error, falls back to the timeout text.
                var detail = final?.LastError ?? L.T("tunnels.panel.timeoutDetail");
                // un code refusé par le serveur : on en redemande un.
                if (final is { State: TunnelState.Failed } && retry?.Invoke(detail) is { } again)
                {
                    again();
                    break;
                }

                // sans échec déclaré, le délai est seulement passé : un avertissement suffit.
                bool failed = final is { State: TunnelState.Failed };
                // A declared failure is an error and links to the tunnel's log; a timeout without
                // failure is a warning with the same link.
                ShowResult(failed ? InfoBarSeverity.Error : InfoBarSeverity.Warning,
                    L.F("tunnels.panel.connectFailed", ("name", tunnel.Name)), detail, tunnel);
                break;
            }
        }
    }

    /// <summary>
    /// Attend que le tunnel soit établi ou en échec, au plus le délai de connexion
    /// et 30 s.  En cas d'annulation on arrête là, sans deviner de résultat.
    /// </summary>
    private TunnelStatus? WaitForTunnel(TunnelDefinition tunnel, BusyWindow busy, CancellationToken cancel)
    {
        // The timeout is clamped to 5–300 s before adding 30 s: 0 gives 35 s, 600 gives 330 s.
        var deadline = DateTime.UtcNow.AddSeconds(Math.Clamp(tunnel.ConnectTimeoutSeconds, 5, 300) + 30);
        while (true)
        {
            // 1,5 s entre deux lectures de l'état.
            cancel.WaitHandle.WaitOne(1500);
            // WaitOne returns early on cancellation, and this throws so Act reports the wait as
            // cancelled.
            cancel.ThrowIfCancellationRequested();

            // Each poll fetches the whole tunnel list; a tunnel missing from it gives a null
            // status.
            var current = _api.GetTunnels().FirstOrDefault(r => r.Tunnel.Id == tunnel.Id);
            // Stops on Up or Failed, or once past the deadline, returning whatever status was last
            // read, possibly Connecting or null.
            if (current is { State: TunnelState.Up or TunnelState.Failed } || DateTime.UtcNow > deadline)
            {
                return current;
            }

            // The detail line tells a tunnel reported Connecting apart from one not yet started.
            busy.SetDetail((current?.State == TunnelState.Connecting ? L.T("tunnels.panel.vpnConnecting") : L.T("tunnels.panel.waitingUp")) + " (" + TunnelPresets.DisplayName(tunnel) + ")");
        }
    }

    /// <summary>
    /// Does nothing when the tunnel's node has left the tree, since the edit window needs the node.
    /// </summary>
    private void EditSelected()
    {
        if (Selected is not { } r)
        {
            return;
        }

        var node = _tree.Get(r.Tunnel.NodeId);
        if (node is null)
        {
            return;
        }

        // The callback and reload run after the dialog closes, whether or not anything was saved.
        Dialogs.ShowDialog(new TunnelWindow(_api, node, r.Tunnel, _tree, _host));
        _changed();
        Reload();
    }
}
