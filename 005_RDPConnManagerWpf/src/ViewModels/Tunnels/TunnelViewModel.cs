/*
 * WPF view model for a dialog that creates or edits one tunnel definition and can test it on the
 * server. The constructor loads gateways, shared authenticator entries and non-admin users and
 * groups from the API, then calls Fill to copy a stored definition into bindable properties.
 * Choosing a type runs ApplyPreset, which recomputes field and section visibility, gateway hints
 * and OTP controls. A one-second timer keeps the OTP code display current. Test saves first,
 * starts the tunnel on the server, then polls its status until a deadline and asks for a new
 * prompted code on rejection, for up to three attempts.
 */
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.Tunnels;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.SecurityUi;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

// Ansicht/Bearbeitung eines Tunnel-Eintrags.
// Testen baut den Tunnel auf dem Server auf und meldet das Ergebnis an Ort und Stelle.
sealed partial class TunnelViewModel : WindowViewModel
{
    // Antwort an die Ansicht im Testbereich: die Leiste zeigt Symbol (Schweregrad)
    // und Titel — genau wie überall sonst.
    public InfoBarState Info { get; } = new();
    // Bedingte Felder: die Sichtbarkeit hält das ViewModel aktuell (siehe ApplyPreset).
    public VisibilityMap Fields { get; } = new();
    // Aufklappbare Gruppen: einklappen, was für die gewählte Verbindungsart ohnehin
    // keine Bedeutung hat.
    public VisibilityMap Sections { get; } = new();

    // Was zu welchem Feld gehört: so schrumpft der Dialog an jeder Stelle, an der
    // er ohnehin nichts anzeigt. Welche Felder wofür gebraucht werden, listet
    // TunnelPreset.Fields auf — pro Typ.
    private static readonly string[] FieldKeys =
    [
        "name", "gateway", "type", "agent", "server", "entry", "user", "password",
        "extra", "psk", "forticlient", "otp", "config", "stormshield", "commands",
        "commands2", "exe", "routes", "dns", "proposals", "mapping", "cert",
        "certpass", "servercert", "timeout", "keepalive", "control",
    ];

    // Die Gruppen unter den Einstellungen: je Ausklapper die Felder, die er
    // zusammenfasst. Ansicht und ViewModel zeigen aus derselben Liste.
    public static readonly IReadOnlyDictionary<string, string[]> SectionFields =
        new Dictionary<string, string[]>
        {
            ["general"] = ["name", "gateway", "type", "agent"],
            ["login"] = ["server", "entry", "user", "password", "extra", "psk", "forticlient"],
            ["otp"] = ["otp"],
            ["config"] = ["config", "stormshield", "commands", "commands2", "exe"],
            ["network"] = ["routes", "dns", "proposals", "mapping"],
            ["certs"] = ["cert", "certpass", "servercert"],
            ["run"] = ["timeout", "keepalive"],
            ["access"] = ["control"],
        };

    /// <summary>
    /// Source of every server call made here: gateways, users, groups, authenticator entries,
    /// tunnel status, test, delete, agent enrollment and OTP generation.
    /// </summary>
    private readonly ApiConnectionStore _api;
    /// <summary>
    /// Node the tunnel belongs to. Its Id scopes the authenticator entries, and its Name is the
    /// default tunnel name and the window heading.
    /// </summary>
    private readonly ConnectionNode _node;
    /// <summary>
    /// Optional tree. When present, OTP entries are limited to this node and its ancestors. When
    /// null, every non-personal entry that has a node is kept.
    /// </summary>
    private readonly NodeTree? _tree;
    private readonly RDPConnManager.Wpf.Services.IMainHost _host;
    /// <summary>
    /// Saved definition, or null while a new tunnel is being created. MoveOtpToAuthenticator and
    /// InstallAgent replace it with the server's newer copy. The code and log buttons and the test
    /// depend on it being set.
    /// </summary>
    private TunnelDefinition? _existing;
    /// <summary>
    /// Preset currently applied. Only ApplyPreset assigns it, and it reads the previous value to
    /// tell whether the command fields still hold that preset's defaults.
    /// </summary>
    private TunnelPreset? _preset;
    /// <summary>
    /// Fixed at construction by AvailablePresets. TypeIndex indexes into this array, and TypeNames
    /// lists its names in the same order.
    /// </summary>
    private readonly TunnelPreset[] _presets;
    /// <summary>
    /// Guard used while OtpEntryItems is rebuilt or relabelled. While it is true, the OtpEntryIndex
    /// setter and ShowOtp do nothing, so temporary index values never recompute the OTP panel.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Set by OnClosed. ShowServerCodeAsync checks it after its await, so a code that arrives after
    /// the window has closed is dropped.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Code fetched from the server together with its UTC expiry. ShowOtpCodeCore shows it until
    /// the expiry and then sets it back to null. Fill also clears it.
    /// </summary>
    private (string, DateTime)? _serverCode;

    // Wer einen Tunnel bearbeitet, braucht nicht alle Konten mit: Administratoren
    // greifen immer zu und bleiben daher außen vor.
    private void LoadControlOptions()
    {
        // Only the listed exception types are caught and turned into empty lists plus a message.
        // Any other exception leaves this method.
        try
        {
            // Admins and inactive accounts are left out, and the rest are sorted by label,
            // ignoring case in the current culture. The detail shows the editor role text for
            // editors and the user role text for every other role.
            ControlUsers = _api.GetUsers()
                .Where(u => u.Role != UserRole.Admin && u.IsActive)
                .OrderBy(u => u.Label, StringComparer.CurrentCultureIgnoreCase)
                .Select(u => new ControlOption(u.Id, u.Label,
                    u.Role == UserRole.Editor ? L.T("tunnels.edit.roleEditor")
                                              : L.T("tunnels.edit.roleUser")))
                .ToList();
            // Groups are sorted by name the same way. Their detail is the member count taken from
            // UserIds.Count.
            ControlGroups = _api.GetGroups()
                .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new ControlOption(g.Id, g.Name,
                    L.N("tunnels.edit.peopleCount", g.UserIds.Count))).ToList();
            // The empty-list hint appears only when both lists are empty. If either list has an
            // entry, the info is an empty string.
            ControlInfo = ControlUsers.Count == 0 && ControlGroups.Count == 0
                ? L.T("tunnels.edit.controlEmpty") : "";
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or IOException or TaskCanceledException)
        {
            // Ohne Liste kann man den Tunnel zwar anlegen, aber niemanden zuweisen —
            // der Hinweis sagt, warum, statt die Maske scheitern zu lassen.
            ControlUsers = [];
            ControlGroups = [];
            // The server's error text is shown, so the dialog stays usable with nothing to tick.
            ControlInfo = L.F("tunnels.edit.controlLoadFailed", ("error", ex.Message));
        }
    }

    /// <summary>
    /// Ticks each option whose Id appears in the tunnel's ControlUserIds or ControlGroupIds. A null
    /// tunnel or a null id list unticks everything. It works on the lists already loaded, which is
    /// why the constructor calls LoadControlOptions before Fill.
    /// </summary>
    private void FillControl(TunnelDefinition? t)
    {
        foreach (var option in ControlUsers)
            option.IsChecked = t?.ControlUserIds?.Contains(option.Id) ?? false;
        foreach (var option in ControlGroups)
            option.IsChecked = t?.ControlGroupIds?.Contains(option.Id) ?? false;
    }

    /// <summary>
    /// Checkable row used for three lists: users, groups and backup gateways. Id and Name are
    /// fixed. Detail stays settable so UpdateGatewayHints can rewrite a backup gateway's text after
    /// the type changes.
    /// </summary>
    public sealed class ControlOption : ObservableObject
    {
        public ControlOption(string id, string name, string detail)
        {
            Id = id;
            Name = name;
            _detail = detail;
        }

        public string Id { get; }
        public string Name { get; }
        private string _detail;
        public string Detail { get => _detail; set => Set(ref _detail, value); }

        public bool IsChecked
        {
            get => _isChecked;
            set => Set(ref _isChecked, value);
        }
        private bool _isChecked;
    }

    /// <summary>
    /// These lists are replaced as a whole through the private setters, and auto-properties raise
    /// no change event. For that reason Fill raises the notifications for BackupGateways and
    /// HasBackupGateways itself.
    /// </summary>
    public List<ControlOption> ControlUsers { get; private set; } = [];
    public List<ControlOption> BackupGateways { get; private set; } = [];
    public List<ControlOption> ControlGroups { get; private set; } = [];
    public string ControlInfo { get; private set; } = "";

    public bool HasBackupGateways => BackupGateways.Count > 0;

    /// <summary>
    /// None shows only the text. Progress makes the bar non-closable. Log makes InfoLogCommand open
    /// the log of the saved tunnel.
    /// </summary>
    public enum InfoExtra { None, Progress, Log }

    /// <summary>
    /// The header starts in the "new" state. SetHeaderState(null) restores these same three values.
    /// </summary>
    private string _stateBadge = "Accent", _stateGlyph = "\uE710", _stateText = L.T("tunnels.edit.stateNew");
    private static string OtpSecretHintDefault => L.T("tunnels.edit.otpSecretHint");

    private bool _infoClosable = true;
    private TunnelViewModel.InfoExtra _infoExtra;

    /// <summary>
    /// Calls ShowOtpCode every second, so the countdown and a locally computed code stay current.
    /// The constructor starts it last, and OnClosed stops it.
    /// </summary>
    private readonly DispatcherTimer _otpTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Shared entries offered for selection. Entry i appears as OtpEntryItems[i + 1], because item
    /// 0 is the "none/own" placeholder.
    /// </summary>
    private List<AuthenticatorEntry> _otpEntries = [];

    private string _server = "";
    private string _entry = "";
    private string _user = "";
    private string _password = "";
    private string _extraLabel = L.T("tunnels.edit.extraLabelDefault");
    private string _extra = "";
    private string _psk = "";
    private string _hint = "";
    private string _kindText = "";
    private string _agentInfo = "";
    /// <summary>
    /// A value of -1 means nothing is selected yet. It guarantees that the first assignment in Fill
    /// counts as a change.
    /// </summary>
    private int _typeIndex = -1;
    private int _gatewayIndex = -1;
    private int _otpEntryIndex = -1;
    private string _otpSecret = "";
    private string _otpSecretHint = OtpSecretHintDefault;
    private string _otpEntryInfo = "";
    private string _otpCode = "";
    private string _otpCodeValue = "";
    /// <summary>
    /// Kept at 0 or 1. Fill maps any other stored delivery value to 0.
    /// </summary>
    private int _otpDeliveryIndex;
    private bool _otpCodeError;
    private bool _showOtpEntry;
    private bool _showOtpEntryNew;
    private bool _showOtpEntryEdit;
    private bool _showOtpEntryInfo;
    private bool _showOtpSecret;
    private bool _showOtpQr;
    private bool _showOtpCodeText;
    private bool _showOtpShowCode;
    private bool _showOtpMove;
    private bool _showOtpDelivery;
    private bool _showOtpCodeCard;
    private bool _showOtpCodeValue;
    private string _ikeProposals = "";
    private string _espProposals = "";
    private string _routes = "";
    private string _dns = "";
    private string _mapInfo = "";
    private string _config = "";
    private string? _configHint;
    private string _start = "";
    private string _stop = "";
    private string _exe = "";
    /// <summary>
    /// Default of 45 seconds. TestAsync uses the same value when the text is not a number.
    /// </summary>
    private string _timeout = "45";
    private string _certInfo = "";
    private string _certPassword = "";
    private string _certPasswordHint = "";
    private string _serverCert = "";
    private string _serverCaInfo = "";
    private string _passwordHint = "";
    private string _pskHint = "";
    private bool _mapAddresses;
    private bool _routedMapping;
    /// <summary>
    /// Starts enabled. The MapAddresses setter and Fill keep it equal to MapAddresses.
    /// </summary>
    private bool _routedMappingEnabled = true;
    private bool _showRoutedMapping;
    private bool _keepAlive;
    /// <summary>
    /// ShowOtp clears it when the prompted OTP mode rules out keep-alive.
    /// </summary>
    private bool _keepAliveEnabled = true;
    private bool _showServerCaClear;
    private bool _showWireGuardQr;
    private string _gatewayWarning = "";
    private string _egressInfo = "";

    /// <summary>
    /// Labels bound to the entry selector. Item 0 is a placeholder that ShowOtp relabels to match
    /// the OTP mode.
    /// </summary>
    public ObservableCollection<string> OtpEntryItems { get; } = [];

    /// <summary>
    /// The order of steps matters. Gateways must be loaded before their names are built, and OTP
    /// entries and control options must be loaded before Fill, which selects and ticks within them.
    /// The timer starts only after the form is filled.
    /// </summary>
    public TunnelViewModel(
        ApiConnectionStore api,
        ConnectionNode node,
        TunnelDefinition? existing,
        NodeTree? tree,
        RDPConnManager.Wpf.Services.IMainHost host)
    {
        _api = api;
        _node = node;
        _existing = existing;
        _tree = tree;
        _host = host;

        Title = L.F("tunnels.edit.windowTitle", ("name", node.Name));
        Heading = node.Name;
        IntroText = L.F("tunnels.edit.intro", ("name", node.Name));

        // The existing definition is passed along so a stored script tunnel keeps its type even
        // when the server no longer offers script tunnels.
        _presets = AvailablePresets(api, existing);
        TypeNames = [.. _presets.Select(p => p.Name)];

        _otpTimer.Tick += (_, _) => ShowOtpCode();
        // Save and Test are disabled while a test runs. SetTesting calls RelayCommand.Refresh so
        // the buttons pick up the change.
        SaveCommand = new RelayCommand(SaveClicked, () => !_testing);
        TestCommand = new RelayCommand(TestClicked, () => !_testing);
        DeleteCommand = new RelayCommand(Delete);
        AgentInstallCommand = new RelayCommand(InstallAgent);
        FortiImportCommand = new RelayCommand(ImportFortiClient);
        StormshieldImportCommand = new RelayCommand(ImportStormshield);
        OtpEntryNewCommand = new RelayCommand(NewOtpEntry);
        OtpEntryEditCommand = new RelayCommand(EditOtpEntry);
        OtpShowCodeCommand = new RelayCommand(async () => await ShowServerCodeAsync());
        OtpMoveCommand = new RelayCommand(MoveOtpToAuthenticator);
        CertPickCommand = new RelayCommand(PickCertificate);
        ServerCaPickCommand = new RelayCommand(PickServerCertificate);
        // Setting the value to "" marks the stored CA for removal on save. A value of null would
        // keep the stored CA.
        ServerCaClearCommand = new RelayCommand(() =>
        {
            _serverCaData = "";
            ServerCaInfo = L.T("tunnels.edit.serverCaWillBeRemoved");
            ShowServerCaClear = false;
        });
        // Opens the log only when the last Notify asked for Log on a saved tunnel; Notify sets
        // _infoLogTunnel.
        InfoLogCommand = new RelayCommand(() =>
        {
            if (_infoLogTunnel is { } t)
                Dialogs.ShowDialog(new TunnelLogWindow(_api, t));
        });

        // If loading gateways fails, the list is empty. Fill then prefers a server-side preset,
        // and the gateway field has no choices.
        try
        {
            _gateways = api.GetGateways();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or IOException or TaskCanceledException)
        {
            _gateways = [];
        }
        // Labels are first built without a preset. UpdateGatewayHints rebuilds them with
        // type-specific reasons once a preset is applied.
        _gatewayNames = [.. _gateways.Select(g => GatewayLabel(g, null))];
        LoadOtpEntries();
        LoadControlOptions();

        // Only a saved tunnel can be deleted.
        ShowDelete = existing is not null;
        Fill(existing);
        _otpTimer.Start();
    }

    public event Action<string>? FocusFieldRequested;
    public string Title { get; }
    public string Heading { get; }
    public string IntroText { get; }
    /// <summary>
    /// Holds a style key ("Success", "Warning", "Danger", "Accent" or "Neutral") that
    /// SetHeaderState and ShowState choose.
    /// </summary>
    public string StateBadge { get => _stateBadge; private set => Set(ref _stateBadge, value); }

    // Tunnel-Status als Symbol + Titel, nicht als ausgeschriebener Satz.
    public string StateGlyph { get => _stateGlyph; private set => Set(ref _stateGlyph, value); }
    public string StateText { get => _stateText; private set => Set(ref _stateText, value); }

    // Art des Tunnels (Agent, Gateway oder Server) als Kennzeichnung.
    public string KindText { get => _kindText; private set => Set(ref _kindText, value); }

    // Was die Leiste zusätzlich zu Schweregrad und Titel zeigt.
    public TunnelViewModel.InfoExtra InfoContent { get => _infoExtra; private set => Set(ref _infoExtra, value); }

    // Während ein Vorgang läuft, bleibt die Leiste stehen (Schließen aus); sonst ja.
    public bool InfoClosable { get => _infoClosable; private set => Set(ref _infoClosable, value); }

    public bool ShowDelete { get => _showDelete; private set => Set(ref _showDelete, value); }
    private bool _showDelete;

    public string Name { get => _name; set => Set(ref _name, value); }
    private string _name = "";

    public IReadOnlyList<string> TypeNames { get; }
    /// <summary>
    /// Each real change applies the matching preset. Assigning the same value does nothing, which
    /// is why Fill also calls ApplyPreset directly.
    /// </summary>
    public int TypeIndex
    {
        get => _typeIndex;
        set
        {
            if (!Set(ref _typeIndex, value))
                return;
            ApplyPreset();
        }
    }

    public string Hint { get => _hint; private set => Set(ref _hint, value); }

    /// <summary>
    /// Replaced whenever the preset-specific labels differ from the current ones. See
    /// UpdateGatewayHints.
    /// </summary>
    public IReadOnlyList<string> GatewayNames { get => _gatewayNames;
        private set => Set(ref _gatewayNames, value); }
    private IReadOnlyList<string> _gatewayNames = [];
    /// <summary>
    /// Each change re-checks whether the chosen gateway fits the type and the required egress.
    /// </summary>
    public int GatewayIndex
    {
        get => _gatewayIndex;
        set
        {
            if (Set(ref _gatewayIndex, value))
                UpdateGatewayHints();
        }
    }

    /// <summary>
    /// Egress IP the tunnel requires. Fill loads it from RequiredEgressIp, and each change re-runs
    /// the gateway check.
    /// </summary>
    public string RequiredEgress
    {
        get => _requiredEgress;
        set
        {
            if (Set(ref _requiredEgress, value))
                UpdateGatewayHints();
        }
    }
    private string _requiredEgress = "";

    public string GatewayWarning { get => _gatewayWarning; private set => Set(ref _gatewayWarning, value); }
    public string EgressInfo { get => _egressInfo; private set => Set(ref _egressInfo, value); }

    // Bezeichnung eines Gateways in der Auswahl: Online-Status, der gemeldete Ausgang
    // sowie, was der gewählte Typ dort nicht unterstützt.
    internal static string GatewayLabel(GatewayStatus g, TunnelPreset? preset)
    {
        var text = $"{g.Gateway.Name} – {g.Gateway.Host} ({(g.Online ? L.T("tunnels.gateway.online") : L.T("tunnels.gateway.offline"))})";
        if (g.PublicIp is { } ip)
            text += " · " + L.F("tunnels.gateway.egress", ("ip", ip));
        if (preset is not null && preset.Location == TunnelLocation.Gateway
            && g.UnsupportedReason(preset.Type, preset.Protocol) is { } reason)
            text += " · " + reason;
        return text;
    }

    // Hinweise unter dem Gateway-Feld: ob das gewählte Gateway zum Typ und zum
    // geforderten Ausgang passt, und die Ausgänge aller Gateways.
    private void UpdateGatewayHints()
    {
        // _gateways is assigned partway through the constructor. Any call before that point
        // returns here.
        if (_gateways is null)
            return;   // noch im Aufbau
        var preset = _preset;
        var names = _gateways.Select(g => GatewayLabel(g, preset)).ToList();
        if (!names.SequenceEqual(_gatewayNames))
        {
            var index = _gatewayIndex;
            GatewayNames = names;
            _gatewayIndex = -1;
            GatewayIndex = index;   // Auswahl nach dem Listentausch wiederherstellen
            return;
        }
        // Problem returns null when the gateway fits, which becomes an empty warning.
        GatewayWarning = TunnelGatewayFit.Problem(preset, SelectedGateway, RequiredEgress) ?? "";
        // Lists only gateways that report a public IP, as "name: ip" joined by commas. With none,
        // the info is empty.
        var egress = _gateways.Where(g => g.PublicIp != null)
            .Select(g => g.Gateway.Name + ": " + g.PublicIp).ToList();
        EgressInfo = egress.Count > 0 ? L.F("tunnels.edit.egressInfo", ("list", string.Join(", ", egress))) : "";

        // Welchen Tunnel-Typ jedes Ausweichgateway unterstützt — vor der Wahl,
        // nicht erst nach einem fehlgeschlagenen Testlauf.
        foreach (var option in BackupGateways)
        {
            var status = _gateways.FirstOrDefault(g => g.Gateway.Id == option.Id);
            if (status is not null)
                option.Detail = BackupDetail(status, preset);
        }
    }

    /// <summary>
    /// Returns null for -1 or for any index outside the gateway list.
    /// </summary>
    private GatewayStatus? SelectedGateway =>
        _gatewayIndex < 0 || _gatewayIndex >= _gateways.Count ? null : _gateways[_gatewayIndex];

    // Wie die Zeile in der Gateway-Auswahl, nur ohne den Namen.
    private static string BackupDetail(GatewayStatus g, TunnelPreset? preset) =>
        g.Gateway.Host + " (" + (g.Online ? L.T("tunnels.gateway.online") : L.T("tunnels.gateway.offline")) + ")"
        + (g.PublicIp is { } ip ? " · " + L.F("tunnels.gateway.egress", ("ip", ip)) : "")
        + (preset is not null && preset.Location == TunnelLocation.Gateway &&
           g.UnsupportedReason(preset.Type, preset.Protocol) is { } reason ? " · " + reason : "");

    public string AgentInfo { get => _agentInfo; private set =>
        Set(ref _agentInfo, value); }

    public string Server { get => _server; set => Set(ref _server, value); }
    public string Entry { get => _entry; set => Set(ref _entry, value); }
    public string User { get => _user; set => Set(ref _user, value); }
    public string Password { get => _password; set => Set(ref _password, value); }
    public string PasswordHint { get => _passwordHint; private set => Set(ref _passwordHint, value); }
    public string ExtraLabel { get => _extraLabel; private set => Set(ref _extraLabel, value); }
    public string Extra { get => _extra; set => Set(ref _extra, value); }
    public string Psk { get => _psk; set => Set(ref _psk, value); }
        public string PskHint { get => _pskHint; private set => Set(ref _pskHint, value); }

    /// <summary>
    /// A change rebuilds the OTP panel. The value is cast to OtpMode in ShowOtp and
    /// UpdateOtpButtons, and ShowOtp and ApplyQrAccount also compare it directly with 2.
    /// </summary>
    public int OtpModeIndex
    {
        get => _otpModeIndex;
        set { if (Set(ref _otpModeIndex, value)) ShowOtp(); }
    }

    // Während die Liste umgebaut wird (_updating), bleibt ShowOtp aus.
    public int OtpEntryIndex
    {
        get => _otpEntryIndex;
        set { if (Set(ref _otpEntryIndex, value) && !_updating) ShowOtp();
        }
    }

    /// <summary>
    /// A change recomputes the local code and the buttons. As soon as a secret is typed, the button
    /// that shows the server's code disappears.
    /// </summary>
    public string OtpSecret
    {
        get => _otpSecret;
        set
        {
            if (!Set(ref _otpSecret, value))
                return;
            ShowOtpCode();
            UpdateOtpButtons();
        }
    }
    public string OtpSecretHint { get => _otpSecretHint; private set => Set(ref _otpSecretHint, value); }
    public int OtpDeliveryIndex { get => _otpDeliveryIndex; set => Set(ref _otpDeliveryIndex, value); }
    public string OtpEntryInfo { get => _otpEntryInfo; private set => Set(ref _otpEntryInfo, value); }
    public string OtpCode { get => _otpCode; private set => Set(ref _otpCode, value); }
    // Der errechnete Code, gruppiert zum Ablesen und Abgleichen.
    public string OtpCodeValue { get => _otpCodeValue; private set => Set(ref _otpCodeValue, value); }
    // Fehler im Geheimnis: die Farbe, nicht nur der Text macht es merklich.
    public bool OtpCodeError { get => _otpCodeError; private set => Set(ref _otpCodeError, value); }
    public bool ShowOtpEntry { get => _showOtpEntry; private set => Set(ref _showOtpEntry, value); }

    public bool ShowOtpEntryNew
    {
        get => _showOtpEntryNew;
        private set { if (Set(ref _showOtpEntryNew, value)) OnPropertyChanged(nameof(ShowOtpEntryButtons)); }
    }

    public bool ShowOtpEntryEdit
    {
        get => _showOtpEntryEdit;
        private set { if (Set(ref _showOtpEntryEdit, value)) OnPropertyChanged(nameof(ShowOtpEntryButtons)); }
    }

    /// <summary>
    /// Derived from the two flags. Their setters raise this property's notification.
    /// </summary>
    public bool ShowOtpEntryButtons => ShowOtpEntryNew || ShowOtpEntryEdit;
    public bool ShowOtpEntryInfo { get => _showOtpEntryInfo; private set => Set(ref _showOtpEntryInfo, value); }
    public bool ShowOtpSecret { get => _showOtpSecret; private set => Set(ref _showOtpSecret, value); }
    public bool ShowOtpQr { get => _showOtpQr; private set { if (Set(ref _showOtpQr, value)) OnPropertyChanged(nameof(ShowOtpCodeButtons)); } }
    public bool ShowOtpCodeText { get => _showOtpCodeText; private set => Set(ref _showOtpCodeText, value); }
    public bool ShowOtpShowCode { get => _showOtpShowCode; private set { if (Set(ref _showOtpShowCode, value)) OnPropertyChanged(nameof(ShowOtpCodeButtons)); } }
    public bool ShowOtpMove { get => _showOtpMove; private set { if (Set(ref _showOtpMove, value)) OnPropertyChanged(nameof(ShowOtpCodeButtons)); } }

    /// <summary>
    /// Derived from the three flags. Each of their setters raises this property's notification.
    /// </summary>
    public bool ShowOtpCodeButtons => ShowOtpQr || ShowOtpShowCode || ShowOtpMove;
    public bool ShowOtpCodeCard { get => _showOtpCodeCard; private set => Set(ref _showOtpCodeCard, value); }

        public bool ShowOtpCodeValue { get => _showOtpCodeValue; private set => Set(ref _showOtpCodeValue, value); }
    public bool ShowOtpDelivery { get => _showOtpDelivery; private set => Set(ref _showOtpDelivery, value); }

    public string ConfigText { get => _config; set => Set(ref _config, value); }

    public bool ShowWireGuardQr { get => _showWireGuardQr; private set => Set(ref _showWireGuardQr, value); }

    // Das aus einem QR-Code gelesene WireGuard-Profil landet in der Konfiguration.
    public void ApplyWireGuardQr(string? config)
    {
        if (config is null)
            return;
        ConfigText = config;
        Notify(InfoBarSeverity.Success, L.T("tunnels.edit.wireGuardQrLoaded"),
            L.T("tunnels.edit.wireGuardQrCheck"));
    }
    public string? ConfigHint { get => _configHint; private set => Set(ref _configHint, value); }
    public string StartCommand
    {
        get => _start;
        set => Set(ref _start, value);
    }
    public string StopCommand
    {
        get => _stop;
        set => Set(ref _stop, value);
    }
    public string ExePath
    {
        get => _exe;
        set => Set(ref _exe, value);
    }
    public string Routes { get => _routes; set => Set(ref _routes, value); }
    public string Dns { get => _dns; set => Set(ref _dns, value); }
    public string IkeProposals { get => _ikeProposals; set => Set(ref _ikeProposals, value); }
    public string EspProposals { get => _espProposals; set => Set(ref _espProposals, value); }

    /// <summary>
    /// Enabling or disabling mapping also enables or disables the routed-mapping option. The
    /// RoutedMapping value itself is kept.
    /// </summary>
    public bool MapAddresses
    {
        get => _mapAddresses;
        set
        {
            if (Set(ref _mapAddresses, value))
                RoutedMappingEnabled = value;
        }
    }

    public bool RoutedMapping { get => _routedMapping; set => Set(ref _routedMapping, value); }
    public bool RoutedMappingEnabled { get => _routedMappingEnabled; private set =>
        Set(ref _routedMappingEnabled, value); }
    public bool ShowRoutedMapping { get => _showRoutedMapping; private set => Set(ref _showRoutedMapping, value); }
    public string MapInfo { get => _mapInfo; private set => Set(ref _mapInfo, value); }

    public string CertInfo { get => _certInfo; private set => Set(ref _certInfo, value); }
    public string CertPassword { get => _certPassword; set => Set(ref _certPassword, value); }
    public string CertPasswordHint { get => _certPasswordHint; private set => Set(ref _certPasswordHint, value); }
    public string ServerCert { get => _serverCert; set => Set(ref _serverCert, value); }
    public string ServerCaInfo { get => _serverCaInfo; private set => Set(ref _serverCaInfo, value); }
    public bool ShowServerCaClear { get => _showServerCaClear; private set => Set(ref _showServerCaClear, value); }
    public string Timeout { get => _timeout; set => Set(ref _timeout, value); }
    public bool KeepAlive { get => _keepAlive; set => Set(ref _keepAlive, value); }

    public bool KeepAliveEnabled { get => _keepAliveEnabled; private set => Set(ref _keepAliveEnabled, value); }

    public ICommand SaveCommand { get; }
    public ICommand TestCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand AgentInstallCommand { get; }
    public ICommand FortiImportCommand { get; }
    public ICommand StormshieldImportCommand { get; }
    public ICommand OtpEntryNewCommand { get; }
    public ICommand OtpEntryEditCommand { get; }
    public ICommand OtpShowCodeCommand { get; }
    public ICommand OtpMoveCommand { get; }
    public ICommand CertPickCommand { get; }
    public ICommand ServerCaPickCommand { get; }
    public ICommand ServerCaClearCommand { get; }
    public ICommand InfoLogCommand { get; }

    /// <summary>
    /// Stopping the timer ends the per-second refresh. The flag lets a pending server-code request
    /// finish without updating the form.
    /// </summary>
    public override void OnClosed()
    {
        _closed = true;
        _otpTimer.Stop();
    }

    /// <summary>
    /// Runs in a fixed order: access ticks, name, preset choice, gateway index, backup list, type
    /// and ApplyPreset, and then, for a stored tunnel only, every field value. With null, it stops
    /// after the preset and shows the "new" header. It is also called again after an OTP move or an
    /// agent install, and each time it overwrites unsaved edits in the form.
    /// </summary>
    private void Fill(TunnelDefinition? t)
    {
        FillControl(t);
        // A new tunnel is named after its node.
        Name = t?.Name ?? _node.Name;
        // Gespeichertes Preset; sonst ohne Gateways ein lokales (kein Skript, kein Agent),
        // sonst das erste.
        var found = TunnelPresets.Find(t?.Preset);
        // A stored preset counts only if it is still offered, since script tunnels can be filtered
        // out. Without gateways, the first server preset that is neither a script nor an agent is
        // chosen, and _presets[0] when there is none.
        var preset = found != null && _presets.Contains(found)
            ? found
            : _gateways.Count <= 0
                ? _presets.FirstOrDefault(p => p.Location == TunnelLocation.Server &&
                    p.Type is not (TunnelType.Script or TunnelType.Agent)) ?? _presets[0]
                : _presets[0];

        // Selects the stored gateway. When it is not found, or when there is no tunnel, FindIndex
        // returns -1 and Math.Max turns that into 0, the first gateway.
        if (GatewayNames.Count > 0)
            GatewayIndex = Math.Max(0, _gateways.FindIndex(g => g.Gateway.Id == t?.GatewayId));

        // Ausweichgateways: die Liste aller Gateways, je eines.
        BackupGateways = [.. _gateways.Select(g => new ControlOption(g.Gateway.Id, g.Gateway.Name,
            BackupDetail(g, null)) { IsChecked = t?.BackupGatewayIds?.Contains(g.Gateway.Id) ?? false })];
        OnPropertyChanged(nameof(BackupGateways));
        OnPropertyChanged(nameof(HasBackupGateways));
        // The direct ApplyPreset call covers a refill where the index did not change and the
        // setter skipped it. On the first fill, ApplyPreset runs twice.
        TypeIndex = Array.IndexOf(_presets, preset);
        ApplyPreset();

        if (t == null)
        {
            SetHeaderState(null);
            return;
        }
        Server = t.Server ?? "";
        RequiredEgress = t.RequiredEgressIp ?? "";
        User = t.Username ?? "";
        Extra = t.Extra ?? "";
        Routes = t.Routes ?? "";
        Entry = t.VpnEntry ?? "";
        StartCommand = t.StartCommand ?? "";
        StopCommand = t.StopCommand ?? "";
        ExePath = t.ExePath ?? "";
        // Keeps the loaded timeout between 5 and 300 seconds. For example, a stored 0 shows as "5"
        // and a stored 600 shows as "300".
        var seconds = Math.Clamp(t.ConnectTimeoutSeconds, 5, 300);
        Timeout = seconds.ToString();
        ServerCert = t.ServerCertificate ?? "";
        // Null means "keep the stored CA". The info line describes the stored one.
        _serverCaData = null;
        ServerCaInfo = t.ServerCaInfo is null ? ""
            : L.F("tunnels.edit.serverCaFromFile", ("info", t.ServerCaInfo));
        ShowServerCaClear = t.ServerCaInfo is not null;
        Dns = t.Dns ?? "";
        IkeProposals = t.IkeProposals ?? "";
        EspProposals = t.EspProposals ?? "";
        // The MapAddresses setter updates RoutedMappingEnabled only when the value changes, so the
        // enabled state is also set directly two lines further on.
        MapAddresses = t.MapAddresses;
        RoutedMapping = t.RoutedMapping;
        RoutedMappingEnabled = t.MapAddresses;
        // Turns each "=" into an arrow for display. For example, "a=b" shows as "a → b".
        MapInfo = string.IsNullOrEmpty(t.AddressMap) ? "" : L.F("tunnels.edit.mapAssigned", ("map", t.AddressMap.Replace("=", " → ")));
        // Agent info appears only for agent tunnels: either not registered, or registered with the
        // stored info.
        AgentInfo = t.Type != TunnelType.Agent ? ""
            : t.AgentFingerprint is null ? L.T("tunnels.edit.agentNotRegistered")
            : L.F("tunnels.edit.agentRegistered", ("info", t.AgentInfo));
        KeepAlive = t.KeepAlive;
        // Null keeps the stored client certificate. Only PickCertificate fills in a new one.
        _certData = null;
        CertInfo = t.HasClientCertificate
            ? L.F("tunnels.edit.certSaved", ("info", t.ClientCertificateInfo ?? L.T("tunnels.edit.certDefault")))
            : L.T("tunnels.edit.certNone");
        CertPasswordHint = t.HasClientCertificate ? L.T("tunnels.edit.certPasswordSaved") : "";
        PasswordHint = t.HasPassword ? L.T("tunnels.edit.passwordSaved") : "";
        PskHint = t.HasPreSharedKey ? L.T("tunnels.edit.pskSaved") : "";
        // The setter rebuilds the OTP panel when the mode changes. ShowOtp at the end covers the
        // case where it did not change.
        OtpModeIndex = (int)t.OtpMode;
        // A stored secret is never loaded back into the field. The hint says a secret is saved
        // instead.
        OtpSecret = "";
        // The "saved" hint applies only to a fixed secret stored without an authenticator entry.
        OtpSecretHint = t.HasOtpSecret && t.OtpEntryId is null
            ? L.T("tunnels.edit.otpSecretSaved") : OtpSecretHintDefault;
        SelectOtpEntry(t.OtpEntryId);
        // Accepts only 0 or 1. Any other stored value becomes 0.
        OtpDeliveryIndex = (int)t.OtpDelivery is >= 0 and <= 1 ? (int)t.OtpDelivery : 0;
        _serverCode = null;
        ShowOtp();
        ConfigHint = t.HasConfig ? L.T("tunnels.edit.configSaved") : null;
        // Fetches the live status for the header. An error state also shows its last error in the
        // bar.
        ShowState();
    }

    /// <summary>
    /// All messages go through this one path, so the extra content, the close button and the log
    /// target always change together.
    /// </summary>
    private void Notify(InfoBarSeverity severity, string title, string? message = null,
        InfoExtra extra = InfoExtra.None)
    {
        // Der Protokoll-Aufruf braucht eine gespeicherte Verbindung — beim Anlegen
        // steht noch gar nichts zur Auswahl.
        if (extra == InfoExtra.Log && _existing is null)
            extra = InfoExtra.None;
        // Remembers which tunnel the log button refers to. Any other extra clears it.
        _infoLogTunnel = extra == InfoExtra.Log ? _existing : null;
        InfoContent = extra;
        // A running operation cannot be dismissed. Every other message can be closed.
        InfoClosable = extra != InfoExtra.Progress;
        Info.Show(severity, title, message);
    }

    // Das Geheimnis aus einem QR-Scan landet im Geheimnisfeld.
    public void ApplyQrAccount(QrSecretReader.Account? account)
    {
        if (account is null)
            return;
        OtpSecret = account.Uri;
        Notify(InfoBarSeverity.Success,
            L.F("tunnels.edit.qrSecretRead", ("label", account.Label)),
            OtpModeIndex == 2 ? L.T("tunnels.edit.qrCompareMaster")
                              : L.T("tunnels.edit.qrCompare"));
    }

    // Nur Einträge, die der Server nutzen kann; persönliche Einträge bleiben außen vor.
    private void LoadOtpEntries()
    {
        // Nur Einträge des eigenen Knotens und seiner Vorfahren; ohne Baum alle.
        var previousId = SelectedOtpEntry?.Id;
        try
        {
            // Starts with the tunnel's own node and adds each ancestor from the tree.
            var allowed = new HashSet<string> { _node.Id };
            if (_tree is not null)
                foreach (var ancestor in _tree.Ancestors(_node))
                    allowed.Add(ancestor.Id);
            // Keeps only non-personal entries that have a node. With a tree, that node must also
            // be in the allowed set.
            _otpEntries = [.. _api.GetAuthenticator(_node.Id)
                .Where(e => !e.IsPersonal && e.NodeId is not null
                            && (_tree is null || allowed.Contains(e.NodeId)))];
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or IOException or TaskCanceledException)
        {
            // On failure the selector holds only the placeholder.
            _otpEntries = [];
        }

        var selectedId = previousId;
        // While _updating is true, clearing and refilling cannot trigger ShowOtp. The index field
        // is reset directly, bypassing the setter, and the notification is raised once the list is
        // complete.
        _updating = true;
        OtpEntryItems.Clear();
        _otpEntryIndex = -1;
        // Placeholder at index 0. ShowOtp gives it its mode-specific label.
        OtpEntryItems.Add("");
        // Each label has the form "Name – account", followed by "(node name)" only for entries
        // that belong to an ancestor node.
        foreach (var entry in _otpEntries)
            OtpEntryItems.Add(entry.Name
                + (string.IsNullOrEmpty(entry.Account) ? "" : " – " + entry.Account)
                + (entry.NodeId != _node.Id && entry.NodeName is not null ? " (" + entry.NodeName + ")" : ""));
        _updating = false;
        OnPropertyChanged(nameof(OtpEntryIndex));
        // Restores the previous selection. An entry that has disappeared falls back to the
        // placeholder.
        SelectOtpEntry(selectedId);
    }

    // Ausgewählter Eintrag — null bei „keinem" und bei einem ungültigen Index.
    private AuthenticatorEntry? SelectedOtpEntry =>
        OtpEntryIndex <= 0 || OtpEntryIndex - 1 >= _otpEntries.Count ? null : _otpEntries[OtpEntryIndex - 1];

    /// <summary>
    /// A null or unknown id gives -1 + 1 = 0, the placeholder. With an empty item list, the index
    /// is left unchanged.
    /// </summary>
    private void SelectOtpEntry(string? id)
    {
        var index = id is null ? -1 : _otpEntries.FindIndex(e => e.Id == id);
        if (OtpEntryItems.Count > 0)
            OtpEntryIndex = index + 1;
    }

    /// <summary>
    /// The new entry is bound to this node. After reloading, it is selected, but it is attached to
    /// the tunnel only when the tunnel is saved, which is what the hint says.
    /// </summary>
    private void NewOtpEntry()
    {
        var created = AuthenticatorEntryWindow.Edit(Dialogs.Owner, _api, null, true,
            [(_node.Id, _node.Name)], _node.Id, true);
        if (created is null)
            return;
        LoadOtpEntries();
        SelectOtpEntry(created.Id);
        Notify(InfoBarSeverity.Success, L.F("tunnels.edit.otpEntryAdded", ("name", created.Name)),
            L.T("tunnels.edit.otpEntrySaveHint"));
    }

    /// <summary>
    /// Edits the selected entry within its own node. NodeId cannot be null here because
    /// LoadOtpEntries filtered out entries without one. ShowOtp then refreshes the generator counts
    /// and shared-use text.
    /// </summary>
    private void EditOtpEntry()
    {
        if (SelectedOtpEntry is not { } entry)
            return;
        if (AuthenticatorEntryWindow.Edit(Dialogs.Owner, _api, entry, true,
            [(entry.NodeId!, entry.NodeName ?? _node.Name)], entry.NodeId, false) is null)
            return;
        LoadOtpEntries();
        ShowOtp();
    }

    // Code des hinterlegten OTP vom Server (nur zur Einrichtung — zur Prüfung
    // gibt es den Testlauf).
    private async Task ShowServerCodeAsync()
    {
        if (_existing is null)
            return;
        var id = _existing.Id;
        var code = await OtpUi.GenerateAsync(Dialogs.Owner, _api,
            () => _api.GenerateTunnelOtp(null, id),
            _node.Id, L.F("tunnels.edit.otpCodeTitle", ("name", _existing.Name)),
            message => Notify(InfoBarSeverity.Error, L.T("tunnels.edit.otpCodeFailed"), message));
        if (code is null || _closed)
            return;
        _serverCode = (code.Code, DateTime.UtcNow.AddSeconds(code.SecondsLeft));
        ShowOtpCode();
    }

    // Das feste OTP-Geheimnis des Tunnels in den Authenticator verschieben.
    private void MoveOtpToAuthenticator()
    {
        if (_existing is null)
            return;
        try
        {
            _existing = _api.MoveTunnelOtpToAuthenticator(_existing.Id);
            LoadOtpEntries();
            Fill(_existing);
            Notify(InfoBarSeverity.Success, L.T("tunnels.edit.otpMoved"),
                L.T("tunnels.edit.otpMovedDetail"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or IOException)
        {
            Notify(InfoBarSeverity.Error, L.T("tunnels.edit.otpMoveFailed"), ex.Message);
        }
    }


    /// <summary>
    /// The code card appears only while code text is active and there is either a status line or a
    /// value to show.
    /// </summary>
    private void ShowOtpCode()
    {
        ShowOtpCodeCore();
        ShowOtpCodeCard = ShowOtpCodeText && (OtpCode.Length > 0 || OtpCodeValue.Length > 0);
        ShowOtpCodeValue = OtpCodeValue.Length > 0;
    }

    /// <summary>
    /// Chooses in order: a locally typed secret (only while the secret field is visible), then a
    /// server code that has not expired, then a static note saying the OTP is computed on the
    /// server. Remaining seconds are rounded up, so 4.2 s shows as 5.
    /// </summary>
    private void ShowOtpCodeCore()
    {
        if (!ShowOtpCodeText)
            return;
        var secret = OtpSecret.Trim();
        if (secret.Length == 0 || !ShowOtpSecret)
        {
            if (_serverCode is (var code, var until) && until > DateTime.UtcNow)
            {
                OtpCodeError = false;
                OtpCodeValue = OtpUi.Group(code);
                OtpCode = L.F("tunnels.edit.otpServerCode",
                    ("seconds", (int)Math.Ceiling((until - DateTime.UtcNow).TotalSeconds)));
                return;
            }
            _serverCode = null;
            OtpCodeValue = "";
            OtpCodeError = false;
            OtpCode = SelectedOtpEntry is not null ? L.T("tunnels.edit.otpMasterOnServer")
                : (_existing?.HasOtpSecret ?? false) && _existing.OtpEntryId is null
                    ? L.T("tunnels.edit.otpSecretOnServer") : "";
            return;
        }
        try
        {
            // Parse and Code throw InvalidOperationException for an unusable secret. The catch
            // shows that message and sets the error colour.
            var parameters = VpnOtp.Parse(secret);
            var when = DateTimeOffset.UtcNow;
            OtpCodeError = false;
            OtpCodeValue = OtpUi.Group(VpnOtp.Code(parameters, when));
            OtpCode = L.F("tunnels.edit.otpLocalCode",
                ("seconds", VpnOtp.SecondsLeft(parameters, when)));
        }
        catch (InvalidOperationException ex)
        {
            OtpCodeValue = "";
            OtpCodeError = true;
            OtpCode = ex.Message;
        }
    }

    /// <summary>
    /// The type is set first, so ApplyPreset runs before the imported values arrive. A preset key
    /// that matches no preset keeps the current type. The name is filled only when empty. Routes
    /// and local ID are set only when the import provides them. The proposal fields are always
    /// overwritten. The message asks for the PSK for IPsec, and it notes all-traffic routing when
    /// IPsec comes without routes.
    /// </summary>
    private void ImportFortiClient()
    {
        var window = new FortiClientImportWindow();
        if (Dialogs.ShowDialog(window) != true || window.Selected is not { } connection)
            return;
        var preset = _presets.FirstOrDefault(p => p.Key == connection.Preset);
        if (preset != null)
            TypeIndex = Array.IndexOf(_presets, preset);
        Server = connection.Server;
        if (Name.Trim().Length == 0)
            Name = connection.Name;
        if (connection.Routes != null)
            Routes = connection.Routes;
        // Lokale ID landet im Zusatzwert.
        if (connection.LocalId != null)
            Extra = connection.LocalId;
        // Die übernommenen IKE-/ESP-Vorschläge füllen vor (leer, wenn keine).
        IkeProposals = connection.IkeProposals ?? "";
        EspProposals = connection.EspProposals ?? "";
        Notify(InfoBarSeverity.Success,
            L.F("tunnels.edit.fortiLoaded", ("name", connection.Name)),
            (connection.Kind == "IPsec" ? L.T("tunnels.edit.fortiFillInPsk") : L.T("tunnels.edit.fortiFillIn"))
            + (connection.Routes == null && connection.Kind == "IPsec"
                   ? " " + L.T("tunnels.edit.fortiAllTraffic") : ""));
    }

    /// <summary>
    /// Every line ending is converted to \r\n, the same form ApplyPreset uses for preset commands.
    /// </summary>
    private void ImportStormshield()
    {
        var window = new StormshieldImportWindow();
        if (Dialogs.ShowDialog(window) != true || window.Config is not { } config)
            return;
        ConfigText = config.ReplaceLineEndings("\r\n");
        Notify(InfoBarSeverity.Success,
            L.F("tunnels.edit.stormshieldLoaded", ("address", window.Address)),
            L.T("tunnels.edit.stormshieldFillIn"));
    }


    /// <summary>
    /// Shows and hides every OTP control from the mode, the selected entry and the preset. It
    /// returns at once while _updating is set. A negative mode index is treated as 0.
    /// </summary>
    private void ShowOtp()
    {
        if (_updating)
            return;
        var mode = (OtpMode)Math.Max(0, OtpModeIndex);
        var active = mode != OtpMode.None;
        // Der erste Eintrag ist je nach Modus anders beschriftet.
        var first = mode == OtpMode.Totp ? L.T("tunnels.edit.otpFirstOwn") : L.T("tunnels.edit.otpFirstNone");
        // Replacing item 0 can drop the selector's current selection. So the index is saved, the
        // field is reset to -1 and the old index is assigned again under _updating, which forces a
        // notification without calling back into ShowOtp.
        if (OtpEntryItems.Count > 0 && !Equals(OtpEntryItems[0], first))
        {
            _updating = true;
            var index = OtpEntryIndex;
            OtpEntryItems[0] = first;
            _otpEntryIndex = -1;            // erzwingt die Benachrichtigung
            OtpEntryIndex = index;
            _updating = false;
        }

        var selected = SelectedOtpEntry;
        // Nur wählbar, wenn die Liste die Einträge vollständig trägt.
        var listed = _otpEntries.Count + 1 == OtpEntryItems.Count;
        ShowOtpEntry = active && listed; ShowOtpEntryNew = active && listed;
        ShowOtpEntryEdit = active
            && selected is not null;
        ShowOtpSecret = active && selected is null;
        ShowOtpQr = active && selected is null;
        ShowOtpCodeText = active;
        UpdateOtpButtons();
        // Separate delivery is offered only when the current preset's type supports a separate
        // OTP.
        ShowOtpDelivery = active && _preset != null && TunnelDefinition.SupportsSeparateOtp(_preset.Type);
        // With no entry selected, the text appears only in Prompt mode. With an entry selected,
        // Prompt mode shows how many accounts and groups may generate codes, and every other mode
        // says the server computes the code.
        OtpEntryInfo = !active
            ? ""
            : selected is null
                ? mode == OtpMode.Prompt ? L.T("tunnels.edit.otpPromptNoMaster") : ""
                : (mode == OtpMode.Prompt
                   ? L.F("tunnels.edit.otpPromptGenerators",
                         ("accounts", L.N("tunnels.edit.accountsCount", selected.GeneratorUserIds.Count)),
                         ("groups", L.N("tunnels.edit.groupsCount", selected.GeneratorGroupIds.Count)))
                       : L.T("tunnels.edit.otpServerComputes"))
                  // Geteilte Einträge: welche Tunnel ihn noch nutzen.
                  + (selected.UsedByTunnels is { Count: > 0 } shared
                     && shared.Any(name => name != _existing?.Name)
                        ? $" {L.F("tunnels.edit.otpAlsoUsedBy", ("list", string.Join(", ", shared)))}"
                        : "");
        ShowOtpEntryInfo = active && OtpEntryInfo.Length > 0;
        ShowOtpCode();
        // Ein abgefragtes OTP schließt den Dauerbetrieb aus.
        var guestNotSelectable = OtpModeIndex == 2 && _preset?.Fields.Contains("otp") == true;
        if (guestNotSelectable)
            KeepAlive = false;
        KeepAliveEnabled = !guestNotSelectable;
    }

    /// <summary>
    /// hasOut means the saved tunnel stores an OTP (an entry or a fixed secret) in the mode now
    /// selected. Because of short-circuit evaluation, the `_existing!` on the next line runs only
    /// when hasOut is true.
    /// </summary>
    private void UpdateOtpButtons()
    {
        var mode = (OtpMode)Math.Max(0, OtpModeIndex);
        var active = mode != OtpMode.None;
        var selected = SelectedOtpEntry;
        var hasOut = _existing is { } e && (e.OtpEntryId is not null || e.HasOtpSecret) && e.OtpMode == mode;
        // The server code can be shown only when no secret is typed and the selection matches what
        // is saved: the same entry, or no entry on both sides.
        ShowOtpShowCode = active && hasOut && OtpSecret.Trim().Length == 0
                          && (selected?.Id == _existing!.OtpEntryId || (selected is null && _existing!.OtpEntryId is null));
        // Moving is offered only in TOTP mode, with no entry selected, for a saved fixed secret
        // that has no entry yet.
        ShowOtpMove = mode == OtpMode.Totp && selected is null && _existing is { HasOtpSecret: true, OtpEntryId: null };
    }

    /// <summary>
    /// Runs in a fixed order: choose the preset, then field visibility, then labels and hints, then
    /// the OTP panel (which reads _preset), then sections (which read Fields), then default
    /// commands.
    /// </summary>
    private void ApplyPreset()
    {
        var previous = _preset;
        // A TypeIndex of -1, as before the first fill, uses the first preset.
        _preset = _presets[Math.Max(0, TypeIndex)];
        var preset = _preset;

        // Sichtbarkeit pro Typ nach FieldVisible.
        Fields.Update(FieldKeys, key => FieldVisible(preset, key));
        ShowWireGuardQr = preset.Type == TunnelType.WireGuard;

        ExtraLabel = preset.ExtraLabel ?? L.T("tunnels.edit.extraLabelDefault");
        ShowRoutedMapping = preset.Location == TunnelLocation.Gateway;
        Hint = preset.Hint ?? "";
        KindText = preset.Type == TunnelType.Agent ? L.T("tunnels.kind.agent")
                 : preset.Location == TunnelLocation.Gateway ? L.T("tunnels.kind.gateway") : L.T("tunnels.kind.server");

        UpdateGatewayHints();
        ShowOtp();

        // Nur eine Gruppe, die ein sichtbares Feld enthält — sonst bliebe
        // sie als leerer Balken stehen.
        Sections.Update(SectionFields.Keys, section =>
            SectionFields[section].Any(key => Fields[key]));

        // Befehle des neuen Typs übernehmen, wenn leer oder noch unverändert vom
        // vorherigen Typ; eigene Befehle bleiben erhalten.
        if (preset.StartCommand is not null && (StartCommand.Length == 0
            || StartCommand == previous?.StartCommand?.Replace("\n", "\r\n")))
            StartCommand = preset.StartCommand.Replace("\n", "\r\n");
        if (preset.StopCommand is not null && (StopCommand.Length == 0
            || StopCommand == previous?.StopCommand?.Replace("\n", "\r\n")))
            StopCommand = preset.StopCommand.Replace("\n", "\r\n");
    }

    /// <summary>
    /// name, type, timeout and control always show. commands2 follows commands, and certpass
    /// follows cert. keepalive shows for every type except Agent. stormshield shows only for the
    /// "gw-stormshield" key. Every other key shows when the preset lists it.
    /// </summary>
    internal static bool FieldVisible(TunnelPreset preset, string key) => key switch
    {
        "name" or "type" or "timeout" or "control" => true,
        "commands2" => preset.Fields.Contains("commands"),
        // Das Passwort des Zertifikats gibt es nur zusammen mit dem Zertifikat.
        "certpass" => preset.Fields.Contains("cert"),
        // Beim Agenten gibt es keinen Dauerbetrieb zu schalten.
        "keepalive" => preset.Type != TunnelType.Agent,
        "stormshield" => preset.Key == "gw-stormshield",
        _ => preset.Fields.Contains(key),
    };

    // Ohne Skript-Tunnel am Server fällt dieser Typ weg — außer der Tunnel hat ihn schon.
    internal static TunnelPreset[] AvailablePresets(ApiConnectionStore api,
        TunnelDefinition? existing = null)
    {
        // Script tunnels are hidden only when the server reports ScriptTunnels as false; unknown
        // server info keeps every preset. A tunnel that already is a script tunnel always keeps it.
        if (api.LastInfo?.ScriptTunnels != false
            || existing is { Type: TunnelType.Script })
            return TunnelPresets.All;
        // The filtered copy keeps the order of TunnelPresets.All, so positions still line up with
        // TypeNames.
        return [.. TunnelPresets.All.Where(p => p.Type != TunnelType.Script)];
    }

    /// <summary>
    /// The success message appears only when Save returns true. On false, nothing is shown here.
    /// </summary>
    private void SaveClicked()
    {
        if (Save())
            Notify(InfoBarSeverity.Success, L.T("tunnels.edit.saved"), L.T("tunnels.edit.savedDetail"));
    }

    /// <summary>
    /// Set for the whole duration of a test. The Save and Test commands read it to stay disabled.
    /// </summary>
    private bool _testing;
    private TunnelDefinition? _infoLogTunnel;
    private string? _certData;      // neues Client-Zertifikat (aus der Datei)
    private string? _serverCaData;  // neues CA-Zertifikat; "" entfernt es beim Speichern
    /// <summary>
    /// Index-aligned with GatewayNames: GatewayIndex and SelectedGateway index straight into this
    /// list.
    /// </summary>
    private readonly List<GatewayStatus> _gateways;
    private int _otpModeIndex = 0;

    /// <summary>
    /// The refresh makes every RelayCommand re-check its can-execute condition, so the buttons
    /// follow the new flag.
    /// </summary>
    private void SetTesting(bool value)
    {
        _testing = value;
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Saves before testing. The finally block re-enables the buttons even if TestAsync throws an
    /// exception it does not catch.
    /// </summary>
    private async void TestClicked()
    {
        if (!Save())
            return;
        SetTesting(true);
        try
        {
            await TestAsync();
        }
        finally
        {
            SetTesting(false);
        }
    }

    /// <summary>
    /// Runs up to three attempts. A non-numeric timeout falls back to 45. The wait deadline is
    /// timeout + 30 s, so 45 gives 75 s, polled every 1.5 s, which is about 50 status requests.
    /// </summary>
    private async Task TestAsync()
    {
        if (_existing is null)
            return;
        var seconds = int.TryParse(Timeout, out var parsed) ? parsed : 45;
        try
        {
            var id = _existing.Id;
            string? lastError = null;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // Abgefragtes OTP: bei jedem Versuch neu, mit der letzten Ablehnung als Hinweis.
                string? otp = null;
                // In Prompt mode a code is asked for on every attempt, with the previous rejection
                // passed in as a hint. Cancelling shows that rejection with the log, or simply
                // closes the bar if there was none.
                if (_existing.OtpMode == OtpMode.Prompt)
                {
                    otp = OtpCodeWindow.Ask(Dialogs.Owner, _api, _existing, null, lastError);
                    if (otp is null)
                    {
                        if (lastError is not null)
                            Notify(InfoBarSeverity.Error, L.T("tunnels.edit.otpRejected"), lastError, InfoExtra.Log);
                        else
                            Info.Close();
                        return;
                    }
                }

                Notify(InfoBarSeverity.Informational, L.T("tunnels.edit.connectingOnServer"),
                    L.F("tunnels.edit.connectingWait", ("seconds", seconds + 30)), InfoExtra.Progress);
                SetHeaderState(TunnelState.Connecting);
                // Starts the test off the UI thread. The loop below waits for the outcome.
                await Task.Run(() => _api.TestTunnel(id, otp));

                var deadline = DateTime.UtcNow.AddSeconds(seconds + 30);
                TunnelStatus? status = null;
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(1500);
                    var result = await Task.Run(_api.GetTunnels);
                    status = result.FirstOrDefault(t => t.Tunnel.Id == id);
                    // Polling stops at the first state other than Connecting.
                    if (status is not null && status.State != TunnelState.Connecting)
                        break;
                }

                // Abgelehnter Code: neu fragen statt aufzugeben.
                if (status is { State: TunnelState.Failed } failed
                    && (OtpCodeWindow.NeedsNewCode(_existing, failed.LastError, otp is not null)
                        || (_existing.OtpMode == OtpMode.Prompt && TunnelOtpMessages.NeedsCode(failed))))
                {
                    ShowState(failed, true);
                    lastError = failed.LastError;
                    continue;
                }
                // No status, or still Connecting when the deadline passed, ends the loop with the
                // timeout warning.
                if (status is null || status.State == TunnelState.Connecting)
                    break;
                ShowState(status, true);
                return;
            }

            // Reached when the status stayed missing or Connecting, or when all three attempts
            // ended in a code rejection.
            Notify(InfoBarSeverity.Warning, L.T("tunnels.edit.testTimeout"), L.T("tunnels.edit.testTimeoutDetail"), InfoExtra.Log);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or IOException or TaskCanceledException)
        {
            Notify(InfoBarSeverity.Error, L.T("tunnels.edit.testFailed"), ex.Message, InfoExtra.Log);
        }
    }

    /// <summary>
    /// Maps the state to a badge key. Up, Connecting and Failed have their own key, null gets
    /// Accent and any other state gets Neutral. The lease count matters only for Up. For example,
    /// Up with 2 leases uses the plural lease text, while Up with 0 uses the plain state text.
    /// </summary>
    private void SetHeaderState(TunnelState? state, int leases = 0)
    {
        StateBadge = state switch
        {
            TunnelState.Up => "Success",
            TunnelState.Connecting => "Warning",
            TunnelState.Failed => "Danger",
            null => "Accent",
            _ => "Neutral",
        };
        StateGlyph = state is { } g ? TunnelUi.StateGlyph(g) : "\uE710";
        StateText = state switch
        {
            null => L.T("tunnels.edit.stateNew"),
            TunnelState.Up when leases > 0 => L.N("tunnels.edit.upWithLeases", leases),
            { } s => TunnelUi.StateText(s),
        };
    }

    /// <summary>
    /// Without a given status, it fetches the status for a saved tunnel and ignores the listed
    /// errors. fromTest decides which states post a message. Failed always does, so opening a
    /// failed tunnel shows its last error.
    /// </summary>
    private void ShowState(TunnelStatus? status = null, bool fromTest = false)
    {
        if (status is null && _existing is not null)
        {
            try
            {
                status = _api.GetTunnels().FirstOrDefault(t => t.Tunnel.Id == _existing.Id);
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                or HttpRequestException or IOException)
            {
                // Ohne Status zeigt der Kopf nur „gespeichert".
            }
        }
        if (status is null)
        {
            SetHeaderState(null);
            if (_existing is not null)
            {
                // Saved but with no known status: a neutral "saved" header replaces the "new" one.
                StateBadge = "Neutral";
                StateGlyph = "\uE74E";
                StateText = L.T("tunnels.edit.stateSaved");
            }
            return;
        }
        SetHeaderState(status.State, status.ActiveLeases);
        switch (status.State)
        {
            case TunnelState.Up when fromTest:
                Notify(InfoBarSeverity.Success, L.T("tunnels.edit.upTitle"),
                    L.F(status.Tunnel.KeepAlive ? "tunnels.edit.upKeepAlive" : "tunnels.edit.upIdle",
                        ("leases", status.ActiveLeases)));
                break;
            case TunnelState.Failed:
                Notify(InfoBarSeverity.Error, L.T("tunnels.edit.connectFailed"), status.LastError, InfoExtra.Log);
                break;
            case TunnelState.Connecting when fromTest:
                Notify(InfoBarSeverity.Informational, L.T("tunnels.state.connecting"), null, InfoExtra.Progress);
                break;
            case TunnelState.Down when fromTest:
                Notify(InfoBarSeverity.Informational, L.T("tunnels.edit.downTitle"), L.T("tunnels.edit.downDetail"));
                break;
        }
    }

    /// <summary>
    /// Asks with a warning dialog first. On success the window closes with a null result. On
    /// failure it stays open and shows the error.
    /// </summary>
    private void Delete()
    {
        if (_existing is null || !Dialogs.Ask(L.F("tunnels.edit.deleteQuestion", ("name", _existing.Name)),
                Title, true, Services.DialogKind.Warning))
            return;
        try
        {
            _api.DeleteTunnel(_existing.Id);
            RequestClose(null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or IOException)
        {
            Notify(InfoBarSeverity.Error, L.T("tunnels.edit.deleteFailed"), ex.Message);
        }
    }

    // Ein neuer Tunnel wird vorher gespeichert; ein vorhandener Agent wird nur nach Rückfrage ersetzt.
    private void InstallAgent()
    {
        // A new tunnel must be saved before enrolling. If saving fails, nothing happens.
        if (_existing is null && !Save())
            return;
        var replace = false;
        // A registered agent is replaced only after confirmation, and replace=true is then passed
        // to EnrollAgent.
        if (_existing!.AgentFingerprint is not null)
        {
            if (!Dialogs.Ask(L.T("tunnels.edit.agentReplaceQuestion"), Title, true, Services.DialogKind.Question))
                return;
            replace = true;
        }
        try
        {
            var enrollment = _api.EnrollAgent(_existing.Id, replace);
            Dialogs.ShowDialog(new AgentInstallWindow(enrollment, _node.Name, _api));
            // Reloads the definition from the tunnel list so the new fingerprint and info appear.
            // If the tunnel is not found, it keeps the current definition. Fill then refreshes the
            // whole form.
            _existing = _api.GetTunnels().FirstOrDefault(t => t.Tunnel.Id == _existing.Id)?.Tunnel ?? _existing;
            Fill(_existing);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or IOException)
        {
            Notify(InfoBarSeverity.Error, L.T("tunnels.edit.agentFailed"), ex.Message);
        }
    }

    // CA-Zertifikat, gegen das das Serverzertifikat geprüft wird — ohne privaten Schlüssel.
    private void PickServerCertificate()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("tunnels.edit.serverCertDialogTitle"),
            Filter = L.T("tunnels.edit.serverCertFilter"),
        };
        if (!TunnelFileDialogs.Show(dialog, Dialogs.Owner))
            return;
        try
        {
            var bytes = File.ReadAllBytes(dialog.FileName);
            if (bytes.Length > 64 * 1024)
                throw new InvalidOperationException(L.T("tunnels.edit.certTooLarge"));
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            if (text.Contains("PRIVATE KEY", StringComparison.Ordinal))
                throw new InvalidOperationException(L.T("tunnels.edit.serverCertHasKey"));
            // PEM bleibt Text, alles andere wird Base64.
            _serverCaData = text.Contains("-----BEGIN CERTIFICATE", StringComparison.Ordinal)
                ? text : Convert.ToBase64String(bytes);
            ServerCaInfo = L.F("tunnels.edit.certNew", ("info", RDPConnManager.Link.ServerTrust.Info(_serverCaData)));
            ShowServerCaClear = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.Security.Cryptography.CryptographicException)
        {
            // On failure the value goes back to null, meaning "keep the stored CA".
            _serverCaData = null;
            Notify(InfoBarSeverity.Error, L.T("tunnels.edit.serverCertFailed"), ex.Message);
        }
    }


    /// <summary>
    /// Uses the same 65,536-byte limit. Any "-----BEGIN" text counts as PEM and must contain a
    /// private key. Binary files such as PFX are stored as Base64. On success the password hint
    /// switches to the file's password.
    /// </summary>
    private void PickCertificate()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("tunnels.edit.clientCertDialogTitle"),
            Filter = L.T("tunnels.edit.clientCertFilter"),
        };
        if (!TunnelFileDialogs.Show(dialog, Dialogs.Owner))
            return;
        try
        {
            var bytes = File.ReadAllBytes(dialog.FileName);
            if (bytes.Length > 64 * 1024)
                throw new InvalidOperationException(L.T("tunnels.edit.certTooLargeMax"));
            var text = System.Text.Encoding.ASCII.GetString(bytes);
            // PEM bleibt Text, PFX (oder ein beliebiger DER) wird Base64.
            _certData = text.Contains("-----BEGIN", StringComparison.Ordinal)
                ? text : Convert.ToBase64String(bytes);
            // PEM ohne privaten Schlüssel taugt nicht als Client-Zertifikat.
            if (_certData.StartsWith("-----BEGIN", StringComparison.Ordinal)
                && !_certData.Contains("PRIVATE KEY", StringComparison.Ordinal))
                throw new InvalidOperationException(L.T("tunnels.edit.pemNoKey"));
            CertInfo = L.F("tunnels.edit.clientCertNew", ("file", System.IO.Path.GetFileName(dialog.FileName)));
            CertPasswordHint = L.T("tunnels.edit.certFilePassword");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            // On failure no new certificate is kept. CertInfo still describes the previous state.
            _certData = null;
            Notify(InfoBarSeverity.Error, L.T("tunnels.edit.clientCertFailed"), ex.Message);
        }
    }

    /// <summary>
    /// Whitespace-only text becomes null, and other text is trimmed. For example, "  x " becomes
    /// "x".
    /// </summary>
    private static string? Clean(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

}
