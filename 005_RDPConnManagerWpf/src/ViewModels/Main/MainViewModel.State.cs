/*
 * Holds the main window's view-model state and drives its startup, reload and credential actions
 * without touching WPF windows directly. The constructor only stores the database session and
 * config and builds the commands. Attach stores the view, subscribes timer ticks and app-wide
 * change events, and sets the title. OnLoaded then does the first ReloadFromStore, restores view
 * state and starts the shared-store sync timer. Each reload first refreshes the access policy and
 * stops if the account is blocked. It then loads nodes and shared credentials into the tree,
 * recomputes access, records a change signature and rebuilds the tree and the views that depend on
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Stations;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Share;
using RDPConnManager.Wpf.ViewModels.Credentials;
using RDPConnManager.Wpf.Views.Credentials;
using RDPConnManager.Wpf.Views.Help;
using RDPConnManager.Wpf.Views.Share;
using RDPConnManager.Wpf.Views.Stations;

namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>
/// Logika głównego okna. Bez odwołań do okna WPF — operacje UI idą przez <see cref="IMainView"/>.
/// </summary>
public sealed partial class MainViewModel : WindowViewModel
{
    readonly DispatcherTimer _connectCodeTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    List<TunnelStatus> _tunnels = new();
    string _tunnelsSignature = "";
    readonly HashSet<string> _tunnelReconnectOffers = new();

    /// <summary>
    /// Probes node ports directly; StartReachabilityCheck gives it the targets, and
    /// ApplyReachability reads each result and its check time by node id.
    /// </summary>
    readonly ReachabilityChecker _reachability = new();
    readonly DispatcherTimer _reachabilityTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Health results keyed by node id, used by ApplyReachability in place of the direct probe for
    /// nodes that go through a tunnel; the field is reassigned rather than readonly.
    /// </summary>
    Dictionary<string, HostHealth> _hostHealth = new();
    readonly DispatcherTimer _hostHealthTimer = new() { Interval = TimeSpan.FromMinutes(2) };

    readonly NodeTree _tree = new();
    /// <summary>
    /// Starts unrestricted and is replaced by ApplyAccess with the policy loaded from the database,
    /// which is the first step of every ReloadFromStore.
    /// </summary>
    AccessPolicy _access = AccessPolicy.Unrestricted;
    /// <summary>
    /// Its tick calls FlushNotes once Attach has run; ReloadFromStore also calls FlushNotes before
    /// it loads anything.
    /// </summary>
    readonly DispatcherTimer _notesTimer = new() { Interval = TimeSpan.FromMilliseconds(800) };
    /// <summary>
    /// Its tick runs SyncFromSharedStore; OnLoaded starts it only for a shared store, and
    /// ApplyAccess stops it when the account turns out to be blocked.
    /// </summary>
    readonly DispatcherTimer _syncTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    readonly CancellationTokenSource _linkListener = new();
    /// <summary>
    /// Set on each reload from the node signature plus the access signature, so it changes when any
    /// node's id, version or modification stamp changes, or when the user's role or assigned ids
    /// change.
    /// </summary>
    string _dataSignature = "";

    string _windowTitle = "";
    string _statusText = "";
    string _dbText = "";
    string _dbToolTip = "";

    public ObservableCollection<FavoriteRow> FavoriteRows { get; } = new();

    /// Cache of <see cref="FavoriteRow"/> instances keyed by node.Id.
    readonly Dictionary<string, FavoriteRow> _favoriteRowCache = new(StringComparer.Ordinal);
    List<FavoriteRow> _favoriteOrder = new();
    Dictionary<string, InventoryStatus> _inventoryStates =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed case-insensitively, unlike the ordinal dictionaries around it, so keys differing only
    /// in letter case share one cached stamp and hit list.
    /// </summary>
    readonly Dictionary<string, (DateTime Stamp, List<InventoryHostHit> Hits)> _inventoryPaletteCache
        = new(StringComparer.OrdinalIgnoreCase);

    int _inventoryPaletteGeneration = -1;

    // id węzła → (stan, czas wejścia w stan).
    readonly Dictionary<string, (string Lease, DateTime Since)> _pendingLocks = new();

    readonly HashSet<string> _sessionLocks = new(StringComparer.Ordinal);

    readonly HashSet<string> _lostLocks = new(StringComparer.Ordinal);

    readonly Dictionary<RdpSessionControl, string> _registeredSessions = new();

    readonly Dictionary<string, Process> _externalSessions = new();
    readonly HashSet<string> _otherSessions = new();

    readonly Dictionary<RdpSessionControl, SessionRecorder> _recorders = new();

    readonly Dictionary<string, (DateTime Start, string Name, string NodeId)> _sessionStarts = new();
    readonly Dictionary<string, string> _pendingReasons = new();

    List<SessionInfo> _activeSessions = new();

    readonly DispatcherTimer _heartbeatTimer = new() { Interval = TimeSpan.FromSeconds(60) };

    readonly DispatcherTimer _presenceTimer = new() { Interval = TimeSpan.FromSeconds(15) };

    public ObservableCollection<SessionTab> Tabs { get; } = new();

    readonly Dictionary<string, Task<List<SessionSnapshot>>> _sessionSnapshots = new();

    DateTime _aiInfoCheckedAt = DateTime.MinValue;

    // udostępnianie sesji (Share)
    readonly Dictionary<RdpSessionControl, ShareOwnerSession> _shares = new();
    readonly Dictionary<RdpSessionControl, ShareOwnerWindow> _shareWindows = new();
    readonly Dictionary<RdpSessionControl, LaserOverlay> _lasers = new();
    readonly Dictionary<RdpSessionControl, string> _helpOnlyShares = new(); // udzielenia “Tylko pomoc zdalna”
    string _accountName = "";
    string _accountToolTip = "";
    string _accountHeader = "";
    string _accountDetail = "";

    // drzewo połączeń: korzenie (ObservableCollection do binowania w TreeView) + indeks węzłów
    public ObservableCollection<TreeNodeItem> Roots { get; } = new();
    Dictionary<string, List<StationInfo>> _stationsByClient = new(StringComparer.Ordinal);
    readonly Dictionary<string, TreeNodeItem> _stationItems = new(StringComparer.Ordinal);
    string _stationStructure = "";
    readonly Dictionary<string, TreeNodeItem> _items = new(StringComparer.Ordinal);
    string _searchText = "";
    string _treeEmptyGlyph = "";
    string _treeEmptyTitle = "";
    string _treeEmptyDescription = "";
    /// <summary>
    /// Needs no view: _view is set only in Attach, so anything that reaches the view must run after
    /// Attach.
    /// </summary>
    public MainViewModel(DatabaseSession db, AppConfig config)
    {
        _db = db;
        _config = config;
        _alwaysOnTop = config.AlwaysOnTop;
        // Provisional title; UpdateUserLabel, called from Attach, replaces it with the user and
        // mode variant.
        _windowTitle = "RDPConnManager " + Versions.CurrentText;
        SetDbText(_db.Store.Description);
        InitCommands();
    }

    /// <summary>
    /// Przyłączenie widoku: timery i subskrypcje zdarzeń; pierwsze załadowanie drzewa z bazy jest
    /// w <see cref="OnLoaded"/> — dopiero gdy okno jest pokazane.
    /// </summary>
    public void Attach(IMainView view)
    {
        _view = view;
        // Tick handlers are attached here, but no timer is started here; the sync timer is started
        // in OnLoaded.
        _notesTimer.Tick += (_, _) => FlushNotes();
        _syncTimer.Tick += (_, _) => SyncFromSharedStore();
        WireSessions();
        InitApiFeatures();
        // These are static events, so while subscribed they keep a reference to this view model.
        ThemeService.Changed += OnThemeChanged;
        AdminState.GroupHintsChanged += OnGroupHintsChanged;
        AvatarStore.Changed += UpdateTreeIcons;
        UpdateUserLabel();
    }

    public DatabaseSession Db => _db;
    public AppConfig Config => _config;
    public NodeTree Tree => _tree;
    public AccessPolicy Access => _access;
    /// <summary>
    /// Non-null only when the store is an ApiConnectionStore; IsApi, ModeShort and
    /// CredentialSecretEnc branch on that.
    /// </summary>
    public ApiConnectionStore? Api => _db.Store as ApiConnectionStore;
    public bool IsApi => Api != null;
    public bool IsShared => _db.Store.IsShared;
    /// <summary>
    /// A missing user counts as not admin here, whereas CanManageGlobalCredentials treats a missing
    /// user as allowed.
    /// </summary>
    public bool IsAdminUser => _db.User is { } user && user.Role == UserRole.Admin;
    public bool IsSharedAdmin => IsShared && IsAdminUser;
    public IReadOnlyList<TunnelStatus> Tunnels => _tunnels;
    public IReadOnlyList<SessionInfo> ActiveSessions => _activeSessions;
    /// <summary>
    /// The API check comes first, so an API store shows the API mode whatever IsShared reports.
    /// </summary>
    public string ModeShort => L.T(_db.Store is ApiConnectionStore ? "main.mode.api" : _db.Store.IsShared ? "main.mode.shared" : "main.mode.local");

    public string WindowTitle
    {
        get => _windowTitle;
        private set => Set(ref _windowTitle, value);
    }

    /// <summary>
    /// When the store is offline, the offline label replaces the mode name.
    /// </summary>
    public string ModeText => _db.Store.IsOnline ? ModeShort : L.T("main.mode.offline");
    public bool IsOnline => _db.Store.IsOnline;
    public string VersionText => "v" + AppInfo.Version + " • WPF";

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public bool StatusWarning
    {
        get => _statusWarning;
        private set => Set(ref _statusWarning, value);
    }

    public string DbText
    {
        get => _dbText;
        private set => Set(ref _dbText, value);
    }

    public string DbToolTip
    {
        get => _dbToolTip;
        private set => Set(ref _dbToolTip, value);
    }

    public bool AlwaysOnTop
    {
        get => _alwaysOnTop;
        set
        {
            // When Set reports no change, the config is not saved again and no status is shown.
            if (!Set(ref _alwaysOnTop, value)) return;
            _config.AlwaysOnTop = value;
            _config.Save();
            SetStatus(L.T(value ? "main.status.alwaysOnTopOn" : "main.status.alwaysOnTopOff"));
        }
    }

    public string TreeDensity => _config.TreeDensity;
    public string? PendingLink { get; set; }
    public bool ListenForLinks { get; set; }
    public bool SkipCloseConfirmation { get; set; }
    public bool SwitchDatabaseRequested { get; private set; }
    public bool LogoutRequested { get; private set; }
    public bool RestartRequested { get; private set; }
    public bool IsClosed => _closed;

    void StartReachabilityCheck()
    {
        // With checks disabled, the tree icons are only refreshed; ApplyReachability checks the
        // same flag and sets each item's Reachable to null.
        if (!_config.CheckReachability)
        {
            UpdateTreeIcons();
            return;
        }
        // Targets are non-folder nodes with a host that the user can access and whose protocol is
        // RDP, VNC or SSH. A port of 0 or 3389 falls back to the protocol default, so an SSH node
        // left on 3389 is probed on DefaultPort(Ssh). A VNC node on 5901 keeps 5901. Hosts are
        // trimmed first.
        List<(string Id, string Host, int Port)> targets = _tree.Nodes.Values
            .Where(n => !n.IsFolder && !string.IsNullOrWhiteSpace(n.Host) && _access.HasAccess(n))
            .Where(n => n.Settings.Protocol is ConnectionProtocol.Rdp or ConnectionProtocol.Vnc or ConnectionProtocol.Ssh)
            .Select(n => (n.Id, n.Host.Trim(), n.Port > 0 && n.Port != 3389 ? n.Port : ProtocolLauncher.DefaultPort(n.Settings.Protocol)))
            .ToList();
        _reachability.Start(targets);
    }

    /// <summary>
    /// Folders, and all nodes when checks are off, get null. A node without a tunnel uses the
    /// direct probe and gets a note only when its port is down. A tunneled node uses its
    /// host-health entry, if any, and gets a note either way.
    /// </summary>
    void ApplyReachability(TreeNodeItem item, ConnectionNode node, ref string tooltip)
    {
        bool? reachable = null;
        string? note = null;
        if (!node.IsFolder && _config.CheckReachability)
        {
            if (TunnelFor(node) == null)
            {
                reachable = _reachability.Get(node.Id);
                if (reachable == false)
                    note = L.F("main.reach.portDown", ("at", _reachability.CheckedAt(node.Id)));
            }
            else if (_hostHealth.TryGetValue(node.Id, out var health))
            {
                reachable = health.Up;
                // The stored check time is read as a round-trip timestamp and shown in local time;
                // if it cannot be parsed, the current time is shown instead.
                DateTime at = DateTime.TryParse(health.CheckedAt, null, DateTimeStyles.RoundtripKind, out DateTime parsed) ? parsed.ToLocalTime() : DateTime.Now;
                note = health.Up
                    ? L.F("main.reach.tunnelUp", ("tunnel", health.Tunnel), ("ms", health.Ms), ("at", at))
                    : L.F("main.reach.tunnelDown", ("tunnel", health.Tunnel), ("error", health.Error), ("at", at));
            }
        }
        item.Reachable = reachable;
        // The note is kept on the item only for an unreachable node, although it can still be
        // added to the tooltip when the node is up.
        item.ReachableNote = reachable == false ? note : null;
        if (note != null)
            tooltip = (tooltip.Length > 0 ? tooltip + Environment.NewLine : "") + (reachable == true ? "✔ " : "⚠ ") + note;
    }

    /// <summary>
    /// A null client means the global credential scope, which only users passing
    /// CanManageGlobalCredentials may open. After the modal window closes the tree is rebuilt,
    /// keeping the current selection.
    /// </summary>
    void OpenCredentials(ConnectionNode? client, string? selectId = null)
    {
        if (client == null && !CanManageGlobalCredentials)
        {
            Dialogs.Info(L.T("main.credential.selectClient"), WindowTitle);
            return;
        }

        Dialogs.ShowDialog(new CredentialsWindow(_view.Host, client, selectId));
        RebuildTree(SelectedNode?.Id);
    }

    /// <summary>
    /// Resolves the selected node's credentials and saves them as a named shared credential for its
    /// client, or as a global one. It then links that node and offers to link other nodes before
    /// rebuilding the tree.
    /// </summary>
    void ConvertToSharedCredential()
    {
        ConnectionNode? node = SelectedNode;
        if (node == null || node.IsFolder) return;
        ConnectionNode? client = ClientOf(node);
        if (client == null && !CanManageGlobalCredentials)
        {
            Dialogs.Info(L.T("main.credential.outsideClient"), WindowTitle);
            return;
        }
        if (client != null && !_access.CanEdit(client))
        {
            Dialogs.Info(L.F("main.credential.noPermission", ("client", client.Name)), WindowTitle);
            return;
        }
        // A null scope means the secrets could not be opened, so the action stops. Resolution runs
        // inside the using block, and only the username, domain and encrypted password leave it.
        IDisposable? secrets = ConnectSecrets(node);
        if (secrets == null) return;
        string username, domain, passwordEnc;
        using (secrets)
        {
            ResolvedCredentials resolved = _tree.ResolveCredentials(node);
            username = resolved.Username;
            domain = resolved.Domain;
            passwordEnc = resolved.PasswordEnc;
        }
        if (string.IsNullOrWhiteSpace(username))
        {
            Dialogs.Info(L.F("main.credential.noUsername", ("name", node.Name)), WindowTitle);
            return;
        }
        // Display form only: domain "CORP" and username "admin" give "CORP\admin", while an empty
        // domain leaves just "admin".
        string user = string.IsNullOrWhiteSpace(domain) ? username : domain + "\\" + username;
        // The suggested name is the user plus the client name, or just the user for a global
        // credential; an empty or blank answer cancels.
        string? name = Dialogs.Prompt(L.T("main.credential.convertTitle"),
            client != null
                ? L.F("main.credential.convertPromptClient", ("user", user), ("name", node.Name), ("client", client.Name))
                : L.F("main.credential.convertPromptGlobal", ("user", user), ("name", node.Name)),
            true, false, client != null ? user + " – " + client.Name : user, "", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        var credential = new SharedCredential { ClientId = client?.Id, Name = name.Trim(), Username = username, Domain = domain, PasswordEnc = passwordEnc };
        // Only the listed failure types are reported here; any other exception propagates to the
        // caller.
        try
        {
            _db.Store.SaveCredential(credential);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException or IOException or HttpRequestException)
        {
            ShowError(L.T("main.credential.createFailed"), ex);
            return;
        }
        // The in-memory tree learns of the credential only after the store accepted it.
        _tree.SetCredential(credential);
        // If linking the selected node fails, the method returns without rebuilding the tree or
        // showing a status.
        if (!CredentialLinking.Attach(node, credential, Save)) return;
        // Returns how many further nodes were linked; the status adds one for the selected node,
        // so 2 extra links report 3.
        int attached = CredentialLinking.ProposeAttach(Dialogs, _tree, credential, _access.CanEdit, Save, node.Id);
        RebuildTree(node.Id);
        SetStatus(attached > 0
            ? L.N("main.credential.createdAttached", attached + 1, ("name", credential.Name))
            : L.F("main.credential.created", ("name", credential.Name), ("node", node.Name)));
    }

    /// <summary>
    /// Created once on first access. Inside a client the command needs access to that client;
    /// outside any client it needs the global credential permission.
    /// </summary>
    public ICommand ManageCredentialsCommand => _manageCredentialsCommand ??= new RelayCommand(() => OpenCredentials(ClientOf(SelectedNode)), () =>
    {
        ConnectionNode? client = ClientOf(SelectedNode);
        return client == null ? CanManageGlobalCredentials : _access.HasAccess(client);
    });
    public ICommand ManageGlobalCredentialsCommand => _manageGlobalCredentialsCommand ??= new RelayCommand(() => OpenCredentials(null), () => CanManageGlobalCredentials);
    /// <summary>
    /// Enabled only for an unlocked, non-folder node with no linked credential that the user may
    /// edit; ConvertToSharedMenuVisible checks the same except the edit right.
    /// </summary>
    public ICommand ConvertToSharedCredentialCommand => _convertToSharedCredentialCommand ??= new RelayCommand(ConvertToSharedCredential, () =>
    {
        ConnectionNode? node = SelectedNode;
        return node is { IsFolder: false, Locked: false } && string.IsNullOrEmpty(node.Settings.CredentialId) && _access.CanEdit(node);
    });
    /// <summary>True shared admin, or the global administrator working locally outside any client context.</summary>
    public bool CanManageGlobalCredentials => _db.User == null || _db.User.Role == UserRole.Admin;
    /// <summary>
    /// Unlike the manage command, the menu shows only for nodes inside an accessible client, never
    /// in the global scope.
    /// </summary>
    public bool CredentialsMenuVisible
    {
        get
        {
            ConnectionNode? node = SelectedNode;
            if (node == null) return false;
            ConnectionNode? client = ClientOf(node);
            return client != null && _access.HasAccess(client);
        }
    }
    public bool ConvertToSharedMenuVisible
    {
        get
        {
            ConnectionNode? node = SelectedNode;
            return node is { IsFolder: false, Locked: false } && string.IsNullOrEmpty(node.Settings.CredentialId);
        }
    }

    /// <summary>
    /// On the listed failures the error is logged and an empty list returned, so a reload goes on
    /// without shared credentials; other exceptions reach the caller.
    /// </summary>
    internal static List<SharedCredential> LoadCredentials(IConnectionStore store)
    {
        try
        {
            return store.GetCredentials();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or UnauthorizedAccessException or IOException or HttpRequestException or DbException)
        {
            ErrorLog.Write("Wspólne poświadczenia", ex, null);
            return new List<SharedCredential>();
        }
    }

    /// <summary>
    /// A stored encrypted password is returned as is, and so is an empty one when the store is not
    /// the API. Otherwise the secret is fetched from the API through WithConnectCode, with the
    /// credential's client, if any, passed along.
    /// </summary>
    public string CredentialSecretEnc(SharedCredential credential)
    {
        ApiConnectionStore? api = Api;
        if (!string.IsNullOrEmpty(credential.PasswordEnc) || api == null) return credential.PasswordEnc;
        ConnectionNode? client = credential.ClientId != null ? _tree.Get(credential.ClientId) : null;
        return WithConnectCode(() => api.GetCredentialSecret(credential.Id), client,
            L.F("main.credential.secretWhat", ("name", credential.Name)), out _);
    }

    /// <summary>
    /// Odświeża uprawnienia, a potem przeładowuje drzewo połączeń z bazy.
    /// </summary>
    public void ReloadFromStore()
    {
        FlushNotes();
        try
        {
            // A false result means the account is blocked and closing has begun, so nothing is
            // loaded.
            if (!RefreshAccess()) return;
            List<ConnectionNode> all = _db.Store.LoadAll();
            _tree.Load(all);
            _tree.SetCredentials(LoadCredentials(_db.Store));
            // Recomputed again after the new tree is loaded, because ApplyAccess computed it
            // against the previous tree.
            _access.Recompute(_tree);
            _dataSignature = Signature(all) + AccessSignature();
            RefreshActiveSessions();
            RebuildTree(SelectedNode?.Id);
            RefreshInventoryStates();
            LoadTunnels();
            RefreshHostHealth();
            if (IsDashboardVisible) RefreshStartPage();
            // Open client cards get a normal reload here; the overload with forceCards adds a
            // forced one afterwards.
            foreach (IClientCard card in OpenCards()) card.ReloadAll(false);
            // The status counts only nodes the user has access to, split into connections and
            // folders.
            List<ConnectionNode> regular = all.Where(_access.HasAccess).ToList();
            SetStatus(L.F("main.status.loaded", ("connections", L.N("main.count.connections", regular.Count(n => !n.IsFolder))), ("folders", L.N("main.count.foldersIn", regular.Count(n => n.IsFolder)))));
        }
        catch (Exception ex)
        {
            ShowError(L.T("main.error.loadFailed"), ex);
        }
    }

    /// <summary>Force-refresh entrypoint: full reload + force-rebuilds every live client card.</summary>
    public void ReloadFromStore(bool forceCards)
    {
        // With forceCards, cards are first reloaded normally inside ReloadFromStore and then again
        // with force.
        ReloadFromStore();
        if (forceCards)
        {
            foreach (IClientCard card in OpenCards()) card.ReloadAll(true);
        }
    }
    /// <summary>
    /// Sorting by id makes the result independent of load order; nodes "b" at version 2 and "a" at
    /// version 1 give "a@1…|b@2…", each followed by its ModifiedAt text.
    /// </summary>
    static string Signature(IEnumerable<ConnectionNode> nodes)
        => string.Join("|", nodes.OrderBy(n => n.Id, StringComparer.Ordinal).Select(n => n.Id + "@" + n.Version + n.ModifiedAt));
    /// <summary>
    /// Empty without a user; otherwise role and sorted assigned ids, so role Admin with assigned
    /// {"c2","c1"} gives "#Admin:c1,c2".
    /// </summary>
    string AccessSignature() => _access.User == null ? "" : $"#{_access.User.Role}:{string.Join(",", _access.Assigned.Order(StringComparer.Ordinal))}";
    bool RefreshAccess() => ApplyAccess(_db.LoadAccess());

    public override void OnLoaded()
    {
        // Set before the first reload so code run during it can see that loading has happened.
        _loadedOnce = true;
        ReloadFromStore();
        RestoreViewState();
        StartExtras();
        if (_db.Store.IsShared) _syncTimer.Start();
    }

    /// <summary>
    /// A null policy means the account is blocked. The sync timer stops, the remembered password is
    /// cleared, logout is flagged, closing is queued on the UI thread and the method returns false.
    /// </summary>
    bool ApplyAccess(AccessPolicy? access)
    {
        if (access == null)
        {
            _syncTimer.Stop();
            Dialogs.Warning(L.T("main.access.accountBlocked"), WindowTitle);
            RDPConnManager.Data.DatabaseSession.RememberPassword(_config, _db.RememberKey, null);
            LogoutRequested = true;
            _view.OnUiThread(() => RequestClose());
            return false;
        }
        // A role change is reported only when the current policy already has a user, so a policy
        // without one never triggers the message.
        bool roleChanged = _access.User != null && access.User?.Role != _access.User.Role;
        // Carries the admin's show-all choice into the new policy before it is recomputed and
        // replaces the old one.
        access.ShowAll = _adminShowAll;
        access.Recompute(_tree);
        _access = access;
        UpdateUserLabel();
        if (roleChanged) SetStatus(L.T("main.access.roleChanged"));
        return true;
    }

    void UpdateUserLabel()
    {
        AppUser? user = _db.User;
        UpdateAccount();
        string title = user == null
            ? L.F("main.window.titleLocal", ("version", Versions.CurrentText))
            : $"RDPConnManager {Versions.CurrentText} – {ModeShort} – {user.Login}";
        // The OFFLINE prefix follows the store's online state each time the label is rebuilt.
        if (!_db.Store.IsOnline) title = "[OFFLINE] " + title;
        WindowTitle = title;
        // These properties are computed from store and user state and have no setters, so they are
        // announced here so that bindings read them again.
        OnPropertyChanged(nameof(ModeText));
        OnPropertyChanged(nameof(IsOnline));
        OnPropertyChanged(nameof(IsSharedAdmin));
    }

    /// <summary>
    /// Group hints can change both the account label and the tree icons, so both are refreshed.
    /// </summary>
    void OnGroupHintsChanged()
    {
        UpdateUserLabel();
        UpdateTreeIcons();
    }
}
