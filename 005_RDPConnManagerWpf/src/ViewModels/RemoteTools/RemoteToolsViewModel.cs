/*
 * Runs PowerShell scripts on one remote station over a WinRM session and shows the results:
 * services, processes, events, disks, logon sessions and system facts, plus the last stored
 * inventory with its programs and backup status. OnLoaded creates the session, wires its
 * confirmation callbacks, shows the stored inventory and loads the selected tab. OnClosed cancels
 * the shared _closed token and disposes the session. Every remote script goes through Run, which
 * sets IsBusy, records the route and reports errors; a tab clicked while busy waits in _pendingTab
 * and is loaded when the running operation ends. Each list tab keeps the full result and a
 * filtered ObservableCollection rebuilt by Matches, and state-changing actions check CanChange,
 * ask for confirmation and write an audit entry whether the script succeeded or not.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.RemoteTools;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Wpf.ViewModels.RemoteTools;

/// <summary>
/// Narzędzia zdalne dla stacji: usługi, procesy, zdarzenia, dyski, sesje,
/// informacje o hoście, rejestr oprogramowania oraz kopie zapasowe – na żądanie, przez WinRM.
/// </summary>
public sealed class RemoteToolsViewModel : WindowViewModel
{
    /// <summary>
    /// These values are the SelectedTab indices that LoadTab dispatches on. TabInventory and
    /// TabBackups are filled from the stored inventory record, without running a remote script.
    /// </summary>
    public const int TabServices = 0;
    public const int TabProcesses = 1;
    public const int TabEvents = 2;
    public const int TabDisks = 3;
    public const int TabSessions = 4;
    public const int TabInfo = 5;
    public const int TabInventory = 6;
    public const int TabBackups = 7;

    // Kopie zapasowe: wiersze z ostatniej kolekcji, oceniane względem
    // progu świeżości.
    public ObservableCollection<BackupRow> Backups { get; } = new();
    /// <summary>
    /// This is computed from Backups.Count, so it raises no change notice of its own; ShowBackups
    /// raises it after refilling the collection.
    /// </summary>
    public bool HasBackups => Backups.Count > 0;

    private string _backupSummary = "";
    public string BackupSummary
    {
        get => _backupSummary;
        private set => Set(ref _backupSummary, value);
    }

    /// <summary>Próg świeżości kopii (w godzinach) dla klienta, do którego
    /// należy stacja.</summary>
    public int BackupWarnHours =>
        BackupHealth.WarnHoursFor(_host.Tree.ClientOf(Node)?.Client);

    /// <summary>
    /// Rebuilds the backup table and its summary from _inventoryData. ShowInventory calls it, so
    /// both follow every record that is shown or replaced. With no data the table is emptied, and
    /// BackupSummaryText supplies the text for that case.
    /// </summary>
    private void ShowBackups()
    {
        // The threshold is read once, so the rows and the summary are judged against the same
        // number of hours.
        var hours = BackupWarnHours;
        Fill(Backups, _inventoryData is null
            ? new List<BackupRow>()
            : BackupRows(_inventoryData, _inventory?.CollectedUtc, hours));
        BackupSummary = BackupSummaryText(_inventoryData, _inventory?.CollectedUtc,
            hours);
        OnPropertyChanged(nameof(HasBackups));
    }

    /// <summary>Podsumowanie nad tabelą: co sprawdzono, kiedy i czy coś
    /// nie zebrało się w całości. <paramref name="hours"/> to próg świeżości
    /// (0 = alarm wyłączony).</summary>
    public static string BackupSummaryText(InventoryData? data,
        DateTime? collectedUtc, int hours)
    {
        // The cases are checked in order: no data, backups not checked (with or without an error
        // text), no sources found, and only then the normal summary.
        if (data is null)
            return L.T("remote.tools.inventoryNone");
        // When BackupsChecked is false, a non-empty BackupError replaces the summary entirely. An
        // empty or null error gives the plain "not checked" text.
        if (!data.BackupsChecked)
            return data.BackupError is { Length: > 0 } failure
                ? L.F("remote.backup.tab.checkFailed", ("error", failure))
                : L.T("remote.backup.tab.notChecked");
        if (data.Backups.Count == 0)
            return L.T("remote.backup.tab.noneFound");

        // A missing collection time is shown as "?" rather than leaving the summary without a
        // time.
        var collected = collectedUtc?.ToLocalTime().ToString(
            "g", CultureInfo.CurrentCulture) ?? "?";
        var sources = L.N("remote.backup.tab.sources", data.Backups.Count);
        // A threshold of zero or less selects the summary text that has no hours in it, matching
        // the "alarm off" meaning of hours <= 0.
        var head = hours <= 0
            ? L.F("remote.backup.tab.summaryOff", ("sources", sources),
                ("collected", collected))
            : L.F("remote.backup.tab.summary", ("sources", sources),
                ("hours", hours), ("collected", collected));
        // Reaching this line means backups were checked and at least one source exists. Any error
        // here is therefore partial, so it is appended to the summary instead of replacing it.
        return data.BackupError is { Length: > 0 } error
            ? head + " " + L.F("remote.backup.tab.partialError", ("error", error))
            : head;
    }

    /// <summary>Wiersze tabeli kopii: ocena każdego źródła względem progu
    /// <paramref name="hours"/>.</summary>
    public static List<BackupRow> BackupRows(InventoryData data, DateTime? collectedUtc,
        int hours) =>
        BackupHealth.Evaluate(data, collectedUtc, hours).Select(check =>
        {
            // There is one row per check returned by BackupHealth.Evaluate, in the order that
            // method returns them.
            var entry = check.Entry;
            // For SQL sources, the instance and database are joined with "/" and blank parts are
            // skipped. Instance "INST" with database "Sales" gives "INST/Sales", while a blank
            // instance gives just "Sales". Other sources use Name, or empty when it is null.
            var name = entry.Source == "SQL"
                ? string.Join("/", new[] { entry.Instance, entry.Name }
                    .Where(s => !string.IsNullOrWhiteSpace(s)))
                : entry.Name ?? "";
            // A missing last-success time is shown as an em dash, like the age column.
            var lastSuccess = check.LastSuccessUtc?.ToLocalTime().ToString(
                "g", CultureInfo.CurrentCulture) ?? "—";
            // The age keeps at most one decimal: 26.37 hours prints as "26.4" and 48.0 as "48".
            // With no age the column shows an em dash.
            var age = check.AgeHours is { } ageHours
                ? L.F("remote.backup.tab.ageHours",
                    ("hours", ageHours.ToString("0.#", CultureInfo.CurrentCulture)))
                : "—";
            // The arguments follow BackupRow's column order. check.State is passed alongside the
            // state text so the view can style the row by state.
            return new BackupRow(BackupSource.DisplayName(entry.Source), name, lastSuccess,
                ResultText(entry.LastResult), age, StateText(check, hours), check.State,
                Details(entry));
        }).ToList();

    /// <summary>
    /// Only the four known LastResult values are translated. Any other value is shown as it came
    /// from the host, and null becomes empty.
    /// </summary>
    private static string ResultText(string? result) => result switch
    {
        "Success" => L.T("remote.backup.result.success"),
        "Warning" => L.T("remote.backup.result.warning"),
        "Failed" => L.T("remote.backup.result.failed"),
        "Unavailable" => L.T("remote.backup.result.unavailable"),
        _ => result ?? "",
    };

    /// <summary>
    /// Stale and Missing choose the log-specific text when the limit that was missed is the
    /// log-backup limit; the stale text includes the threshold hours. Any other state reads "off"
    /// when the threshold is disabled and the source did not report Unavailable, and "unknown"
    /// otherwise.
    /// </summary>
    private static string StateText(BackupCheck check, int hours) => check.State switch
    {
        BackupState.Ok => L.T("remote.backup.state.ok"),
        BackupState.Stale => L.F(check.Limit == BackupLimit.Log
            ? "remote.backup.state.staleLog" : "remote.backup.state.stale",
            ("hours", hours)),
        BackupState.Missing => L.T(check.Limit == BackupLimit.Log
            ? "remote.backup.state.missingLog" : "remote.backup.state.missing"),
        BackupState.Failed => L.T("remote.backup.state.failed"),
        _ => hours <= 0 && check.Entry.LastResult != "Unavailable"
            ? L.T("remote.backup.state.off") : L.T("remote.backup.state.unknown"),
    };

    /// <summary>Szczegóły wiersza – dla SQL jeden wiersz to jedna baza:
    /// ostatnia kopia pełna, różnicowa i kopia logu.</summary>
    private static string Details(InventoryBackup b)
    {
        // Non-SQL sources, and SQL entries that could not be read, show only the message the
        // source reported, or empty.
        if (b.Source != "SQL" || b.LastResult == "Unavailable")
            return b.Message ?? "";
        // Model SIMPLE nie ma kopii logu – dla niego osobny tekst.
        return L.F(
            b.RecoveryModel == "SIMPLE"
                ? "remote.backup.tab.sqlDetailSimple" : "remote.backup.tab.sqlDetail",
            ("model", b.RecoveryModel ?? "?"),
            ("full", FormatLocal(b.LastFull)), ("diff", FormatLocal(b.LastDiff)),
            ("log", FormatLocal(b.LastLog)));
    }

    /// <summary>Dosypuje do danych kolekcji stan kopii zapasowych.
    /// false = przerwane (okno zamknięte).</summary>
    private async Task<bool> CollectBackups(InventoryData data)
    {
        // With no session there is nothing to add. Returning true lets CollectInventory still save
        // the inventory, just without backup data.
        if (_session is null)
            return true;

        // Busy state is set here directly, not through Run, because BackupScripts issues its own
        // calls on the session.
        IsBusy = true;
        BusyText = L.T("remote.backup.tab.collecting");
        try
        {
            // It receives the same data object that CollectInventory saves afterwards, together
            // with the window's cancellation token.
            await BackupScripts.AddBackupsAsync(_session, data, _closed.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is turned into false, which makes the caller skip saving. Other
            // exceptions are not caught in this method.
            return false;
        }
        finally
        {
            // The finally block resets busy state on every path, including cancellation, before
            // replaying a tab request.
            IsBusy = false;
            BusyText = null;

            // Klik w zakładkę padł w trakcie zbierania kopii – dociągamy go tutaj.
            if (_pendingTab is { } pending && pending == SelectedTab
                && !_closed.IsCancellationRequested)
            {
                _pendingTab = null;
                // A tab clicked while backups were being collected was parked by LoadTab. It is
                // loaded only if it is still the selected tab and the window is still open.
                _ = LoadTab(pending, false);
            }
        }
    }

    /// <summary>
    /// Set after each successful Run, so it describes the connection used by the last script that
    /// returned.
    /// </summary>
    private string _route = "";
    public string Route
    {
        get => _route;
        private set => Set(ref _route, value);
    }

    /// <summary>Niemal wszystko tu zmienia stan stacji (usługi, procesy,
    /// sesje, restart). null gdy użytkownik może; inaczej dlaczego nie
    /// może (odcięty od węzła albo profil tylko do odczytu).
    /// </summary>
    public string? ChangeDenied { get; }
    /// <summary>
    /// Every state-changing command and action method checks this flag. Because ChangeDenied is
    /// fixed at construction, the flag never changes while the window is open.
    /// </summary>
    public bool CanChange => ChangeDenied is null;

    private bool _isBusy;
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Set returns true only on an actual change. That re-queries command availability,
            // which for most commands includes !IsBusy.
            if (Set(ref _isBusy, value)) RelayCommand.Refresh();
        }
    }

    private string? _busyText;
    public string? BusyText
    {
        get => _busyText;
        private set => Set(ref _busyText, value);
    }

    /// <summary>Pasek komunikatów okna.</summary>
    public InfoBarState Info { get; } = new();

    private int _selectedTab;
    public int SelectedTab
    {
        get => _selectedTab;
        set
        {
            // The field is assigned before loading, so the pending-tab checks in Run compare
            // against the new tab. A tab already in _loaded is not reloaded on revisit;
            // RefreshCommand forces it.
            if (Set(ref _selectedTab, value) && !_loaded.Contains(value))
                _ = LoadTab(value, false);
        }
    }

    /// <summary>
    /// Refresh calls LoadTab with force set, so the current tab is reloaded even if it was already
    /// loaded.
    /// </summary>
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand StartServiceCommand { get; }
    public AsyncRelayCommand StopServiceCommand { get; }
    public AsyncRelayCommand RestartServiceCommand { get; }
    public AsyncRelayCommand KillProcessCommand { get; }
    public AsyncRelayCommand LogoffCommand { get; }
    public AsyncRelayCommand RestartComputerCommand { get; }
    public AsyncRelayCommand CollectInventoryCommand { get; }
    public AsyncRelayCommand WakeCommand { get; }
    public RelayCommand ExportProgramsCommand { get; }

    private readonly IMainHost _host;
    private RemoteToolsSession? _session;
    private string? _sessionError;
    /// <summary>
    /// Only the most recent tab requested while busy is kept; an earlier request is overwritten.
    /// </summary>
    private int? _pendingTab;
    /// <summary>
    /// Cancelled in OnClosed. Run and CollectBackups check it to stop work and to suppress error
    /// banners after the window is gone.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    /// <summary>
    /// Holds the tabs whose last load succeeded. The event-log and count setters remove TabEvents
    /// so the events tab is fetched again.
    /// </summary>
    private readonly HashSet<int> _loaded = new();

    public RemoteToolsViewModel(IMainHost host, ConnectionNode node, int tab = TabServices)
    {
        _host = host;
        Node = node;
        // Assigned to the field, not through SelectedTab, so construction starts no load. OnLoaded
        // loads this tab after the session exists.
        _selectedTab = tab;

        // Uprawnienie do zmian liczone raz przy otwarciu – po zmianie
        // uprawnień trzeba otworzyć okno ponownie.
        var client = host.Tree.ClientOf(node);
        // Access is evaluated once, from the node, the access check, the owning client and the
        // admin flag.
        ChangeDenied = RemoteToolsAccess.CannotChange(node, host.Access.HasAccess(node),
            client?.Client, host.IsAdmin);

        Title = L.F("remote.tools.title", ("name", node.Name));
        Path = host.Tree.PathOf(node);
        // A node without a host gets an empty address rather than null.
        Address = node.Host?.Trim() ?? "";

        RefreshCommand = new AsyncRelayCommand(() => LoadTab(SelectedTab, true),
            () => !IsBusy);
        // Start needs a service that is not running, Stop one that is not stopped, and Restart one
        // that is running. A service in neither state enables both Start and Stop.
        StartServiceCommand = new AsyncRelayCommand(() => ServiceAction("start"),
            () => CanChange && SelectedService is { IsRunning: false } && !IsBusy);
        StopServiceCommand = new AsyncRelayCommand(() => ServiceAction("stop"),
            () => CanChange && SelectedService is { IsStopped: false } && !IsBusy);
        RestartServiceCommand = new AsyncRelayCommand(() => ServiceAction("restart"),
            () => CanChange && SelectedService is { IsRunning: true } && !IsBusy);
        KillProcessCommand = new AsyncRelayCommand(KillProcess,
            () => CanChange && SelectedProcess is not null && !IsBusy);
        LogoffCommand = new AsyncRelayCommand(Logoff,
            () => CanChange && SelectedSession is not null && !IsBusy);
        RestartComputerCommand = new AsyncRelayCommand(RestartComputer,
            () => CanChange && !IsBusy);
        // Collecting inventory reads only and needs no CanChange, just an idle window.
        CollectInventoryCommand = new AsyncRelayCommand(CollectInventory, () => !IsBusy);
        // WakeDenied depends on the inventory data (the MAC address). ShowInventory therefore
        // refreshes command state after each record change.
        WakeCommand = new AsyncRelayCommand(Wake, () => WakeDenied is null && !IsBusy);
        // Export depends only on the filtered program list being non-empty, not on IsBusy.
        ExportProgramsCommand = new RelayCommand(ExportPrograms, () => Programs.Count > 0);
    }

    public ConnectionNode Node { get; }
    public string Title { get; }
    public string Path { get; }
    public string Address { get; }

    public override void OnLoaded()
    {
        // Create can return null with or without an error text. Only the case with a text shows a
        // banner here; without one, Run later reports the problem using its own fallback text.
        _session = RemoteToolsSession.Create(_host, Node, out _sessionError);
        if (_session is not null)
        {
            // The session calls this to let the user accept a certificate that failed validation.
            // The message shown to the user is built from the session's own text.
            _session.ConfirmInsecureCertificate = message =>
                Dialogs.Ask(L.F("remote.tools.certQuestion", ("name", Node.Name),
                        ("message", message)),
                    L.T("remote.tools.certTitle"), destructive: true, kind: DialogKind.Warning);
            // Zaufanie ustawiamy, dopiero gdy sonda tego żąda; mówimy wprost
            // o 127.0.0.1, bo to jej zawsze dotyczy.
            _session.ConfirmTrustedHosts = message =>
                Dialogs.Ask(L.F("remote.tools.trustedHostsQuestion",
                    ("message", message), ("entry", "127.0.0.1")),
                    "WinRM – TrustedHosts");
        }
        else if (_sessionError is not null)
        {
            // No session means no remote tab can load, so the reason is shown once at open.
            Info.Show(InfoBarSeverity.Error, L.T("remote.tools.unavailable"), _sessionError);
        }

        // Rejestr ostatniej kolekcji jest po to, żeby zakładka miała na
        // wejściu odpowiedź („to ostatnie znane stany") zamiast pustym
        // miejscem czekać na WinRM.
        LoadInventoryFromStore();

        // Bez mostu WinRM nic nie zaczytamy – komunikat wyżej tłumaczy czemu.
        if (_session is not null)
            _ = LoadTab(SelectedTab, false);
    }

    public override void OnClosed()
    {
        // Cancelling first makes in-flight Run calls end as cancellations without banners. The
        // returned dispose task is not awaited.
        _closed.Cancel();
        _ = _session?.DisposeAsync();
    }

    /// <summary>
    /// Returns the script's JSON text, or null on failure, cancellation or a missing session;
    /// callers treat null as "no fresh data". The busy text also names the operation in error
    /// banners once trailing ellipses and dots are trimmed, so "Loading services…" becomes "Loading
    /// services". A null timeout uses the session's default.
    /// </summary>
    private async Task<string?> Run(string busy, string script, TimeSpan? timeout = null)
    {
        if (_session is null)
        {
            Info.Show(InfoBarSeverity.Error, L.T("remote.tools.unavailable"),
                _sessionError ?? L.T("remote.tools.passwordCancelled"));
            return null;
        }

        IsBusy = true;
        BusyText = busy;
        try
        {
            // The session's RunAsync receives the window token, so closing the window cancels the
            // script.
            var json = await _session.RunAsync(script, _closed.Token, timeout);
            // The route line is refreshed only after a successful call. It shows the protocol, the
            // route and the user that were actually used.
            Route = L.F("remote.tools.route", ("protocol", _session.Https ? "HTTPS" : "HTTP"),
                ("route", _session.Route), ("user", _session.User));
            return json;
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            // After the window closes no banner is shown. Otherwise the session's Explain turns
            // the exception into readable detail text.
            if (!_closed.IsCancellationRequested)
                Info.Show(InfoBarSeverity.Error,
                    L.F("remote.tools.operationFailed",
                        ("operation", busy.TrimEnd('…', '.'))),
                    _session.Explain(ex));
            return null;
        }
        finally
        {
            // Busy is cleared before the replay below. LoadTab returns early while IsBusy is true,
            // so the pending tab could not start otherwise.
            IsBusy = false;
            BusyText = null;

            // Klik w zakładkę padł, gdy trwało coś innego – dociągamy, żeby
            // zakładka nie została pusta.
            if (_pendingTab is { } pending && pending == SelectedTab
                && !_closed.IsCancellationRequested)
            {
                // The pending tab is cleared before loading it, so a load that parks another tab
                // does not replay this one again.
                _pendingTab = null;
                _ = LoadTab(pending, false);
            }
        }
    }

    /// <summary>Wczytuje zakładkę (force = mimo wcześniejszego wczytania).
    /// Gdy trwa inna operacja, zakładka czeka na jej koniec.</summary>
    private async Task LoadTab(int tab, bool force)
    {
        // An unforced call for a tab that is already loaded does nothing; the tab keeps showing
        // its earlier data.
        if (!force && _loaded.Contains(tab))
            return;
        if (IsBusy)
        {
            // Requests made while busy are parked here. Run, CollectBackups and the busy setter of
            // Wake do not replay it, only Run and CollectBackups do, and only for the tab that is
            // still selected.
            _pendingTab = tab;
            return;
        }

        // These tabs read only the stored record and never call WinRM. They are marked loaded even
        // if the read failed, because LoadInventoryFromStore handles its own errors.
        if (tab is TabInventory or TabBackups)
        {
            await LoadInventoryFromStore();
            _loaded.Add(tab);
            return;
        }

        // Each loader returns true only when fresh data arrived from the host; an unknown tab
        // value yields false.
        var fresh = tab switch
        {
            TabServices => await LoadServices(),
            TabProcesses => await LoadProcesses(),
            TabEvents => await LoadEvents(),
            TabDisks => await LoadDisks(),
            TabSessions => await LoadSessions(),
            TabInfo => await LoadInfo(),
            _ => false,
        };
        // A successful load clears an error banner, for example one left by an earlier failed
        // load. Warning and success banners stay.
        if (fresh)
        {
            _loaded.Add(tab);
            if (Info.Severity == InfoBarSeverity.Error)
                Info.Close();
        }
    }

    /// <summary>Wczytuje zapis ostatniej kolekcji z bazy, bez dotykania
    /// WinRM.</summary>
    private async Task LoadInventoryFromStore()
    {
        // The database read runs on the thread pool. The await resumes in the caller's context
        // before ShowInventory updates the bound collections.
        try
        {
            var inventory = await Task.Run(() =>
                RemoteToolsData.GetInventory(_host, Node.Id));
            ShowInventory(inventory);
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or UnauthorizedAccessException or System.Data.Common.DbException)
        {
            // Ostrzegamy tylko wtedy, gdy widok jest właśnie na tej zakładce.
            if (SelectedTab == TabInventory)
                Info.Show(InfoBarSeverity.Warning, L.T("remote.tools.inventoryLoadFailed"),
                    RemoteToolsData.Friendly(ex).Message);
        }
    }

    // ---------------------------------------------------------------- usługi

    private ObservableCollection<RemoteService> _services = new();
    /// <summary>
    /// The collection instance is never replaced; filters Clear and Add into it, so bindings stay
    /// attached.
    /// </summary>
    public ObservableCollection<RemoteService> Services => _services;

    /// <summary>
    /// The full list from the last successful load. Filters rebuild _services from it, so a filter
    /// change needs no new call to the host.
    /// </summary>
    private List<RemoteService> _allServices = new();

    private string _serviceFilter = "";
    public string ServiceFilter
    {
        get => _serviceFilter;
        set
        {
            if (Set(ref _serviceFilter, value)) ApplyServiceFilter();
        }
    }

    private bool _runningOnly;
    public bool RunningOnly
    {
        get => _runningOnly;
        set
        {
            if (Set(ref _runningOnly, value)) ApplyServiceFilter();
        }
    }

    private RemoteService? _selectedService;
    public RemoteService? SelectedService
    {
        get => _selectedService;
        set
        {
            if (Set(ref _selectedService, value)) RelayCommand.Refresh();
        }
    }

    /// <summary>
    /// The first count is of filtered rows, while running and total come from the full list. For
    /// example, 12 shown, 80 running, 200 total.
    /// </summary>
    public string ServicesSummary =>
        L.F("remote.tools.servicesSummary",
            ("services", L.N("remote.tools.servicesCount", _services.Count)),
            ("running", _allServices.Count(s => s.IsRunning)),
            ("total", _allServices.Count));

    /// <summary>Zwraca czy dane są świeże; false = nie dało się z hosta
    /// (poprzednie dane zostają na ekranie) – zakładka nie jest wtedy
    /// oznaczana jako wczytana.</summary>
    private async Task<bool> LoadServices()
    {
        // Each field is cast to string in the script, so the JSON carries plain values for
        // RemoteToolsParser.
        var json = await Run(L.T("remote.tools.loadingServices"),
            "Get-CimInstance Win32_Service | ForEach-Object {\n" +
            "  [pscustomobject]@{ Name = [string]$_.Name; DisplayName = [string]$_.DisplayName;" +
            " State = [string]$_.State; StartMode = [string]$_.StartMode; Account = [string]$_.StartName }\n}");
        // On failure the previous list stays on screen and the tab is not marked loaded.
        if (json is null) return false;

        _allServices = RemoteToolsParser.Services(json);
        ApplyServiceFilter();
        return true;
    }

    /// <summary>Do testów.</summary>
    public void PreviewServices(List<RemoteService> services)
    {
        // Replaces the full list and refilters, with no host involved.
        _allServices = services;
        ApplyServiceFilter();
    }

    private void ApplyServiceFilter()
    {
        // The selection is kept by service name across refiltering. If the selected service is
        // filtered out, SelectedService becomes null, which also refreshes the commands.
        var keep = SelectedService?.Name;
        _services.Clear();
        // Matches splits the filter on spaces and requires every word to appear, ignoring case, in
        // at least one field. "sql agent" keeps "SQL Server Agent" but not "SQL Browser". A blank
        // filter keeps everything, and null fields never match.
        foreach (var s in _allServices.Where(s => (!RunningOnly || s.IsRunning)
                                                  && Matches(ServiceFilter, s.Name, s.DisplayName, s.Account)))
            _services.Add(s);
        SelectedService = _services.FirstOrDefault(s => s.Name == keep);
        OnPropertyChanged(nameof(ServicesSummary));
    }

    private async Task ServiceAction(string action)
    {
        var service = SelectedService;
        // The command predicate only enables the button; this guard stops the action whenever
        // CanChange is false or nothing is selected.
        if (service is null || !CanChange)
            return;
        var question = action switch
        {
            "start" => "remote.tools.serviceStartQuestion",
            "stop" => "remote.tools.serviceStopQuestion",
            _ => "remote.tools.serviceRestartQuestion",
        };
        // Start is asked as a non-destructive warning, while stop and restart are asked as
        // destructive questions.
        if (!Dialogs.Ask(L.F(question, ("display", service.DisplayName),
                ("name", service.Name), ("host", Node.Name)), L.T("remote.tools.serviceTitle"),
                destructive: action != "start",
                kind: action == "start" ? DialogKind.Warning : DialogKind.Question))
        {
            return;
        }

        var busy = action switch
        {
            "start" => "remote.tools.serviceStarting",
            "stop" => "remote.tools.serviceStopping",
            _ => "remote.tools.serviceRestarting",
        };
        // The script's output is parsed below as a services list, which is expected to hold the
        // service's state after the action.
        var json = await Run(L.F(busy, ("name", service.Name)),
            RemoteScripts.ServiceAction(service.Name, action));

        // The audit entry is written even when the script failed, with a failure suffix. Its
        // wording is fixed Polish text, whatever the interface language.
        await AuditAsync("remote.service",
            $"usługa {service.Name} ({service.DisplayName}) – {action switch { "start" => "uruchomienie", "stop" => "zatrzymanie", _ => "ponowne uruchomienie" }}" + (json is null ? " – błąd" : ""));
        if (json is null)
            return;

        // Re-read to show the post-action state — on the real host, not in panel memory.
        RemoteService? after = RemoteToolsParser.Services(json).FirstOrDefault();
        // The first returned service replaces the entry with the same name in a new list. If
        // nothing parsed, the list is left unchanged and the state is reported as unknown.
        if (after is not null)
        {
            _allServices = _allServices.Select(s => s.Name == after.Name ? after : s).ToList();
            ApplyServiceFilter();
            SelectedService = _services.FirstOrDefault(s => s.Name == after.Name);
        }
        Info.Show(InfoBarSeverity.Success, L.F("remote.tools.serviceDoneTitle", ("name", service.DisplayName)),
            L.F("remote.tools.serviceState", ("state", after?.StateText ?? L.T("remote.tools.stateUnknown"))));
        // The main window's status line records the action together with the host and service
        // names.
        _host.SetStatus(L.F(action switch { "start" => "remote.tools.serviceStartedStatus",
                "stop" => "remote.tools.serviceStoppedStatus",
                _ => "remote.tools.serviceRestartedStatus" },
            ("host", Node.Name), ("name", service.Name)));
    }

    // --------------------------------------------------------------- procesy

    private ObservableCollection<RemoteProcess> _processes = new();
    /// <summary>
    /// Bound rows are the filtered view of _allProcesses; the instance is never replaced.
    /// </summary>
    public ObservableCollection<RemoteProcess> Processes => _processes;

    private List<RemoteProcess> _allProcesses = new();

    private string _processFilter = "";
    public string ProcessFilter
    {
        get => _processFilter;
        set
        {
            if (Set(ref _processFilter, value)) ApplyProcessFilter();
        }
    }

    private RemoteProcess? _selectedProcess;
    public RemoteProcess? SelectedProcess
    {
        get => _selectedProcess;
        set
        {
            if (Set(ref _selectedProcess, value)) RelayCommand.Refresh();
        }
    }

    /// <summary>
    /// Memory is summed over all processes, not only the filtered ones, then divided by 1024.
    /// Processes totalling 6144 MB give 6.
    /// </summary>
    public string ProcessesSummary =>
        L.F("remote.tools.processesSummary",
            ("processes", L.N("remote.tools.processesCount", Processes.Count)),
            ("memory", _allProcesses.Sum(p => p.MemoryMb) / 1024));

    /// <summary>
    /// CPU is the per-process processor time divided by the core count: 200 on an 8-core host
    /// becomes 25. The idle entry with ID 0 is skipped. If the performance query fails, every Cpu
    /// value is null, and if -IncludeUserName fails the list comes back without user names.
    /// </summary>
    private async Task<bool> LoadProcesses()
    {
        // CPU z liczników wydajności, użytkownik tylko gdy -IncludeUserName
        // się uda; bez tego lista i tak wraca.
        var json = await Run(L.T("remote.tools.loadingProcesses"),
            "$cores = [Environment]::ProcessorCount\n" +
            "$cpu = @{}\n" +
            "try { Get-CimInstance Win32_PerfFormattedData_PerfProc_Process -ErrorAction Stop |" +
            " Where-Object { $_.IDProcess -ne 0 } |" +
            " ForEach-Object { $cpu[[int]$_.IDProcess] = [math]::Round($_.PercentProcessorTime / $cores, 1) } } catch { }\n" +
            "try { $list = Get-Process -IncludeUserName -ErrorAction Stop } catch { $list = Get-Process }\n" +
            "$list | ForEach-Object {\n" +
            "  [pscustomobject]@{ Name = $_.ProcessName; Id = $_.Id; Cpu = $cpu[[int]$_.Id];" +
            " MemoryMb = [math]::Round($_.WorkingSet64 / 1MB, 1); User = [string]$_.UserName; SessionId = $_.SessionId }\n}");
        // A failed call keeps the old rows and leaves the tab unloaded, so it is retried on the
        // next visit.
        if (json is null) return false;

        _allProcesses = RemoteToolsParser.Processes(json);
        ApplyProcessFilter();
        return true;
    }

    private void ApplyProcessFilter()
    {
        // The selection is kept by PID across refiltering; a selected process that is filtered out
        // or removed clears the selection.
        var keep = SelectedProcess?.Id;
        _processes.Clear();
        // The PID is matched as invariant text, so typing "1234" keeps PID 1234 and also any
        // process whose name or user contains "1234".
        foreach (var p in _allProcesses.Where(p =>
                     Matches(ProcessFilter, p.Name, p.User, p.Id.ToString(CultureInfo.InvariantCulture))))
            _processes.Add(p);
        SelectedProcess = _processes.FirstOrDefault(p => p.Id == keep);
        OnPropertyChanged(nameof(ProcessesSummary));
    }

    private async Task KillProcess()
    {
        var process = SelectedProcess;
        if (process is null || !CanChange)
            return;

        // The question names the process owner only when the user name was collected.
        var question = process.User is null
            ? L.F("remote.tools.killQuestion", ("name", process.Name), ("pid", process.Id),
                ("host", Node.Name))
            : L.F("remote.tools.killQuestionUser", ("name", process.Name), ("pid", process.Id),
                ("user", process.User), ("host", Node.Name));
        if (!Dialogs.Ask(question, L.T("remote.tools.killTitle"), destructive: true,
                kind: DialogKind.Warning))
        {
            return;
        }

        // RemoteScripts.KillProcess is given only the PID, so the process is identified by ID
        // alone.
        var json = await Run(L.F("remote.tools.killing", ("name", process.Name)),
            RemoteScripts.KillProcess(process.Id));

        await AuditAsync("remote.process",
            $"zakończenie procesu {process.Name} (PID {process.Id}" +
                (process.User is null ? "" : ", " + process.User) + ")" +
                (json is null ? " – błąd" : ""));
        if (json is null)
            return;

        // Nie ponawiamy listy: znikający wiersz mówi, że się udało.
        _allProcesses.RemoveAll(p => p.Id == process.Id);
        // The process is removed locally instead of reloading the list. Refiltering then clears
        // the selection, because its PID is gone.
        ApplyProcessFilter();
        Info.Show(InfoBarSeverity.Success, L.T("remote.tools.killed"),
            $"{process.Name} (PID {process.Id}).");
    }

    // --------------------------------------------------------------- zdarzenia

    /// <summary>Dzienniki do wyboru w zakładce zdarzeń.</summary>
    public IReadOnlyList<string> EventLogs { get; } = new[] { "System", "Application" };

    /// <summary>
    /// The choices offered for how many newest events to fetch; 100 is the default in _eventCount.
    /// </summary>
    public IReadOnlyList<int> EventCounts { get; } = new[] { 50, 100, 200, 500 };

    private string _eventLog = "System";
    public string EventLog
    {
        get => _eventLog;
        set
        {
            // A new log always drops the loaded mark. It reloads at once when the events tab is
            // visible, and otherwise on the next visit.
            if (Set(ref _eventLog, value))
            {
                _loaded.Remove(TabEvents);
                if (SelectedTab == TabEvents)
                    _ = LoadTab(TabEvents, true);
            }
        }
    }

    private int _eventCount = 100;
    public int EventCount
    {
        get => _eventCount;
        set
        {
            // The short-circuit reloads only when the events tab had been marked loaded and is
            // visible. In other cases the next LoadTab uses the new count.
            if (Set(ref _eventCount, value) && _loaded.Remove(TabEvents) && SelectedTab == TabEvents)
                _ = LoadTab(TabEvents, true);
        }
    }

    private ObservableCollection<RemoteEvent> _events = new();
    public ObservableCollection<RemoteEvent> Events => _events;

    private List<RemoteEvent> _allEvents = new();

    private string _eventSourceFilter = "";
    public string EventSourceFilter
    {
        get => _eventSourceFilter;
        set
        {
            if (Set(ref _eventSourceFilter, value)) ApplyEventFilter();
        }
    }

    private RemoteEvent? _selectedEvent;
    public RemoteEvent? SelectedEvent
    {
        get => _selectedEvent;
        set => Set(ref _selectedEvent, value);
    }

    /// <summary>
    /// Errors and warnings are counted over the filtered rows, unlike the services summary, which
    /// uses the full list.
    /// </summary>
    public string EventsSummary =>
        L.F("remote.tools.eventsSummary",
            ("events", L.N("remote.tools.eventsCount", _events.Count)),
            // Z przefiltrowanych wierszy; poziomy dziennika: 1 = krytyczny,
            // 2 = błąd, 3 = ostrzeżenie.
            ("errors", _events.Count(e => e.Level is 1 or 2)),
            ("warnings", _events.Count(e => e.Level == 3)));

    private async Task<bool> LoadEvents()
    {
        // The current log name and count are read here, so changing them after this call affects
        // only the next load.
        var json = await Run(L.F("remote.tools.loadingEvents", ("log", EventLog)),
            RemoteScripts.Events(EventLog, EventCount));
        if (json is null) return false;

        _allEvents = RemoteToolsParser.Events(json);
        ApplyEventFilter();
        return true;
    }

    private void ApplyEventFilter()
    {
        // The filter matches on source, event ID as text and message, and the selection resets to
        // the first matching row.
        _events.Clear();
        foreach (var e in _allEvents.Where(e => Matches(EventSourceFilter, e.Source,
                     e.EventId.ToString(CultureInfo.InvariantCulture), e.Message)))
            _events.Add(e);
        SelectedEvent = _events.FirstOrDefault();
        OnPropertyChanged(nameof(EventsSummary));
    }

    // --------------------------------------------------------------- dyski

    public ObservableCollection<RemoteDisk> Disks { get; } = new();

    /// <summary>
    /// Raised by LoadDisks after refilling, since it is computed from Disks.
    /// </summary>
    public bool AnyLowDisk => Disks.Any(d => d.IsLow);

    /// <summary>
    /// Lists every low disk, each with its name, free percent and free gigabytes, separated by
    /// commas.
    /// </summary>
    public string LowDiskText => string.Join(", ",
        Disks.Where(d => d.IsLow).Select(d =>
            L.F("remote.tools.lowDiskItem", ("disk", d.Name), ("percent", d.FreePercent),
                ("free", d.FreeGb))));

    /// <summary>
    /// Empty list = the host has no hard drives – valid state (fresh data),
    /// while null = check not executed; therefore in this case we return true
    /// – empty list must not get stuck marked as unsuccessful.
    /// </summary>
    private async Task<bool> LoadDisks()
    {
        // DriveType=3 selects local fixed disks. Sizes are rounded to 0.1 GB, so 536870912000
        // bytes becomes 500.
        var json = await Run(L.T("remote.tools.checkingDisks"),
            "Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | ForEach-Object {\n" +
            "  [pscustomobject]@{ Name = [string]$_.DeviceID; Label = [string]$_.VolumeName;" +
            " FileSystem = [string]$_.FileSystem; SizeGb = [math]::Round($_.Size / 1GB, 1); FreeGb = [math]::Round($_.FreeSpace / 1GB, 1) }\n}");
        // An empty result still clears Disks and returns true; only null counts as failure.
        if (json is null) return false;

        Disks.Clear();
        foreach (var d in RemoteToolsParser.Disks(json))
            Disks.Add(d);
        // Both computed properties depend on Disks and must be raised after it changes.
        OnPropertyChanged(nameof(AnyLowDisk));
        OnPropertyChanged(nameof(LowDiskText));
        return true;
    }

    // ------------------------------------------------------------- sesje

    public ObservableCollection<RemoteSession> Sessions { get; } = new();

    private RemoteSession? _selectedSession;
    public RemoteSession? SelectedSession
    {
        get => _selectedSession;
        set
        {
            if (Set(ref _selectedSession, value)) RelayCommand.Refresh();
        }
    }

    /// <summary>
    /// With 'Continue', stderr discarded by 2&gt;$null, and @() around the output, the script
    /// yields an array of lines even when quser reports no sessions.
    /// </summary>
    private async Task<bool> LoadSessions()
    {
        // quser.exe zwraca komunikat, a nie tabelę, gdy nie ma sesji: traktujemy to spokojnie.
        var json = await Run(L.T("remote.tools.loadingSessions"),
            // Continue – quser zgłasza błąd, gdy nie ma użytkowników; nie
            // traktujemy tego jako awarii.
            "$ErrorActionPreference = 'Continue'\n" +
            "$lines = & quser.exe 2>$null\n" +
            "@($lines | ForEach-Object { [string]$_ })");
        if (json is null) return false;

        // Lines that are not JSON strings are passed on as raw JSON text instead of being dropped.
        var lines = RemoteToolsParser.Items(json).Select(e =>
            e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString());

        Sessions.Clear();
        // RemoteToolsParser.Sessions turns the quser table lines into session rows.
        foreach (var s in RemoteToolsParser.Sessions(lines))
            Sessions.Add(s);
        return true;
    }

    private async Task Logoff()
    {
        var session = SelectedSession;
        if (session is null || !CanChange)
            return;

        // The session's state text is lowercased so it reads naturally inside the question.
        if (!Dialogs.Ask(L.F("remote.tools.logoffQuestion", ("user", session.User),
                ("id", session.Id), ("state", session.StateText.ToLower(L.Culture)),
                ("host", Node.Name)), L.T("remote.tools.logoffTitle"), destructive: true,
                kind: DialogKind.Warning))
        {
            return;
        }

        var json = await Run(L.F("remote.tools.loggingOff", ("user", session.User)),
            RemoteScripts.Logoff(session.Id));

        await AuditAsync("remote.logoff",
            $"wylogowanie {session.User} (sesja {session.Id})" + (json is null ? " – błąd" : ""));
        if (json is null)
            return;

        // The row is removed locally without asking the host again.
        Sessions.Remove(session);
        Info.Show(InfoBarSeverity.Success, L.T("remote.tools.loggedOff"),
            L.F("remote.tools.loggedOffDetail", ("user", session.User), ("id", session.Id)));
    }

    // -------------------------------------------------------------- informacje

    public ObservableCollection<FactRow> SystemFacts { get; } = new();

    private async Task<bool> LoadInfo()
    {
        // The same inventory script as collection, but without programs. The result here is only
        // displayed and is not saved.
        var json = await Run(L.T("remote.tools.loadingInfo"),
            RemoteScripts.Inventory(includePrograms: false));
        if (json is null) return false;

        // The inventory parser reads the script output into an InventoryData for the fact rows.
        var data = RDPConnManager.Models.InventoryData.Parse(json);
        Fill(SystemFacts, SystemRows(data));
        return true;
    }

    /// <summary>Do podglądu bez WinRM.</summary>
    public static List<FactRow> SystemRows(InventoryData data)
    {
        // Rows with an empty value are dropped at the end, so missing fields leave no blank lines.
        var list = new List<FactRow>
        {
            new(L.T("remote.tools.fact.computer"), data.ComputerName ?? "", false),
            new(L.T("remote.tools.fact.domain"), data.Domain ?? "", false),
            new(L.T("remote.tools.fact.system"), data.OsText, false),
            new(L.T("remote.tools.fact.architecture"), data.Architecture ?? "", false),
        };

        // Czas pracy dłuższy niż 60 dni jest wyróżniany.
        if (data.LastBootLocal is { } boot)
        {
            // Both the boot time and now are local times, so uptime is a plain difference.
            var uptime = DateTime.Now - boot;
            list.Add(new FactRow(L.T("remote.tools.fact.lastBoot"),
                boot.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture), false));
            // Uptime of one day or more shows days and hours, so 2 days 5 h 30 min becomes 2 and
            // 5. Under a day it shows hours and minutes, such as 3 and 12. The row is flagged
            // above 60 days.
            list.Add(new FactRow(L.T("remote.tools.fact.uptime"),
                uptime.TotalDays >= 1
                    ? L.F("tunnels.time.daysHours", ("days", (int)uptime.TotalDays),
                        ("hours", uptime.Hours))
                    : L.F("tunnels.time.hoursMinutes", ("hours", (int)uptime.TotalHours),
                        ("minutes", uptime.Minutes)),
                uptime.TotalDays > 60));
        }

        // Without free memory, RAM uses the "0.#" format: 15.9 prints "15.9 GB" and 16 prints "16
        // GB".
        if (data.RamGb is { } ram)
            list.Add(new FactRow(L.T("remote.tools.fact.ram"),
                data.FreeRamGb is { } free
                    ? L.F("remote.tools.ramWithFree", ("ram", ram), ("free", free))
                    : $"{ram:0.#} GB", false));

        // Without a core count, the bare processor name is shown.
        if (data.Cpu is not null)
            list.Add(new FactRow(L.T("remote.tools.fact.cpu"),
                data.CpuCores is { } cores
                    ? L.F("remote.tools.cpuCores", ("cpu", data.Cpu), ("cores", cores),
                        ("threads", data.CpuLogical))
                    : data.Cpu, false));

        // Each disk gets its own row, flagged and worded differently when it is low.
        foreach (var d in data.Disks)
            list.Add(new FactRow(L.F("remote.tools.fact.disk", ("name", d.Name)),
                L.F(d.IsLow ? "remote.tools.diskInfoLow" : "remote.tools.diskInfo",
                    ("free", d.FreeGb), ("size", d.SizeGb), ("percent", d.FreePercent)),
                d.IsLow));

        // Drops rows whose value is empty, for example a missing domain or architecture.
        return list.Where(r => r.Value.Length > 0).ToList();
    }

    /// <summary>
    /// Two confirmations: a question, then typing the station name.
    /// </summary>
    private async Task RestartComputer()
    {
        // Dwa potwierdzenia: pytanie, a potem wpisanie nazwy stacji.
        if (!CanChange)
            return;

        // Active users come from the last load of the sessions tab. If that tab was never loaded,
        // the list is empty and the question without users is asked.
        var users = Sessions.Where(s => s.IsActive).Select(s => s.User).ToList();
        var question = users.Count > 0
            ? L.F("remote.tools.restartQuestionUsers", ("host", Node.Name),
                ("address", Address), ("users", string.Join(", ", users)))
            : L.F("remote.tools.restartQuestion", ("host", Node.Name), ("address", Address));
        if (!Dialogs.Ask(question, L.T("remote.tools.restartTitle"), destructive: true,
                kind: DialogKind.Warning))
        {
            return;
        }

        // Stację potwierdza się wpisaną nazwą, nie kliknięciem.
        var typed = Dialogs.Prompt(L.T("remote.tools.restartConfirmTitle"),
            L.F("remote.tools.restartTypeName", ("host", Node.Name)),
            okText: L.T("remote.tools.restartOk"));
        if (typed is null)
            return;

        // The typed name is compared trimmed and ignoring case, so " pc-01 " matches "PC-01".
        // Cancelling the prompt returns before this check.
        if (!string.Equals(typed.Trim(), Node.Name.Trim(), StringComparison.CurrentCultureIgnoreCase))
        {
            Dialogs.Warning(L.T("remote.tools.restartMismatch"), L.T("remote.tools.restartTitle"));
            return;
        }

        // Restart może zerwać połączenie WinRM przed odpowiedzią – stąd
        // krótszy limit czasu.
        var json = await Run(L.T("remote.tools.restartSending"),
            "Restart-Computer -Force\n" +
            "[pscustomobject]@{ Restart = $true }",
            timeout: TimeSpan.FromSeconds(90));

        // As with the other actions, the audit is written even on failure.
        await AuditAsync("remote.restart",
            "restart komputera" + (json is null ? " – błąd" : ""));
        // When the call fails, for example because the connection dropped before a reply, Run has
        // already shown an error and no success message is added.
        if (json is not null)
        {
            Info.Show(InfoBarSeverity.Success, L.T("remote.tools.restartSent"),
                L.F("remote.tools.restartSentDetail", ("host", Node.Name)));
        }
    }

    // ================================================= rejestr ostatniej kolekcji

    private InventoryRecord? _inventory;
    /// <summary>
    /// Parsed from _inventory by ShowInventory and reset with it. It feeds the inventory, backup
    /// and wake members.
    /// </summary>
    private InventoryData? _inventoryData;

    /// <summary>
    /// Depends on the parsed data, not on the record; a record whose data cannot be read counts as
    /// no inventory.
    /// </summary>
    public bool HasInventory => _inventoryData is not null;
    /// <summary>
    /// No record gives the "none" text. Otherwise the collection time, collector and program count
    /// are shown.
    /// </summary>
    public string InventoryText => _inventory is null
        ? L.T("remote.tools.inventoryNone")
        : InventoryCollectedText(_inventory, _inventoryData);

    /// <summary>
    /// The UTC time is shown in local time, falling back to the stored CollectedAt text when it
    /// cannot be parsed.
    /// </summary>
    private static string InventoryCollectedText(InventoryRecord inventory, InventoryData? data)
    {
        var when = inventory.CollectedUtc?.ToLocalTime().ToString(
            "yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture) ?? inventory.CollectedAt;
        // With no parsed data the program count is 0.
        var count = L.N("remote.tools.programsCount", data?.Programs.Count ?? 0);
        return string.IsNullOrEmpty(inventory.CollectedBy)
            ? L.F("remote.tools.inventoryCollected", ("when", when), ("programs", count))
            : L.F("remote.tools.inventoryCollectedBy", ("when", when),
                ("by", inventory.CollectedBy), ("programs", count));
    }

    /// <summary>
    /// An empty or missing ERP text is replaced by the "none" text.
    /// </summary>
    public string ErpText => _inventoryData?.ErpText is { Length: > 0 } erp
        ? erp : L.T("remote.tools.erpNone");

    public bool LowDisk => _inventoryData?.LowDisk ?? false;
    /// <summary>
    /// Empty when there is no data; otherwise each low disk with its free percent, separated by
    /// commas.
    /// </summary>
    public string LowDiskWarning => _inventoryData is null ? ""
        : string.Join(", ", _inventoryData.Disks.Where(d => d.IsLow)
            .Select(d => L.F("remote.tools.lowDiskShort", ("disk", d.Name),
                ("percent", d.FreePercent))));

    public ObservableCollection<FactRow> HardwareFacts { get; } = new();

    private string _programFilter = "";
    public string ProgramFilter
    {
        get => _programFilter;
        set
        {
            if (Set(ref _programFilter, value)) ApplyProgramFilter();
        }
    }
    /// <summary>
    /// Filtered and sorted from _inventoryData.Programs by ApplyProgramFilter.
    /// </summary>
    public ObservableCollection<InventoryProgram> Programs { get; } = new();

    /// <summary>Progi (w dniach) automatycznej kolekcji do wyboru z listy.</summary>
    public IReadOnlyList<int> AutoInventoryDayOptions { get; } = new[] { 1, 3, 7, 14, 30 };

    /// <summary>Automatyczna kolekcja – ustawienie zapisywane w konfiguracji.</summary>
    public bool AutoInventory
    {
        // Each real change is written to the configuration at once; setting the same value skips
        // the save and the notice.
        get => _host.Config.AutoInventory;
        set
        {
            if (_host.Config.AutoInventory == value)
                return;   // bez zmiany – bez zapisu
            _host.Config.AutoInventory = value;
            _host.Config.Save();
            OnPropertyChanged(nameof(AutoInventory));
        }
    }

    /// <summary>Po ilu dniach kolekcja uznawana jest za nieaktualną.</summary>
    public int AutoInventoryDays
    {
        get => _host.Config.AutoInventoryDays;
        set
        {
            // Zero or negative values are ignored without saving, so the stored threshold is
            // always positive once changed here.
            if (_host.Config.AutoInventoryDays == value || value <= 0)
                return;   // bez zmiany albo niepoprawna wartość – bez zapisu
            _host.Config.AutoInventoryDays = value;
            _host.Config.Save();
            OnPropertyChanged(nameof(AutoInventoryDays));
        }
    }

    /// <summary>Pokaż rejestr ostatniej kolekcji bez kontaktu z hostem.</summary>
    public void ShowInventory(InventoryRecord? record)
    {
        // A null record clears the facts, the programs and the backups.
        _inventory = record;
        // The record's data is parsed once here; every inventory-related getter reads
        // _inventoryData afterwards.
        _inventoryData = record?.Data();

        Fill(HardwareFacts, _inventoryData is null
            ? new List<FactRow>()
            : HardwareRows(_inventoryData));
        // The program list and the backup table are rebuilt from the new data, with the current
        // program filter still applied.
        ApplyProgramFilter();
        ShowBackups();

        OnPropertyChanged(nameof(HasInventory));
        OnPropertyChanged(nameof(InventoryText));
        OnPropertyChanged(nameof(ErpText));
        OnPropertyChanged(nameof(LowDisk));
        OnPropertyChanged(nameof(LowDiskWarning));
        // Możliwość wybudzenia zależy od danych kolekcji (MAC).
        OnPropertyChanged(nameof(WakeDenied));
        // Wake availability and program export depend on this data, so command state is refreshed.
        RelayCommand.Refresh();
    }

    /// <summary>Do podglądu bez WinRM.</summary>
    public static List<FactRow> HardwareRows(InventoryData data)
    {
        // Shared by ShowInventory and the preview; as in SystemRows, rows with empty values are
        // removed at the end.
        var list = new List<FactRow>
        {
            new(L.T("remote.tools.fact.system"), data.OsText, false),
            new(L.T("remote.tools.fact.vendorModel"),
                string.Join(" ", new[] { data.Manufacturer, data.Model }.Where(s => !string.IsNullOrEmpty(s))), false),
            new(L.T("remote.tools.fact.serial"), data.SerialNumber ?? "", false),
            new(L.T("remote.tools.fact.cpu"),
                data.Cpu is not null && data.CpuCores is { } cores
                    ? L.F("remote.tools.cpuCoresParen", ("cpu", data.Cpu), ("cores", cores),
                        ("threads", data.CpuLogical))
                    : data.Cpu ?? "", false),
            new(L.T("remote.tools.fact.ram"),
                data.RamGb is { } ram ? $"{ram:0.#} GB" : "", false),
        };

        foreach (var d in data.Disks)
            list.Add(new FactRow(L.F("remote.tools.fact.disk", ("name", d.Name)),
                L.F(d.IsLow ? "remote.tools.hwDiskLow" : "remote.tools.hwDisk",
                    ("size", d.SizeGb), ("free", d.FreeGb), ("percent", d.FreePercent)),
                d.IsLow));

        // Each adapter lists its IPs and then the MAC, comma-separated: one IP with a MAC gives
        // "ip, MAC mac". An adapter without a name gets a generic label.
        foreach (var n in data.Network)
            list.Add(new FactRow(n.Name ?? L.T("remote.tools.fact.networkCard"),
                string.Join(", ", n.Ip.Concat(n.Mac is null ? Array.Empty<string>() : new[] { "MAC " + n.Mac })), false));

        // This row is dropped by the final filter when the ERP text is empty.
        list.Add(new FactRow("Comarch ERP", data.ErpText, false));
        return list.Where(r => r.Value.Length > 0).ToList();
    }

    /// <summary>
    /// Programs are sorted by name using current-culture, case-insensitive order after filtering on
    /// name, publisher and version.
    /// </summary>
    private void ApplyProgramFilter()
    {
        Programs.Clear();
        foreach (var p in (_inventoryData?.Programs ?? new List<InventoryProgram>())
                 .Where(p => Matches(ProgramFilter, p.Name, p.Publisher, p.Version))
                 .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Programs.Add(p);
        }
    }

    // ------------------------------------------------------------- działania

    private async Task CollectInventory()
    {
        // Collection with programs gets a four-minute limit instead of the session default.
        var json = await Run(L.T("remote.tools.collecting"),
            RemoteScripts.Inventory(includePrograms: true), TimeSpan.FromMinutes(4));
        if (json is null)
            return;

        // The parsed data is completed with backup status before being saved.
        var data = InventoryData.Parse(json);

        // Przerwane zbieranie kopii (zamknięte okno) – nic nie zapisujemy.
        if (!await CollectBackups(data))
            return;

        try
        {
            // The save runs on the thread pool and returns the stored record, which is then shown.
            // SystemFacts is refilled from the same data so the info tab matches.
            var record = await Task.Run(() => RemoteToolsData.SaveInventory(_host, Node, data));
            ShowInventory(record);
            Fill(SystemFacts, SystemRows(data));
            // ShowInventory runs first, so LowDiskWarning and ErpText already read the new data.
            Info.Show(data.LowDisk ? InfoBarSeverity.Warning : InfoBarSeverity.Success,
                       L.T("remote.tools.inventorySaved"),
                       data.LowDisk
                           ? L.F("remote.tools.inventoryLowDisk", ("disks", LowDiskWarning))
                           : data.OsText + "; " + ErpText + ".");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or System.Data.Common.DbException or ArgumentException)
        {
            // Nie udało się zapisać do bazy, ale zebrane dane pokazujemy przynajmniej w pamięci
            ShowInventory(new InventoryRecord
            {
                NodeId = Node.Id,
                CollectedAt = DateTime.UtcNow.ToString("o"),
                DataJson = data.ToJson(),
            });
            // This path shows an unsaved in-memory record whose time is the current UTC time in
            // round-trip format, with the data serialized back to JSON.
            Info.Show(InfoBarSeverity.Warning, L.T("remote.tools.inventoryNotSaved"),
                RemoteToolsData.Friendly(ex).Message);
        }
    }

    private void ExportPrograms()
    {
        // The suggested file name uses the node name with unsafe characters replaced, plus the
        // current date.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = L.F("remote.tools.programsFileName",
                ("name", SafeName(Node.Name)), ("date", DateTime.Now)),
            Filter = L.T("remote.tools.csvFilter"),
        };
        // The dialog opens over the window's owner when one is set. Anything other than true,
        // including cancel, ends the export.
        if ((Dialogs.Owner is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog()) != true)
            return;

        // Exports the filtered, sorted Programs, not every collected program, stamped with the
        // record's collection time or empty.
        var hits = Programs.Select(p => new RDPConnManager.Models.InventoryHit(
            Node.Id, Node.Name, Path, p.Name, p.Version, p.Publisher,
            _inventory?.CollectedAt ?? ""));
        try
        {
            // UTF-8 with a byte order mark, so spreadsheet programs detect the encoding of the
            // CSV.
            File.WriteAllText(dialog.FileName,
                RDPConnManager.Models.InventorySearch.ToCsv(hits), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The failed file name becomes the banner title and the exception text its detail.
            Info.Show(InfoBarSeverity.Error, dialog.FileName, ex.Message);
            return;
        }
        Info.Show(InfoBarSeverity.Success, L.T("remote.tools.saved"), dialog.FileName);
    }

    /// <summary>
    /// Each character that is invalid in file names becomes '_'; on Windows "a/b:c" becomes
    /// "a_b_c".
    /// </summary>
    internal static string SafeName(string name) =>
        string.Concat(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    // ------------------------------------------------------------------- wake

    /// <summary>
    /// Powód, dla którego wybudzenie stacji nie jest możliwe (np. brak MAC-a
    /// z kolekcji); null = można. Pokazywany w podpowiedzi zamiast ogólnego
    /// „niedostępny”.
    /// </summary>
    public string? WakeDenied => RemoteToolsData.CannotWake(_host, Node, _inventoryData);
    /// <summary>
    /// The tooltip shows the reason wake is unavailable, or otherwise the first item of the wake
    /// target (the MAC).
    /// </summary>
    public string WakeToolTip => WakeDenied
        ?? L.F("remote.tools.wakeTip", ("mac", RemoteToolsData.WakeTarget(Node, _inventoryData).Item1));

    private async Task Wake()
    {
        // Re-checked here because the reason can change after the button state was last evaluated.
        if (WakeDenied is not null)
            return;   // przycisk jest wtedy i tak wyłączony

        // Busy state is handled here directly, not through Run, so a tab parked in _pendingTab
        // meanwhile is not replayed when this ends.
        IsBusy = true;
        BusyText = L.T("remote.tools.wakeSending");
        try
        {
            // The returned result text is placed in the success banner.
            var result = await RemoteToolsData.WakeAsync(_host, Node, _inventoryData);
            Info.Show(InfoBarSeverity.Success, L.T("remote.tools.wakeSent"),
                L.F("remote.tools.wakeSentDetail", ("result", result)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("remote.tools.wakeFailed"), ex.Message);
        }
        finally
        {
            IsBusy = false;
            BusyText = null;
        }
    }

    // --------------------------------------------------------------- audyt

    private async Task AuditAsync(string action, string details)
    {
        // Audit failures of these types are swallowed; the action on the host has already happened
        // either way.
        try
        {
            await Task.Run(() => RemoteToolsData.Audit(_host, Node, action, details));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or System.Data.Common.DbException)
        {
            // The audit table may be missing in an older database – the operation
            // has already been performed on the host, so no error is shown.
        }
    }

    // --------------------------------------------------------------- narzędzia

    internal static bool Matches(string filter, params string[] values) =>
        string.IsNullOrWhiteSpace(filter) || filter
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(w => values.Any(v => v?.Contains(w, StringComparison.CurrentCultureIgnoreCase) == true));

    /// <summary>
    /// Replaces the contents instead of the instance, so existing bindings keep working.
    /// </summary>
    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    /// <summary>
    /// A null or unparsable time, or one ParseUtc rejects, is shown as an em dash; a valid one is
    /// shown in local time in the short "g" format.
    /// </summary>
    internal static string FormatLocal(string? iso)
    {
        var utc = RDPConnManager.Models.InventoryStatus.ParseUtc(iso);
        return utc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "—";
    }
}
