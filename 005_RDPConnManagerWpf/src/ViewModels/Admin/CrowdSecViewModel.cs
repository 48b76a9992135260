/*
 * Drives an admin page that shows a CrowdSec server's status, its active IP decisions and its
 * recent alerts, and lets the user ban or unban addresses. Reload first asks for the status on a
 * worker thread, fetches decisions and alerts only when the server reports configured and
 * connected, and then calls Fill back on the UI thread to build tile texts and row lists. A
 * 30-second dispatcher timer repeats Reload while the page is visible. Ban and Unban confirm with
 * the user, call the API off the UI thread, then reload with a success notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Nastavení → CrowdSec: stav připojení, aktivní IP bany a 24h historie alertů v lokálním čase.
/// Ban / odblokování jde přes serverové API.
/// </summary>
public sealed class CrowdSecViewModel : WindowViewModel
{
    /// <summary>Maximum alertů na request.</summary>
    public const int AlertLimit = 200;
    /// <summary>Historie alertů v hodinách.</summary>
    public const int AlertHours = 24;

    /// <summary>Jedna aktivní IP decision.</summary>
    public sealed class DecisionRow : ToneRow
    {
        /// <summary>
        /// Keeps the raw decision, and Address reads its Value, so the address shown is exactly the
        /// one Unban sends to UnbanIp.
        /// </summary>
        public required CrowdSecDecision Decision { get; init; }
        public string Address => Decision.Value;
        public string Country { get; init; } = "";
        /// <summary>Scénář („crowdsecurity/ssh-bf“).</summary>
        public string Reason { get; init; } = "";
        public string Origin { get; init; } = "";
        public string Until { get; init; } = "";
    }

    /// <summary>Jeden alert.</summary>
    public sealed class AlertRow : ToneRow
    {
        public required CrowdSecAlert Alert { get; init; }
        /// <summary>
        /// Source of the alert; BanAddressCommand passes it as the prefilled address of the ban
        /// dialog.
        /// </summary>
        public string Address => Alert.Source;
        public string Time { get; init; } = "";
        public string Country { get; init; } = "";
        public string Scenario => Alert.Scenario;
        public string Events => Alert.EventsCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
        /// <summary>
        /// Localized yes/no text chosen in Fill from Alert.Banned; BannedTone carries the matching
        /// colour.
        /// </summary>
        public string Banned { get; init; } = "";
        /// <summary>Dlaždice „Zablokováno“: ano = zelená, ne = šedá.</summary>
        public Tone BannedTone { get; init; }
    }

    /// <summary>
    /// Store for every server call; Reload, Ban and Unban each return without doing anything when
    /// it is null.
    /// </summary>
    private readonly ApiConnectionStore _api;
    /// <summary>
    /// Guard held for the whole of a Reload, so a tick or refresh click during a load is dropped,
    /// not queued.
    /// </summary>
    private bool _loading;
    private bool _isBusy;
    private bool _showSetup;
    private bool _showContent;
    private bool _isConnected;
    private bool _decisionsEmpty;
    private bool _alertsEmpty;

    /// <summary>
    /// A dispatcher timer raises Tick on the UI thread, so the handler can call Reload directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(30),
    };

    public InfoBarState Info { get; } = new();

    /// <summary>
    /// Starts true; SetVisible updates it, and the timer is disabled and ticks are skipped while it
    /// is false.
    /// </summary>
    private bool _visible = true;
    private bool _autoRefresh = true;
    /// <summary>Skeleton jen do první odpovědi.</summary>
    private bool _showSkeleton = true;
    private string _statusText = "";
    /// <summary>
    /// Tiles show an em dash until a connected status fills them, and Fill puts the dash back on
    /// disconnect.
    /// </summary>
    private string _bansValue = "—";
    private string _alertsValue = "—";
    private string _topValue = "—";
    private string _topDetail = "";
    /// <summary>
    /// Replaced with a new list on each fill, never mutated, so one property change notifies the
    /// bound table.
    /// </summary>
    private IReadOnlyList<DecisionRow> _decisions = [];
    private IReadOnlyList<AlertRow> _alerts = [];

    public CrowdSecViewModel(ApiConnectionStore api)
    {
        _api = api;
        _timer.Tick += (_, _) =>
        {
            if (_visible)
                Reload();
        };
        RefreshCommand = new RelayCommand(() => Reload());
        // CanExecute reads IsConnected; the IsConnected setter forces a requery, so the toolbar
        // button follows the connection state.
        BanCommand = new RelayCommand(() => Ban(null), () => IsConnected);
        // This generic command has no CanExecute, so the connection check is done inside the
        // action; a null row does nothing.
        BanAddressCommand = new RelayCommand<AlertRow>(row =>
        {
            if (row is not null && IsConnected)
                Ban(row.Address);
        });
        UnbanCommand = new RelayCommand<DecisionRow>(Unban);
    }

    /// <summary>Automatické načítání každých 30 s.</summary>
    public bool AutoRefresh
    {
        get => _autoRefresh;
        set
        {
            // The timer runs only with auto refresh on and the page visible; switching on does not
            // load at once, the next load comes with the next tick.
            if (Set(ref _autoRefresh, value))
                _timer.IsEnabled = value && _visible && _api != null;
        }
    }

    /// <summary>Indikace načítání (refresh i příkazy).</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    /// <summary>Skeleton je na začátku před první odpovědí; trvalé skrytí až po ní.</summary>
    public bool ShowSkeleton
    {
        get => _showSkeleton;
        private set => Set(ref _showSkeleton, value);
    }

    public bool ShowSetup
    {
        get => _showSetup;
        private set => Set(ref _showSetup, value);
    }

    public bool ShowContent
    {
        get => _showContent;
        private set => Set(ref _showContent, value);
    }

    /// <summary>Platí jen při <c>Configured &amp;&amp; Connected</c>; jinak se tlačítka nepovolí.</summary>
    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // InvalidateRequerySuggested makes WPF ask commands for CanExecute again, so
            // BanCommand enables or disables right after the change.
            if (Set(ref _isConnected, value))
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public string BansValue
    {
        get => _bansValue;
        private set => Set(ref _bansValue, value);
    }

    public string AlertsValue
    {
        get => _alertsValue;
        private set => Set(ref _alertsValue, value);
    }

    public string TopValue
    {
        get => _topValue;
        private set => Set(ref _topValue, value);
    }

    /// <summary>Počet alertů nejčastějšího scénáře.</summary>
    public string TopDetail
    {
        get => _topDetail;
        private set => Set(ref _topDetail, value);
    }

    public IReadOnlyList<DecisionRow> Decisions
    {
        get => _decisions;
        private set => Set(ref _decisions, value);
    }

    public IReadOnlyList<AlertRow> Alerts
    {
        get => _alerts;
        private set => Set(ref _alerts, value);
    }

    public bool DecisionsEmpty
    {
        get => _decisionsEmpty;
        private set => Set(ref _decisionsEmpty, value);
    }

    public bool AlertsEmpty
    {
        get => _alertsEmpty;
        private set => Set(ref _alertsEmpty, value);
    }

    /// <summary>Počet v toolbarové záložce (prázdný se nezobrazuje).</summary>
    public string? DecisionsBadge => Decisions.Count > 0 ? Decisions.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) : null;

    /// <summary>
    /// Computed from Alerts, so Fill raises its change notification itself after replacing the
    /// list; null hides the badge when there are no alerts.
    /// </summary>
    public string? AlertsBadge => Alerts.Count > 0 ? Alerts.Count.ToString(System.Globalization.CultureInfo.CurrentCulture) : null;

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand BanCommand { get; }
    public System.Windows.Input.ICommand BanAddressCommand { get; }
    public System.Windows.Input.ICommand UnbanCommand { get; }

    /// <summary>První načtení vždy při otevření kategorie; timer běží do <see cref="PageClosed"/>/zavření okna.</summary>
    public void PageActivated()
    {
        // Reload is async void, so the timer is enabled as soon as the load starts; the _loading
        // guard keeps a tick from overlapping it.
        Reload();
        _timer.IsEnabled = AutoRefresh && _visible && _api != null;
    }

    /// <summary>
    /// Only stops the timer; PageActivated, SetVisible or AutoRefresh can enable it again.
    /// </summary>
    public void PageClosed() => _timer.Stop();

    /// <inheritdoc />
    public override void OnClosed() => _timer.Stop();

    /// <summary>Timer běží jen při viditelné stránce.</summary>
    public void SetVisible(bool visible)
    {
        // Hiding stops the timer; showing restarts it when AutoRefresh is on, without an immediate
        // reload.
        _visible = visible;
        _timer.IsEnabled = AutoRefresh && visible && _api != null;
    }

    private async void Reload(string? notice = null)
    {
        // A call made while another load runs is dropped, including any notice passed to it.
        if (_loading || _api == null)
            return;
        _loading = true;
        IsBusy = true;
        try
        {
            var api = _api;
            var (status, decisions, alerts) = await System.Threading.Tasks.Task.Run(() =>
            {
                var st = api.GetCrowdSecStatus();
                // For an unconfigured or disconnected server, decisions and alerts come back null,
                // which makes Fill leave both tables as they were.
                if (st == null || !st.Configured || !st.Connected)
                    return (st, null, null);
                // Asks for at most AlertLimit (200) alerts from the last AlertHours (24) hours.
                return (st, api.GetCrowdSecDecisions(), api.GetCrowdSecAlerts(AlertLimit, AlertHours));
            }).ConfigureAwait(true);
            Fill(status, decisions, alerts);
            if (notice != null)
                Info.Show(InfoBarSeverity.Success, notice);
        }
        catch (InvalidOperationException exception) when (ApiErrors.IsUnknownMethod(exception))
        {
            // Starý server bez CrowdSec RPC: trvalé varování a zastavení timeru.
            ShowSkeleton = false;
            // Stays stopped until PageActivated, SetVisible or AutoRefresh enable it again.
            _timer.Stop();
            Info.Show(InfoBarSeverity.Warning, L.T("admin.crowdsec.serverTooOld"));
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or System.IO.IOException or TimeoutException)
        {
            // Tables and tiles keep their last values; the timer keeps running, so the next tick
            // retries.
            ShowSkeleton = false;
            Info.Show(InfoBarSeverity.Error, L.T("admin.crowdsec.loadFailed"), exception.Message);
        }
        finally
        {
            // Cleared in finally so that, whatever the outcome, the next Reload can proceed.
            _loading = false;
            IsBusy = false;
        }
    }

    /// <summary>Promítne stav a (je-li připojeno) tabulky. Bez decisions/alerts (null) se tabulka nemění.</summary>
    public void Fill(CrowdSecStatus status, IReadOnlyList<CrowdSecDecision>? decisions, IReadOnlyList<CrowdSecAlert>? alerts)
    {
        // Any response, even an unconfigured one, ends the skeleton; nothing sets it back to true.
        ShowSkeleton = false;
        ShowSetup = !status.Configured;
        ShowContent = status.Configured;
        // Buttons are enabled only when the server is both configured and connected.
        IsConnected = status != null && status.Configured && status.Connected;
        if (!status.Configured)
        {
            // Not configured: only the setup view shows, so the info bar and status line are
            // cleared and tiles and tables are left alone.
            Info.IsOpen = false;
            StatusText = "";
            return;
        }
        if (!status.Connected)
        {
            // Tabulky zůstávají z posledního úspěchu; stav nese i chybu.
            Info.Show(InfoBarSeverity.Warning, L.T("admin.crowdsec.disconnected"), status.Error);
            // The current local time is stamped into the text to show when the outage was seen.
            StatusText = L.F("admin.crowdsec.statusDown", ("url", status.Url),
                ("time", DateTime.Now));
            BansValue = AlertsValue = TopValue = "—";
            TopDetail = "";
            return;
        }
        Info.IsOpen = false;
        StatusText = L.F("admin.crowdsec.status", ("url", status.Url), ("machine", status.Machine),
            ("time", DateTime.Now));
        BansValue = status.ActiveBans.ToString(System.Globalization.CultureInfo.CurrentCulture);
        AlertsValue = status.Alerts24h.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // With TopScenario "crowdsecurity/ssh-bf" and a count of 5, the tile shows that scenario
        // and the detail shows the count text; an empty scenario gives an em dash and the "none"
        // text.
        TopValue = string.IsNullOrEmpty(status.TopScenario) ? "—" : status.TopScenario;
        TopDetail = string.IsNullOrEmpty(status.TopScenario)
            ? L.T("admin.crowdsec.tiles.topNone")
            : L.N("admin.crowdsec.tiles.topDetail", status.TopScenarioCount);
        if (decisions != null)
        {
            // Rows are built once with ToList; a null country becomes an empty string, and the
            // tooltip joins country and AS name.
            Decisions = decisions.Select(decision => new DecisionRow
            {
                Decision = decision,
                Country = decision.Country ?? "",
                Reason = decision.Scenario,
                Origin = OriginText(decision.Origin),
                Until = AdminUi.Local(decision.Until),
                ToolTip = Where(decision.Country, decision.AsName, null),
            }).ToList();
            DecisionsEmpty = Decisions.Count == 0;
            OnPropertyChanged(nameof(DecisionsBadge));
        }
        if (alerts != null)
        {
            Alerts = alerts.Select(alert => new AlertRow
            {
                Alert = alert,
                Time = AdminUi.Local(alert.CreatedAt),
                Country = alert.Country ?? "",
                Banned = L.T(alert.Banned ? "admin.crowdsec.alerts.yes" : "admin.crowdsec.alerts.no"),
                BannedTone = alert.Banned ? Tone.Success : Tone.Normal,
                Tone = alert.Simulated ? Tone.Muted : Tone.Normal,
                ToolTip = Where(alert.Country, alert.AsName, alert.Message),
            }).ToList();
            AlertsEmpty = Alerts.Count == 0;
            OnPropertyChanged(nameof(AlertsBadge));
        }
    }

    /// <summary>Popisek původu decision — CrowdSec, ručně z UI (rcm), cscli nebo komunitní seznamy.</summary>
    public static string OriginText(string origin) => origin?.ToLowerInvariant() switch
    {
        "crowdsec" => L.T("admin.crowdsec.origin.crowdsec"),
        "rcm" => L.T("admin.crowdsec.origin.manual"),
        "cscli" or "cscli-import" => L.T("admin.crowdsec.origin.cscli"),
        "lists" or "capi" => L.T("admin.crowdsec.origin.community"),
        "" or null => "—",
        _ => origin,
    };

    /// <summary>
    /// Joins the non-blank parts with " · ": country "CZ", no AS name and message "x" give "CZ ·
    /// x"; all blank gives null, so no tooltip appears.
    /// </summary>
    private static string? Where(string? country, string? asName, string? message)
    {
        var parts = new[] { country, asName, message }.Where(part => !string.IsNullOrWhiteSpace(part)).ToList();
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    private async void Unban(DecisionRow? row)
    {
        if (row is null || _api == null)
            return;
        // Declining returns before any API call.
        if (!Dialogs.Ask(L.F("admin.crowdsec.unbanQuestion", ("ip", row.Address)), L.T("admin.crowdsec.unbanTitle"))) return;
        int removed;
        try
        {
            var api = _api;
            // UnbanIp's count of removed decisions picks the plural form of the success notice.
            removed = await System.Threading.Tasks.Task.Run(() => api.UnbanIp(row.Address));
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or System.IO.IOException or TimeoutException)
        {
            // On failure there is no reload, so the table still lists the row.
            Info.Show(InfoBarSeverity.Error, L.T("admin.crowdsec.unbanFailed"), exception.Message);
            return;
        }
        Reload(L.N("admin.crowdsec.unbanned", removed, ("ip", row.Address)));
    }

    /// <summary>
    /// A null address (toolbar button) opens an empty dialog; the alert row action prefills it.
    /// </summary>
    private async void Ban(string? address)
    {
        if (_api == null)
            return;
        var dialog = new CrowdSecBanViewModel(address);
        // Any dialog result other than true, such as cancel or closing the window, bans nothing.
        if (Dialogs.ShowDialog(new Views.Admin.CrowdSecBanWindow(dialog)) != true)
            return;
        // The dialog's OK is enabled only for a valid address, so NormalizedAddress is non-empty
        // here.
        var ip = dialog.NormalizedAddress;
        var hours = dialog.SelectedDuration.Hours;
        var reason = dialog.Reason.Trim();
        // The label of the chosen preset goes into the success notice, while Hours goes to the
        // API.
        var duration = dialog.SelectedDuration.Text;
        try
        {
            var api = _api;
            await System.Threading.Tasks.Task.Run(() => api.BanIp(ip, hours, reason));
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or System.IO.IOException or TimeoutException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.crowdsec.banFailed"), exception.Message);
            return;
        }
        Reload(L.F("admin.crowdsec.banned", ("ip", ip), ("duration", duration)));
    }
}

/// <summary>Dialog ručního banu IP adresy s volbou doby a důvodu.</summary>
public sealed class CrowdSecBanViewModel : WindowViewModel
{
    /// <summary>Jedna z předvoleb doby banu — Hours = hodiny pro API, Text = text v okně.</summary>
    public sealed record DurationOption(int Hours, string Text)
    {
        /// <summary>
        /// Returns Text, so a control showing the record without a template displays the label.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>Normalizovaný cíl (jen IP); prázdné, dokud není validní.</summary>
    public string NormalizedAddress { get; private set; } = "";

    /// <summary>
    /// Raw text typed by the user; Validate derives NormalizedAddress from it.
    /// </summary>
    private string _address;
    private DurationOption _selectedDuration;
    private string? _addressError;
    private bool _canOk;

    public CrowdSecBanViewModel(string? address)
    {
        Durations =
        [
            new DurationOption(1, L.T("admin.crowdsec.banDialog.hour1")),
            new DurationOption(24, L.T("admin.crowdsec.banDialog.hours24")),
            new DurationOption(168, L.T("admin.crowdsec.banDialog.days7")),
            new DurationOption(720, L.T("admin.crowdsec.banDialog.days30")),
        ];
        // The default preset is 24 hours (index 1), the same one the SelectedDuration setter falls
        // back to on null.
        _selectedDuration = Durations[1];
        _address = address ?? "";
        // RequestClose(true) supplies the true result that Ban checks; CanOk gates the button.
        OkCommand = new RelayCommand(() => RequestClose(true), () => CanOk);
        // Validating here lets an address prefilled from an alert row enable OK at once.
        Validate();
    }

    public IReadOnlyList<DurationOption> Durations { get; }

    public DurationOption SelectedDuration
    {
        get => _selectedDuration;
        // Null falls back to the 24-hour preset, so Ban can always read Hours and Text.
        set => Set(ref _selectedDuration, value ?? Durations[1]);
    }

    public string Address
    {
        get => _address;
        set
        {
            // Revalidates only when the text really changed.
            if (Set(ref _address, value ?? ""))
                Validate();
        }
    }

    public string Reason
    {
        get => _reason;
        // Null becomes an empty string; Ban trims the value before sending it.
        set => Set(ref _reason, value ?? "");
    }
    private string _reason = "";

    public string? AddressError
    {
        get => _addressError;
        private set => Set(ref _addressError, value);
    }

    public bool CanOk
    {
        get => _canOk;
        private set => Set(ref _canOk, value);
    }

    public System.Windows.Input.ICommand OkCommand { get; }

    private void Validate()
    {
        var valid = CrowdSecTargets.TryParse(_address, out var normalized, out _, out var error);
        NormalizedAddress = valid ? normalized : "";
        // Empty or whitespace input, or a parse failure with no error key, shows no error, so a
        // fresh empty dialog opens without red text; otherwise the key is formatted with "min" set
        // to 48 for text containing a colon and 16 otherwise.
        AddressError = valid || _address.Trim().Length == 0 || error == null
            ? null
            : L.F(error, ("min", _address.Contains(':') ? 48 : 16));
        // OK follows the parse result directly, so an invalid address can never be confirmed.
        CanOk = valid;
    }
}
