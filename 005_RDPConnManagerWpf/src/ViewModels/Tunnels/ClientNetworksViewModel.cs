/*
 * Shows the tunnels reported by a ClientNetManager as rows, loads the addressing plan of the
 * selected tunnel, and checks or installs the service behind them. OnLoaded subscribes to the
 * manager's Changed event, runs Sync once, checks the service and starts a three-second timer that
 * also calls Sync. OnClosed sets a flag so that queued or late Sync calls return without touching
 * the rows. Sync diffs rows by session id, and each change of Selected starts a background plan
 * load through the injected delegate. Command failures go to the info bar through ShowError.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Models;
using RDPConnManager.Network;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

/// <summary>Fenêtre « Tunnels → Mes réseaux » : tunnels entrants, plan d'adressage, installation du service.</summary>
public sealed class ClientNetworksViewModel : WindowViewModel
{
    private readonly ClientNetManager _manager;
    /// <summary>
    /// Receives the client id and is run on a thread-pool thread by LoadSheetAsync, so it must not
    /// touch UI objects.
    /// </summary>
    private readonly Func<string, ClientNetCheatSheet> _loadSheet;
    /// <summary>
    /// Returns true when installation succeeded; only then is the warning closed and the service
    /// checked again.
    /// </summary>
    private readonly Func<Task<bool>> _installService;
    private readonly Action<string> _copy;
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so Sync can change the ObservableCollection
    /// directly; the tick keeps state and traffic counters current between Changed events.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private Row? _selected;
    /// <summary>
    /// Set by OnClosed; it stops Sync calls that the Dispatcher had already queued before the
    /// handler was removed.
    /// </summary>
    private bool _closed;
    private List<HostRow> _hosts = [];
    private string _sheetRanges = "";
    private string _technician = "";

    public InfoBarState Info { get; } = new();

    public ClientNetworksViewModel(ClientNetManager manager, Func<string, ClientNetCheatSheet> loadSheet,
        Func<Task<bool>> installService, Action<string> copy)
    {
        _manager = manager;
        _loadSheet = loadSheet;
        _installService = installService;
        _copy = copy;

        DisconnectCommand = new AsyncRelayCommand(DisconnectAsync, () => Selected is not null, onError: ShowError);
        CopyAddressCommand = new RelayCommand(CopyAddress, () => SelectedHost is not null);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, onError: ShowError);
        InstallServiceCommand = new AsyncRelayCommand(InstallAsync, onError: ShowError);

        // The handler is attached here, but the timer only starts in OnLoaded.
        _timer.Tick += (_, _) => Sync();
    }

    public string Title => L.T("tunnels.clientNet.window.title");

    /// <summary>
    /// Update replaces the wrapped entry in place, so the same Row object survives each refresh and
    /// the selection keeps pointing at it.
    /// </summary>
    public sealed class Row(ClientNetEntry entry) : ObservableObject
    {
        private string _state = "", _traffic = "";

        public ClientNetEntry Entry { get; private set; } = entry;

        public string Id => Entry.Server.Id;
        public string ClientName => Entry.Server.ClientName;
        /// <summary>
        /// Any mode other than "original", including null, is shown as mapped.
        /// </summary>
        public string Mode => L.T(Entry.Server.Mode == "original" ? "tunnels.clientNet.mode.original" : "tunnels.clientNet.mode.mapped");
        public string Ranges => string.Join(", ", Entry.Server.Ranges.Select(r => r.Mapped is not null ? $"{r.Real} → {r.Mapped}" : r.Real));

        public string State
        {
            get => _state;
            private set => Set(ref _state, value);
        }

        public string Traffic
        {
            get => _traffic;
            private set => Set(ref _traffic, value);
        }

        public bool IsUp => Entry.LocalState == "up";

        public void Update(ClientNetEntry entry)
        {
            Entry = entry;

            // Unknown or empty local states are shown as connecting.
            var state = entry.LocalState switch
            {
                "up" => L.T("tunnels.clientNet.state.up"),
                "dropped" => L.T("tunnels.clientNet.state.dropped"),
                "server" => L.T("tunnels.clientNet.state.server"),
                _ => L.T("tunnels.clientNet.state.connecting"),
            };
            // The error is appended only while the tunnel is not up; a "dropped" entry with error
            // "timeout" shows the dropped label followed by " (timeout)".
            State = state + (string.IsNullOrEmpty(entry.Error) || entry.LocalState == "up" ? "" : $" ({entry.Error})");

            Traffic = L.F("tunnels.clientNet.window.traffic",
                ("up", TunnelStats.FormatBytes(entry.BytesUp)),
                ("down", TunnelStats.FormatBytes(entry.BytesDown)));
            // IsUp is computed from Entry and has no setter, so its change is raised by hand after
            // Entry is replaced.
            OnPropertyChanged(nameof(IsUp));
        }
    }

    public ObservableCollection<Row> Rows { get; } = [];

    public bool IsEmpty => Rows.Count == 0;

    public Row? Selected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value))
            {
                // The task is discarded; LoadSheetAsync reports its own expected failures. A null
                // value clears the hosts and ranges.
                _ = LoadSheetAsync(value);
            }
        }
    }

    public List<HostRow> Hosts
    {
        get => _hosts;
        private set => Set(ref _hosts, value);
    }

    public HostRow? SelectedHost
    {
        get;
        set => Set(ref field, value);
    }

    public string SheetRanges
    {
        get => _sheetRanges;
        private set => Set(ref _sheetRanges, value);
    }

    public string Technician
    {
        get => _technician;
        private set => Set(ref _technician, value);
    }

    // ------------------------------------------------------------------ etat du service
    private bool _serviceMissing, _serviceOutdated;

    public bool ServiceMissing
    {
        get => _serviceMissing;
        private set => Set(ref _serviceMissing, value);
    }

    public bool ServiceOutdated
    {
        get => _serviceOutdated;
        private set => Set(ref _serviceOutdated, value);
    }

    /// <summary>
    /// Has no setter; CheckServiceAsync raises its change once ServiceOutdated is known.
    /// </summary>
    public string ServiceButton => L.T(ServiceOutdated ? "tunnels.clientNet.window.updateService" : "tunnels.clientNet.window.installService");

    // ------------------------------------------------------------------ commandes
    public ICommand DisconnectCommand { get; }
    public ICommand CopyAddressCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand InstallServiceCommand { get; }

    // ------------------------------------------------------------------ cycle de vie
    public override void OnLoaded()
    {
        // Subscribing before the first Sync means a change raised in between is not missed.
        _manager.Changed += OnManagerChanged;
        Sync();
        _ = CheckServiceAsync();
        _timer.Start();
    }

    public override void OnClosed()
    {
        _closed = true;
        _timer.Stop();
        _manager.Changed -= OnManagerChanged;
    }

    /// <summary>
    /// Changed may be raised off the UI thread, so Sync is queued on the Dispatcher; with no
    /// current Application nothing is queued.
    /// </summary>
    private void OnManagerChanged() => Application.Current?.Dispatcher.BeginInvoke(Sync);

    /// <summary>Reconstruit la liste depuis le gestionnaire (diff par identifiant de session).</summary>
    public void Sync()
    {
        if (_closed)
        {
            return;
        }

        var entries = _manager.Entries;

        // ToList takes a snapshot of the rows to remove, because removing from Rows while
        // enumerating it would throw.
        foreach (var gone in Rows.Where(r => entries.All(e => e.Server.Id != r.Id)).ToList())
        {
            Rows.Remove(gone);
        }

        foreach (var entry in entries)
        {
            // Rows are matched by Server.Id; existing rows are updated rather than recreated.
            var row = Rows.FirstOrDefault(r => r.Id == entry.Server.Id);
            if (row is null)
            {
                Rows.Add(row = new Row(entry));
            }
            row.Update(entry);
        }

        // The technician address comes from the first entry only; with no entries or a null
        // address the text is empty.
        Technician = entries.FirstOrDefault()?.Server.TechnicianAddress is { } tech
            ? L.F("tunnels.clientNet.window.technician", ("address", tech)) : "";

        // When the selected row has gone, setting null clears the plan, then the next line selects
        // the first remaining row, which loads its plan.
        if (Selected is not null && !Rows.Contains(Selected))
        {
            Selected = null;
        }

        Selected ??= Rows.FirstOrDefault();
        OnPropertyChanged(nameof(IsEmpty));
    }

    private async Task LoadSheetAsync(Row? row)
    {
        if (row is null)
        {
            Hosts = [];
            SheetRanges = "";
            return;
        }

        // The ranges are shown before the plan loads, so they stay visible if loading fails.
        SheetRanges = L.F("tunnels.clientNet.window.ranges", ("ranges", row.Ranges));

        try
        {
            // Lecture du plan hors du thread d'interface.
            var clientId = row.Entry.Server.ClientId;
            var sheet = await Task.Run(() => _loadSheet(clientId));

            // The selection may have changed during the await; a late result for an older row is
            // dropped so it cannot overwrite the plan of the current one.
            if (!ReferenceEquals(Selected, row))
            {
                return;
            }

            // Mode « original » : le technicien pointe les adresses réelles du client, ce sont
            // elles qu'il doit taper ou copier ; les noms « recto » servent d'aide-mémoire.
            var original = row.Entry.Server.Mode == "original";

            Hosts = sheet.Hosts.Select(h => new HostRow(h.Name, h.Real, original ? h.Real : h.Mapped ?? "")).ToList();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or HttpRequestException or IOException)
        {
            // Plan d'adressage illisible : le tunnel reste exploitable avec les plages brutes affichées au-dessus.
            Hosts = [];
            // Exception types other than the four listed are not caught here and end in the
            // discarded task.
            ShowError(ex);
        }
    }

    private async Task CheckServiceAsync()
    {
        try
        {
            await _manager.EnsureServiceAsync();
            // Success clears both flags, so a warning state from an earlier check does not stick
            // after installation.
            ServiceMissing = ServiceOutdated = false;
        }
        catch (ClientNetServiceOutdatedException ex)
        {
            // Outdated sets both flags, so anything bound to ServiceMissing also shows for an
            // update, while ServiceButton switches to the update label.
            ServiceOutdated = true;
            ServiceMissing = true;
            Info.Show(InfoBarSeverity.Warning, ex.Message, L.T("tunnels.clientNet.window.serviceMissingText"));
        }
        catch (ClientNetServiceMissingException ex)
        {
            ServiceMissing = true;
            Info.Show(InfoBarSeverity.Warning, ex.Message, L.T("tunnels.clientNet.window.serviceMissingText"));
        }

        // Raised on every outcome, because ServiceButton is derived from ServiceOutdated.
        OnPropertyChanged(nameof(ServiceButton));
    }

    private async Task InstallAsync()
    {
        if (await _installService())
        {
            // The old warning is closed first; the re-check shows a new one if the service is
            // still missing or outdated.
            Info.Close();
            await CheckServiceAsync();
        }
    }

    private async Task DisconnectAsync()
    {
        if (Selected is not { } row)
        {
            return;
        }

        await _manager.DisconnectAsync(row.Id);
        Info.Show(InfoBarSeverity.Success, L.F("tunnels.clientNet.actions.disconnected", ("name", row.ClientName)), null);
        // Syncing right away updates or removes the row without waiting for the next tick.
        Sync();
    }

    private async Task RefreshAsync()
    {
        await _manager.RefreshAsync();
        Sync();
        // Sync only reloads the plan when the selection changes, so the plan of an unchanged
        // selection is reloaded here.
        await LoadSheetAsync(Selected);
    }

    private void CopyAddress()
    {
        var host = SelectedHost;

        // Adresse à coller dans RDP : celle du plan si elle existe, sinon l'adresse réelle.
        if (host?.Mapped is { Length: > 0 } mapped)
        {
            _copy(mapped);
        }
        else if (host?.Real is { Length: > 0 } real)
        {
            _copy(real);
        }
    }

    /// <summary>Ligne du plan d'adressage, nom recto/verso.</summary>
    public sealed record HostRow(string Name, string Real, string Mapped);

    private void ShowError(Exception ex) => Info.Show(InfoBarSeverity.Error, L.T("tunnels.clientNet.window.title"), ex.Message);
}
