/*
 * Shows the admin list of gateways with their live status and lets an admin pair a new gateway
 * agent or delete the selected one. Reload fetches statuses from ApiConnectionStore on a
 * background task, then Fill turns each GatewayStatus into a GatewayRow with precomputed text and
 * chips, restores the selection by gateway Id and updates the empty and footer state. Pair and
 * Delete both go through Run, which runs the API call off the UI thread, reports the outcome in
 * Info and reloads after success. OnLoaded loads once, PageActivated reloads after that, and
 * Preview fills rows from given data while blocking the network load.
 */
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Шлюзы: список с живым статусом, выдача агента, удаление.
/// </summary>
public sealed class GatewaysViewModel : AdminPageViewModel
{
    private static string WindowTitle => L.T("admin.gateways.title");

    private readonly ApiConnectionStore _api;
    private bool _loaded;
    private bool _previewMode;
    private GatewayRow? _selectedRow;
    private bool _showSkeleton;
    private bool _showEmpty;
    private List<GatewayStatus> _all = [];
    private IReadOnlyList<GatewayRow> _rows = [];
    private string _footerText = "";

    /// <summary>
    /// Display projection of one program or capability as a chip in the card list.
    /// </summary>
    public sealed record ProgramChip(string Name, bool Installed, string? Note = null)
    {
        /// <summary>
        /// Installed gives Success. A missing item with a Note gives Warning, and one without a
        /// Note gives Normal. Program chips never get a Note, so missing programs stay Normal.
        /// Capability chips always get a Note from Fill, so missing capabilities show as Warning.
        /// </summary>
        public Tone Tone => Installed ? Tone.Success : (Note is null ? Tone.Normal : Tone.Warning);

        public string Glyph => Installed ? "\xE73E" : "\xE711";

        /// <summary>
        /// Note when it is set; otherwise the standard installed/missing label.
        /// </summary>
        public string ToolTip => Note ?? L.F(Installed ? "admin.gateways.program.installed" : "admin.gateways.program.missing", ("name", Name));
    }

    /// <summary>
    /// The array order sets the order of both the comma-joined Programs text and the program chips.
    /// A key that is absent from the agent's Programs map reads as not installed, because
    /// GetValueOrDefault returns false.
    /// </summary>
    private static readonly (string Key, string Name)[] Programs =
        [("ipsec", "IPsec"), ("l2tp", "L2TP"), ("pptp", "PPTP"), ("openconnect", "OpenConnect"),
            ("openfortivpn", "FortiSSL"), ("wireguard", "WireGuard"), ("openvpn", "OpenVPN")];

    /// <summary>
    /// This is a property, not a field, so the localized titles are built again on each access.
    /// Only capabilities whose key the agent reported become chips.
    /// </summary>
    private static (string Key, string Name, string Title)[] CapabilityNames =>
        [("ppp", "PPP", "PPP (/dev/ppp) – FortiSSL, L2TP, PPTP"),
            ("tun", "TUN", "TUN (/dev/net/tun) – OpenVPN, OpenConnect"),
            ("wireguard", L.T("admin.gateways.capability.wireGuardName"), L.T("admin.gateways.capability.wireGuardTitle")),
            ("xfrm", "XFRM", L.T("admin.gateways.capability.xfrmTitle"))];

    /// <summary>
    /// Used only for the unsupported-protocols text; an unsupported key with no entry here is
    /// dropped from that text.
    /// </summary>
    private static readonly Dictionary<string, string> KindNames = new()
    {
        ["ipsec"] = "IPsec",
        ["l2tp"] = "L2TP/IPsec",
        ["pptp"] = "PPTP",
        ["openconnect"] = "OpenConnect",
        ["openfortivpn"] = "FortiSSL",
        ["wireguard"] = "WireGuard",
        ["openvpn"] = "OpenVPN"
    };

    /// <summary>
    /// One gateway-card row — Status stays untouched for actions (Selected/Delete);
    /// the display-only properties below are derived from it once per Fill.
    /// </summary>
    public sealed class GatewayRow : ToneRow
    {
        public required GatewayStatus Status { get; init; }

        public string State => Status.Online ? L.T("admin.gateways.state.online") : L.T("admin.gateways.state.offline");

        public Tone StateTone => Status.Online ? Tone.Success : Tone.Error;

        public string Name => Status.Gateway.Name;

        public string Address => $"{Status.Gateway.Host}:{Status.Gateway.Port}";

        public string Version => Status.Version ?? "";

        /// <summary>
        /// Empty when the version is null or empty, so nothing is shown for an unknown version.
        /// </summary>
        public string VersionText => Status.Version is { Length: > 0 } v ? L.F("admin.gateways.version", ("version", v)) : "";

        /// <summary>
        /// An offline gateway shows a dash instead of a stale tunnel count.
        /// </summary>
        public string Tunnels => Status.Online ? Status.Tunnels.ToString() : "—";

        public string? Error => Status.Online ? null : Status.Error;

        /// <summary>
        /// A fingerprint of 16 or more characters becomes three groups of four plus the last four:
        /// "ABCDEFGHIJKLMNOPQR" gives "ABCD EFGH IJKL … OPQR". Shorter values are shown unchanged.
        /// </summary>
        public string Fingerprint => ShortFingerprint(Status.Gateway.Fingerprint);

        public string FullFingerprint => Status.Gateway.Fingerprint;

        public string Programs { get; init; } = "";

        public List<ProgramChip> ProgramChips { get; init; } = [];

        public List<ProgramChip> CapabilityChips { get; init; } = [];

        public string EgressText { get; init; } = "";

        public string UnsupportedText { get; init; } = "";
    }

    /// <summary>
    /// Holds the error and success messages shown above the list by Reload and Run.
    /// </summary>
    public InfoBarState Info { get; } = new();

    public GatewaysViewModel(ApiConnectionStore api)
    {
        _api = api;
        PairCommand = new RelayCommand(Pair);
        // Delete is enabled only while a row is selected; Fill calls RelayCommand.Refresh so this
        // check is run again after each load.
        DeleteCommand = new RelayCommand(Delete, () => Selected is not null);
        RefreshCommand = new RelayCommand(Reload);
        CloseCommand = new RelayCommand(() => RequestClose());
    }

    /// <summary>The gateway-card list — bound directly by the page.</summary>
    public IReadOnlyList<GatewayRow> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public GatewayRow? SelectedRow
    {
        get => _selectedRow;
        set => Set(ref _selectedRow, value);
    }

    private GatewayStatus? Selected => SelectedRow?.Status;

    public bool ShowSkeleton
    {
        get => _showSkeleton;
        private set => Set(ref _showSkeleton, value);
    }

    public bool ShowEmpty
    {
        get => _showEmpty;
        private set => Set(ref _showEmpty, value);
    }

    public string FooterText
    {
        get => _footerText;
        private set => Set(ref _footerText, value);
    }

    public ICommand PairCommand { get; }

    public ICommand DeleteCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand CloseCommand { get; }

    public override void OnLoaded()
    {
        // _previewMode stops a demo-filled page from being overwritten by a network load. _loaded
        // makes only the first Loaded event trigger a fetch.
        if (_loaded || _previewMode) return;
        _loaded = true;
        Reload();
    }

    /// <summary>Re-load on every activation once the page has been loaded.</summary>
    public override void PageActivated()
    {
        // A preview page never sets _loaded, so it is not reloaded on activation either.
        if (_loaded) Reload();
    }

    /// <summary>Демо-рендер: заполнить список без сети.</summary>
    public void Preview(List<GatewayStatus> rows)
    {
        // Setting this before Fill keeps a later OnLoaded from replacing the demo rows.
        _previewMode = true;
        Info.IsOpen = false;
        Fill(rows);
        SelectedRow = Rows.FirstOrDefault();
    }

    // ----- Загрузка ----------------------------------------------------------------------

    private async void Reload()
    {
        // The skeleton appears only when no rows are held yet; later reloads keep the old list
        // visible while the request runs. An empty result leaves _all empty, so the next reload
        // shows the skeleton again.
        if (_all.Count == 0) ShowSkeleton = true;
        FooterText = L.T("admin.gateways.checking");
        List<GatewayStatus> rows;
        try
        {
            // Сеть и живой /status шлюзов — вне UI-потока.
            rows = await Task.Run(_api.GetGateways);
        }
        catch (Exception ex)
        {
            (ShowSkeleton, FooterText) = (false, "");
            // On failure the previous rows stay in place and only the skeleton and footer are
            // cleared.
            Info.Show(InfoBarSeverity.Error, L.T("admin.gateways.loadFailed"), ex.Message);
            return;
        }

        ShowSkeleton = false;
        Fill(rows);
    }

    /// <summary>Показать уже полученный список.</summary>
    public void Fill(List<GatewayStatus> rows)
    {
        // Fill builds new row objects, so the selection is remembered by gateway Id and matched
        // again after the list is rebuilt.
        var selected = Selected?.Gateway.Id;
        _all = rows;
        // Rows this page shows are the same order _all holds — keep it that way so
        // `_all.Count` (the skeleton-vs-first-load check in Reload) and the wire shape
        // (GatewayStatus) both stay exactly as the server sent them.
        var projected = rows.Select(row => new GatewayRow
        {
            Status = row,
            Programs = !row.Online ? (row.Error ?? "")
                : row.Programs is null ? ""
                : string.Join(", ", Programs.Where(p => row.Programs.GetValueOrDefault(p.Key)).Select(p => p.Name)),
            ProgramChips = !row.Online || row.Programs is null
                ? []
                : Programs.Select(p => new ProgramChip(p.Name, row.Programs.GetValueOrDefault(p.Key))).ToList(),
            CapabilityChips = !row.Online || row.Capabilities is null
                ? []
                : CapabilityNames.Where(c => row.Capabilities.ContainsKey(c.Key)).Select(c =>
                {
                    // An optional agent note for this capability is added in parentheses after the
                    // available or missing text.
                    var note = row.CapabilityNotes?.GetValueOrDefault(c.Key);
                    // The chip is Installed when the reported flag is true. For example, "tun"
                    // reported as false gives a warning-toned TUN chip whose tooltip is the
                    // missing text with the TUN title.
                    return new ProgramChip(c.Name, row.Capabilities[c.Key],
                        L.F(row.Capabilities[c.Key] ? "admin.gateways.capability.available" : "admin.gateways.capability.missing", ("title", c.Title)) +
                        (note is null ? "" : $" ({note})"));
                }).ToList(),
            EgressText = row.Online ? EgressLine(row) : "",
            // Каких протоколов нет у старого агента — явно, вместо немого пропуска
            UnsupportedText = row.Online && row.Unsupported is { Count: > 0 } unsupported
                ? L.F("admin.gateways.unsupported", ("list", string.Join("; ", unsupported.Where(u => KindNames.ContainsKey(u.Key)).Select(u => $"{KindNames[u.Key]} – {u.Value}"))))
                : ""
        }).ToList();
        Rows = projected;
        // If the previously selected gateway is no longer in the list, FirstOrDefault gives null
        // and the selection is cleared.
        SelectedRow = projected.FirstOrDefault(r => r.Status.Gateway.Id == selected);
        ShowEmpty = projected.Count == 0;
        // The footer passes the total count for plural formatting and the number of online
        // gateways as a separate value.
        FooterText = L.N("admin.gateways.footer", rows.Count, ("online", rows.Count(r => r.Online)));
        RelayCommand.Refresh();
    }

    /// <summary>Строка «egress»: публичный IP шлюза и когда его видел агент.</summary>
    private static string EgressLine(GatewayStatus row)
    {
        // The public IP takes priority. When its check time parses, the text shows the local time;
        // otherwise it shows the IP alone.
        if (row.PublicIp is { } ip)
        {
            // Формат агента — UTC с 'T' (ToString("o")); локальное время показываем админу.
            if (!DateTime.TryParse(row.PublicIpCheckedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var at))
                return L.F("admin.gateways.egress.address", ("ip", ip));
            // RoundtripKind keeps a UTC stamp such as "2020-01-01T10:00:00Z" as UTC, so
            // ToLocalTime shifts it to the admin's zone.
            return L.F("admin.gateways.egress.checked", ("ip", ip), ("time", at.ToLocalTime().ToString("yyyy-MM-dd HH:mm")));
        }

        // With no IP, the agent's error for the IP lookup is shown if it sent one.
        if (row.PublicIpError is { } why)
            return L.F("admin.gateways.egress.unknown", ("error", why));
        // Empty when the agent sent no Capabilities, and a "not checked" label otherwise.
        return row.Capabilities is null ? "" : L.T("admin.gateways.egress.notChecked"); // агент не прислал Capabilities (старый)
    }

    /// <summary>Сокращённый отпечаток: три группы по 4 символа и последние 4.</summary>
    private static string ShortFingerprint(string f) =>
        f.Length >= 16 ? $"{f[..4]} {f[4..8]} {f[8..12]} … {f[^4..]}" : f;

    // ----- Действия ----------------------------------------------------------------------

    private void Pair()
    {
        var dialog = new GatewayPairWindow();
        // Cancelling the dialog or leaving the code blank does nothing.
        if (Dialogs.ShowDialog(dialog) != true || string.IsNullOrWhiteSpace(dialog.Code)) return;

        var code = dialog.Code.Trim();
        // A blank name is sent as null, not as an empty string.
        var name = string.IsNullOrWhiteSpace(dialog.GatewayName) ? null : dialog.GatewayName.Trim();
        Run(() => _api.PairGateway(code, name), L.T("admin.gateways.paired"));
    }

    private void Delete()
    {
        // The selected status is copied into row before the confirmation, so the Id that gets
        // deleted is the one named in the question.
        if (Selected is not { } row ||
            !Dialogs.Ask(L.F("admin.gateways.delete.question", ("name", row.Gateway.Name)), WindowTitle, destructive: true,
                kind: DialogKind.Warning)) return;

        Run(() => _api.DeleteGateway(row.Gateway.Id), L.T("admin.gateways.delete.done"));
    }

    /// <summary>
    /// This is async void, so all failures must be caught here. Each exception from the action goes
    /// to Info instead of escaping to the dispatcher.
    /// </summary>
    private async void Run(Action action, string done)
    {
        // The footer shows a working message until either the error path clears it or the Reload
        // after success replaces it.
        FooterText = L.T("admin.gateways.working");
        try
        {
            await Task.Run(action);
        }
        catch (Exception ex)
        {
            FooterText = "";
            Info.Show(InfoBarSeverity.Error, L.T("admin.gateways.failed"), ex.Message);
            return;
        }

        Info.Show(InfoBarSeverity.Success, done);
        // A reload after success makes a newly paired gateway appear or a deleted one disappear
        // from the list.
        Reload();
    }
}
