/*
 * Shows calendar work badges on tree items and asks for confirmation before connecting during
 * planned work. It also binds every menu, toolbar and tab command to a handler, each with its
 * enable predicate. It can open one connection, or every connection under a folder. The static
 * CalendarService.AnyChanged event drives the badges: StartCalendarBadges subscribes
 * OnCalendarChanged, which goes to the UI thread and rebuilds the badge for every item in _items
 * through ApplyWorkBadge. Commands are created in InitCommands. The page-level methods at the end
 * call the same connect paths directly, with no CanExecute check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Threading;
using RDPConnManager.Data;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Network;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.RemoteTools;
using RDPConnManager.Wpf.ViewModels.Reports;
using RDPConnManager.Wpf.ViewModels.Stations;
using RDPConnManager.Stations;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed partial class MainViewModel : WindowViewModel
{
    private readonly DatabaseSession _db;
    private readonly AppConfig _config;

    /// <summary>
    /// Initialised with null! to satisfy nullability, so members such as OnCalendarChanged
    /// dereference it without a null check and expect it to be set first.
    /// </summary>
    private IMainView _view = null!;
    private bool _discardingChanges;
    private bool _closing;
    /// <summary>
    /// Read by OnCalendarChanged so a calendar change that arrives after closing does not touch the
    /// view or the items.
    /// </summary>
    private bool _closed;
    private bool _loadedOnce;
    private bool _statusWarning;
    private bool _alwaysOnTop;
    private DispatcherTimer? _entraTimer;
    private bool _entraRefreshing;
    private FavoritesService? _favorites;
    private bool _favoritesOnly;
    private FavoriteRow? _selectedFavorite;
    private bool _refreshingFavorites;
    private int _favoritesCount;
    private IFavoritesRemote? _favoritesRemote;
    private FavoritesSync? _favoritesSync;
    private DispatcherTimer? _favoritesTimer;
    private bool _favoritesPulled;
    private bool _favoritesOffline;
    private bool _favoritesBusy;
    private bool _favoritesUnsupportedShown;
    private InventorySummary? _inventorySummary;
    private InventoryScheduler? _inventoryScheduler;
    private bool _inventoryLoading;
    private bool _inventoryReloadPending;
    private ICommand? _toggleTreeStatusIconsCommand;
    private CancellationTokenSource? _liveCancel;
    private bool _syncing;
    private bool _exitAfterUpdate;
    private Views.Common.MaintenanceWindow? _maintenanceWindow;
    private DispatcherTimer? _updateTimer;
    private string? _declinedUpdate;
    private ICommand? _commandPaletteCommand;
    private const int NoteHitsLimit = 10;
    private bool _contentSearchUnsupported;
    private const int InventoryHitsLimit = 20;
    private bool _inventorySearchUnsupported;

    /// <summary>
    /// AnyChanged is static, so this subscription keeps the instance reachable from the event until
    /// StopCalendarBadges removes the same handler; the two calls must be paired.
    /// </summary>
    private void StartCalendarBadges()
        => RDPConnManager.Wpf.Services.Calendar.CalendarService.AnyChanged += OnCalendarChanged;

    private void StopCalendarBadges()
        => RDPConnManager.Wpf.Services.Calendar.CalendarService.AnyChanged -= OnCalendarChanged;

    /// <summary>
    /// Rebuilds the badge on every item in _items, not only on the nodes the change touched,
    /// because the event carries no detail about which nodes changed.
    /// </summary>
    private void OnCalendarChanged()
    {
        if (_closed) return;
        // The event can be raised from any thread, and badges are bound UI state, so the loop runs
        // through _view.OnUiThread.
        _view.OnUiThread(() =>
        {
            foreach (var item in _items.Values)
                ApplyWorkBadge(item);
        });
    }

    /// <summary>
    /// Sets or clears item.WorkBadge from today's calendar work on the item's node; calling it
    /// again overwrites the previous badge, so it is safe to repeat for every change.
    /// </summary>
    private void ApplyWorkBadge(TreeNodeItem item)
    {
        var calendar = RDPConnManager.Wpf.Services.Calendar.CalendarService.Current;
        // A missing or switched-off calendar, or a locked node, clears any badge left from an
        // earlier call instead of leaving it stale.
        if (calendar is null || !calendar.IsOn || item.Node.Locked)
        {
            item.WorkBadge = null;
            return;
        }
        var todays = calendar.WorkToday(_tree, item.Node);
        if (todays.Count == 0)
        {
            item.WorkBadge = null;
            return;
        }
        var now = calendar.UtcNow;
        // Only the first entry decides whether the badge shows "now" or "today", so the result
        // depends on the order WorkToday returns.
        var active = todays[0].IsActiveAt(now);
        // The tooltip lists at most five entries; with seven planned works today only the first
        // five lines appear. A missing lead name becomes an empty string.
        var tip = string.Join("\n", todays.Take(5).Select(o => L.F("calendar.work.tipLine",
            ("title", o.Event.Title), ("time", RDPConnManager.Wpf.ViewModels.Calendar.CalendarText.Range(o)),
            ("who", o.Event.LeadName ?? ""))));
        // TryFindResource returns null when the key is absent or Application.Current is null; the
        // badge then falls back to orange and a transparent fill instead of failing.
        var accent = (Brush?)Application.Current?.TryFindResource(active ? "Rcm.Warning" : "Rcm.Text.Secondary")
            ?? Brushes.Orange;
        var failColor = (Brush?)Application.Current?.TryFindResource(
            active ? "Rcm.Warning.Subtle" : "Rcm.Neutral.Subtle") ?? Brushes.Transparent;
        item.WorkBadge = new CalendarWorkBadge(
            L.T(active ? "calendar.work.now" : "calendar.work.today"),
            L.T(active ? "calendar.work.tipNow" : "calendar.work.tipToday") + "\n" + tip, accent, failColor, active);
    }

    /// <summary>
    /// Returns true when the connection may go ahead. It asks the user only when the calendar
    /// exists, is on, has ConnectWarning set to true, and WorkInProgress finds work for this node.
    /// Otherwise it returns true without a dialog.
    /// </summary>
    private bool ConfirmPlannedWork(ConnectionNode node)
    {
        var calendar = RDPConnManager.Wpf.Services.Calendar.CalendarService.Current;
        // A null Config makes the comparison false, so a missing config counts as warning off.
        if (calendar is null || !calendar.IsOn || calendar.Config?.ConnectWarning != true) return true;
        var work = calendar.WorkInProgress(_tree, node);
        if (work is null) return true;

        var detail = L.F("calendar.work.warningText",
            ("title", work.Event.Title), ("who", work.Event.LeadName ?? "?"),
            ("time", RDPConnManager.Wpf.ViewModels.Calendar.CalendarText.Range(work)), ("name", node.Name));
        // A long description is cut to its first 400 characters plus an ellipsis; a 1000-character
        // description shows characters 0–399, while one of exactly 400 is shown whole.
        if (!string.IsNullOrWhiteSpace(work.Event.Description))
            detail += "\n\n" + (work.Event.Description.Length > 400
                ? work.Event.Description[..400] + "…" : work.Event.Description);
        var heading = L.F("calendar.work.warningHeading",
            ("title", work.Event.Title), ("who", work.Event.LeadName ?? "?"));

        // Buttons map to indices 0 connect anyway, 1 open calendar, 2 cancel. Both the default and
        // the cancel index are 2, so Enter or closing the dialog does not connect.
        var choice = Dialogs.Choose(L.T("calendar.work.warningTitle"), heading, detail,
            DialogKind.Warning,
            [L.T("calendar.work.connectAnyway"), L.T("calendar.work.openCalendar"), L.T("common.cancel")],
            defaultIndex: 2, cancelIndex: 2);
        // Opening the calendar passes the work's start date formatted yyyy-MM-dd with the
        // invariant culture, so the date text does not depend on the user's locale; this branch
        // still returns false.
        if (choice == 1)
            Services.Features.Open("calendar.window",
                Context(null, work.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), null));
        // Only the connect-anyway choice is written to the audit log, with the node id and the
        // event title.
        if (choice == 0)
            _db.Audit("connect.plannedwork", node.Id, "połączenie w czasie prac planowanych: „" + work.Event.Title + "”");
        return choice == 0;
    }

    private SessionTab? _selectedTab;

    private TreeNodeItem? _selectedItem;

    private ConnectionNode? _shownNode;

    private bool _treeInitialized;
    private bool _rebuilding;
    private bool _adminShowAll;
    private bool _treeEmptyVisible;
    private string? _activeSessionsSignature;
    private bool _sessionsLoading;
    private bool _sessionsAgain;
    /// <summary>
    /// The localized text is looked up once, in the field initializer, when the instance is
    /// created.
    /// </summary>
    private string _monitorText = L.T("monitor.emptyTable");
    private WorkNoteToastViewModel? _workNotes;
    private int _expiringCount;
    private string _expiringText = "";
    private string? _notesBadge;
    private string? _editNodeId;
    private bool _homeShowsNode;
    private bool _showsNodePage;
    private ConnectionNode? _nodePageNode;
    private DispatcherTimer? _stationTimer;
    private bool _stationsUnavailable;
    private bool _stationsLoading;
    private StationPageModel? _stationPage;
    private bool _showsStationPage;
    private ICommand? _stationOpenCommand;
    private ICommand? _stationModeCommand;
    private ICommand? _stationRenameCommand;
    private ICommand? _stationDeleteCommand;
    private ICommand? _stationManageCommand;
    private ICommand? _claimStationCommand;
    private ICommand? _connectByCodeCommand;
    private DateTime? _connectCodeUntil;
    /// <summary>
    /// Like _monitorText, these texts are resolved once at construction through L.T.
    /// </summary>
    private string _connectCodeText = L.T("station.connectCode.askAdmin");
    private string _connectCodeToolTip = L.T("station.connectCode.tooltip");
    private ICommand? _expandAllCommand;
    private ICommand? _collapseAllCommand;
    private ICommand? _newHubCommand;
    private ICommand? _newClientWizardCommand;
    private ICommand? _newConnectionWizardCommand;
    private ICommand? _newUserWizardCommand;
    private ICommand? _offboardWizardCommand;
    private ICommand? _manageCredentialsCommand;
    private ICommand? _manageGlobalCredentialsCommand;
    private ICommand? _convertToSharedCredentialCommand;

    /// <summary>
    /// Creates every public command. The enable predicates read live state such as SelectedNode,
    /// CurrentSession(), Tabs, IsApi and IsSharedAdmin, so they reflect the current selection each
    /// time they are evaluated. InitFavoriteCommands runs last, so the favorite commands are added
    /// after the rest.
    /// </summary>
    private void InitCommands()
    {
        // Local predicates shared by several commands; HasConnection treats any non-folder node as
        // connectable, whether or not it has a host.
        bool HasSelection() => SelectedNode is not null;
        bool HasConnection() => SelectedNode is { IsFolder: false };
        bool HasSession() => CurrentSession() is not null;

        SwitchDatabaseCommand = new RelayCommand(SwitchDatabase);
        ImportCommand = new RelayCommand<string?>(kind => Open("reports.import", SelectedNode, kind));
        ReloadCommand = new RelayCommand(ReloadFromStore);
        ExitCommand = new RelayCommand(Exit);
        QuickConnectCommand = new RelayCommand(QuickConnect);
        AddNodeCommand = new RelayCommand<NodeKind>(AddNode);
        OpenClientCardCommand = new RelayCommand(() => OpenClientCard(ClientOf(SelectedNode)),
            () => ClientOf(SelectedNode) is not null);
        ShowHistoryCommand = new RelayCommand(() => { if (SelectedNode is not null) ShowNodeHistory(SelectedNode); },
            () => SelectedNode is not null);
        DuplicateCommand = new RelayCommand(DuplicateSelected, CanDuplicate);
        ConnectCommand = new RelayCommand(() => ConnectSelected(external: false), HasConnection);
        ConnectExternalCommand = new RelayCommand(() => ConnectSelected(external: true), HasConnection);
        ShowNotesCommand = new RelayCommand(ShowNotesTab);
        // Rename and delete depend on per-node rights in _access, not on role flags, so they can
        // be enabled for one node and disabled for another.
        RenameCommand = new RelayCommand(BeginRename, () => SelectedNode is { } n && _access.CanEdit(n));
        ToggleNodeEditCommand = new RelayCommand(ToggleNodeEdit, () => CanEditShownNode);
        TreeLayoutCommand = new RelayCommand(OpenTreeLayout, () => CanOpenTreeLayout);
        EditNodeCommand = new RelayCommand(EditSelectedNode, () => CanEditSelectedNode);
        DeleteCommand = new RelayCommand(DeleteSelected, () => SelectedNode is { } n && _access.CanDeleteOrMove(n));
        MonitorCommand = new RelayCommand(() => ShowMonitor(ClientOf(SelectedNode)?.Id));
        MonitorAllCommand = new RelayCommand(() => ShowMonitor(null));
        OpenFeatureCommand = new RelayCommand<string>(id => Open(id));
        ServerSettingsCommand = new RelayCommand(() => Open("help.settings", argument: "mail"));
        OpenFeatureForSelectedCommand = new RelayCommand<string>(id => Open(id, SelectedNode));
        FullScreenCommand = new RelayCommand(() => CurrentSession()?.ToggleFullScreen(), HasSession);
        // Recording and sharing need a session in the Connected state; any other state, or no
        // session at all, disables them.
        ToggleRecordingCommand = new RelayCommand(() => ToggleRecording(CurrentSession()),
            () => CurrentSession() is { State: RdpSessionState.Connected });
        ShareSessionCommand = new RelayCommand(() => ShareSession(CurrentSession()),
            () => IsApi && CurrentSession() is { State: RdpSessionState.Connected });
        JoinShareCommand = new RelayCommand(JoinShare, () => IsApi);
        ReconnectCommand = new RelayCommand(() => CurrentSession()?.Reconnect(), HasSession);
        DisconnectCommand = new RelayCommand(() => CurrentSession()?.Disconnect(), HasSession);
        CloseTabCommand = new RelayCommand(() => CloseTab(SelectedTab), () => SelectedTab is not null);
        CloseAllSessionsCommand = new RelayCommand(CloseAllSessions);
        NextTabCommand = new RelayCommand(() => SelectNextTab(1), () => Tabs.Count > 1);
        PreviousTabCommand = new RelayCommand(() => SelectNextTab(-1), () => Tabs.Count > 1);
        VpnPanelCommand = new RelayCommand(() => Open("vpn.panel"), () => IsApi);
        AuthenticatorCommand = new RelayCommand(() => Open("security.authenticator"), () => IsApi);
        SetThemeCommand = new RelayCommand<string?>(ThemeService.SetTheme);
        SetAccentCommand = new RelayCommand<string?>(ThemeService.SetAccent);
        ToggleDetailsUnderTreeCommand = new RelayCommand(ToggleDetailsUnderTree);
        ShowHomeCommand = new RelayCommand(ShowHome);
        // Showing all nodes can only be toggled when the user has at least one assigned entry in
        // _access.Assigned.
        ToggleShowAllCommand = new RelayCommand(() => SetAdminShowAll(!_adminShowAll), () => _access.Assigned.Count > 0);
        ExpiringCommand = new RelayCommand(OpenExpiring);
        SettingsCommand = new RelayCommand(OpenSettings);
        RegisterLinksCommand = new RelayCommand(RegisterLinks);
        ClearSearchCommand = new RelayCommand(() => SearchText = "");
        // Admin entries are enabled only for a shared admin; manager and groups go through
        // OpenAfterFlush, while audit uses plain Open.
        ManagerCommand = new RelayCommand(() => OpenAfterFlush("admin.manager"), () => IsSharedAdmin);
        UsersCommand = new RelayCommand(ShowUsers, () => IsSharedAdmin);
        GroupsCommand = new RelayCommand(() => OpenAfterFlush("admin.groups"), () => IsSharedAdmin);
        AuditCommand = new RelayCommand(() => Open("admin.audit"), () => IsSharedAdmin);
        ManualCommand = new RelayCommand(OpenManual);
        CheckUpdateCommand = new RelayCommand(() => CheckForUpdate(manual: true));
        ShortcutsCommand = new RelayCommand(ShowShortcuts);
        FeedbackCommand = new RelayCommand(() => Open("help.feedback"), () => IsApi);
        ChangePasswordCommand = new RelayCommand(ChangePassword);
        AppearanceCommand = new RelayCommand(OpenAppearance);
        ForgetPasswordCommand = new RelayCommand(ForgetPassword);
        LogoutCommand = new RelayCommand(Logout, () => IsShared);
        // The execute body checks for a non-folder again, because SelectedNode is read anew when
        // the command runs.
        OpenInBrowserCommand = new RelayCommand(() =>
        {
            if (SelectedNode is { IsFolder: false } n) OpenInBrowser(n);
        }, HasConnection);
        ConnectFolderCommand = new RelayCommand(ConnectFolder,
            () => SelectedNode is { IsFolder: true });
        RequestAccessCommand = new RelayCommand(() =>
        {
            if (SelectedNode is { IsFolder: false } n) RequestAccess(n);
        }, HasConnection);
        ToggleFavoriteCommand = new RelayCommand(() => ToggleFavorite(SelectedNode), HasSelection);
        CopyLinkCommand = new RelayCommand(() => CopyLink(SelectedNode), HasSelection);
        ConvertToClientCommand = new RelayCommand(ConvertToClient);
        ApplySettingsCommand = new RelayCommand<string?>(scope => Open("reports.apply-settings", SelectedNode, scope));
        // Tab commands take the tab as their parameter instead of using SelectedTab, so a context
        // menu can act on any tab; a null tab or session makes them do nothing.
        TabReconnectCommand = new RelayCommand<SessionTab?>(tab => tab?.Session?.Reconnect());
        TabFullScreenCommand = new RelayCommand<SessionTab?>(tab => tab?.Session?.ToggleFullScreen());
        TabDisconnectCommand = new RelayCommand<SessionTab?>(tab => tab?.Session?.Disconnect());
        TabRecordCommand = new RelayCommand<SessionTab?>(tab => ToggleRecording(tab?.Session),
            tab => tab?.Session is { State: RdpSessionState.Connected });
        TabShareCommand = new RelayCommand<SessionTab?>(tab => ShareSession(tab?.Session),
            tab => IsApi && tab?.Session is { State: RdpSessionState.Connected });
        TabShowInTreeCommand = new RelayCommand<SessionTab?>(tab => { if (tab?.NodeId is { } id) SelectInTree(id); });
        TabCloseCommand = new RelayCommand<SessionTab?>(CloseTab);
        // Close-others passes the clicked tab to CloseTabs, and close-all passes null and ignores
        // its parameter.
        TabCloseOthersCommand = new RelayCommand<SessionTab?>(tab => CloseTabs(tab),
            tab => tab is not null && Tabs.Count > 1);
        TabCloseAllCommand = new RelayCommand<SessionTab?>(_ => CloseTabs(null), _ => HasTabs);

        InitFavoriteCommands();
    }

    /// <summary>
    /// Each property starts as null! and is given its value in InitCommands, so bindings read
    /// before that call would see null.
    /// </summary>
    public ICommand SwitchDatabaseCommand { get; private set; } = null!;
    public ICommand ImportCommand { get; private set; } = null!;
    public ICommand ReloadCommand { get; private set; } = null!;
    public ICommand ExitCommand { get; private set; } = null!;
    public ICommand QuickConnectCommand { get; private set; } = null!;
    public ICommand AddNodeCommand { get; private set; } = null!;
    public ICommand OpenClientCardCommand { get; private set; } = null!;
    public ICommand ShowHistoryCommand { get; private set; } = null!;
    public ICommand DuplicateCommand { get; private set; } = null!;
    public ICommand ConnectCommand { get; private set; } = null!;
    public ICommand ConnectExternalCommand { get; private set; } = null!;
    public ICommand ShowNotesCommand { get; private set; } = null!;
    public ICommand RenameCommand { get; private set; } = null!;
    public ICommand ToggleNodeEditCommand { get; private set; } = null!;
    public ICommand TreeLayoutCommand { get; private set; } = null!;
    public ICommand EditNodeCommand { get; private set; } = null!;
    public ICommand DeleteCommand { get; private set; } = null!;
    public ICommand MonitorCommand { get; private set; } = null!;
    public ICommand MonitorAllCommand { get; private set; } = null!;
    public ICommand OpenFeatureCommand { get; private set; } = null!;
    public ICommand ServerSettingsCommand { get; private set; } = null!;
    public ICommand OpenFeatureForSelectedCommand { get; private set; } = null!;
    public ICommand FullScreenCommand { get; private set; } = null!;
    public ICommand ToggleRecordingCommand { get; private set; } = null!;
    public ICommand ShareSessionCommand { get; private set; } = null!;
    public ICommand JoinShareCommand { get; private set; } = null!;
    public ICommand ReconnectCommand { get; private set; } = null!;
    public ICommand DisconnectCommand { get; private set; } = null!;
    public ICommand CloseTabCommand { get; private set; } = null!;
    public ICommand CloseAllSessionsCommand { get; private set; } = null!;
    public ICommand NextTabCommand { get; private set; } = null!;
    public ICommand PreviousTabCommand { get; private set; } = null!;
    public ICommand VpnPanelCommand { get; private set; } = null!;
    public ICommand AuthenticatorCommand { get; private set; } = null!;
    public ICommand SetThemeCommand { get; private set; } = null!;
    public ICommand SetAccentCommand { get; private set; } = null!;
    public ICommand ToggleDetailsUnderTreeCommand { get; private set; } = null!;
    public ICommand ShowHomeCommand { get; private set; } = null!;
    public ICommand ToggleShowAllCommand { get; private set; } = null!;
    public ICommand ExpiringCommand { get; private set; } = null!;
    public ICommand SettingsCommand { get; private set; } = null!;
    public ICommand RegisterLinksCommand { get; private set; } = null!;
    public ICommand ClearSearchCommand { get; private set; } = null!;
    public ICommand ManagerCommand { get; private set; } = null!;
    public ICommand UsersCommand { get; private set; } = null!;
    public ICommand GroupsCommand { get; private set; } = null!;
    public ICommand AuditCommand { get; private set; } = null!;
    public ICommand ManualCommand { get; private set; } = null!;
    public ICommand CheckUpdateCommand { get; private set; } = null!;
    public ICommand ShortcutsCommand { get; private set; } = null!;
    public ICommand FeedbackCommand { get; private set; } = null!;
    public ICommand ChangePasswordCommand { get; private set; } = null!;
    public ICommand AppearanceCommand { get; private set; } = null!;
    public ICommand ForgetPasswordCommand { get; private set; } = null!;
    public ICommand LogoutCommand { get; private set; } = null!;
    public ICommand OpenInBrowserCommand { get; private set; } = null!;
    public ICommand ConnectFolderCommand { get; private set; } = null!;
    public ICommand RequestAccessCommand { get; private set; } = null!;
    public ICommand ToggleFavoriteCommand { get; private set; } = null!;
    public ICommand CopyLinkCommand { get; private set; } = null!;
    public ICommand ConvertToClientCommand { get; private set; } = null!;
    public ICommand ApplySettingsCommand { get; private set; } = null!;
    public ICommand TabReconnectCommand { get; private set; } = null!;
    public ICommand TabFullScreenCommand { get; private set; } = null!;
    public ICommand TabDisconnectCommand { get; private set; } = null!;
    public ICommand TabRecordCommand { get; private set; } = null!;
    public ICommand TabShareCommand { get; private set; } = null!;
    public ICommand TabShowInTreeCommand { get; private set; } = null!;
    public ICommand TabCloseCommand { get; private set; } = null!;
    public ICommand TabCloseOthersCommand { get; private set; } = null!;
    public ICommand TabCloseAllCommand { get; private set; } = null!;

    /// <summary>
    /// Entry points for the node page. They skip CanExecute, so each relies on the SelectedNode
    /// checks inside the methods it calls.
    /// </summary>
    public void ConnectFromPage(bool external) => ConnectSelected(external);
    public void OpenInBrowserFromPage() { if (SelectedNode is { IsFolder: false } n) OpenInBrowser(n); }
    public void ToggleFavoriteFromPage() => ToggleFavorite(SelectedNode);
    public void ConnectAllFromPage() => ConnectFolder();

    /// <summary>
    /// A null selection or a folder is ignored without any message.
    /// </summary>
    private void ConnectSelected(bool external)
    {
        if (SelectedNode is { IsFolder: false } node) Connect(node, external);
    }

    /// <summary>
    /// Collects the folder and all its descendants, then keeps only non-folder nodes whose Host is
    /// not blank. Nothing happens if none remain.
    /// </summary>
    private void ConnectFolder()
    {
        if (SelectedNode is not { IsFolder: true } folder) return;
        var leaves = _tree.DescendantsAndSelf(folder)
            .Where(n => !n.IsFolder && !string.IsNullOrWhiteSpace(n.Host)).ToList();
        if (leaves.Count == 0) return;
        // Confirmation is asked only above five sessions: five connections open at once, six bring
        // up the prompt showing the count 6, and declining opens none.
        if (leaves.Count > 5
            && !Dialogs.Ask(L.N("main.connect.openManySessions", leaves.Count), WindowTitle))
            return;
        // Every collected connection is opened through Connect with forceExternal false, in the
        // order DescendantsAndSelf returns them.
        foreach (var leaf in leaves) Connect(leaf, forceExternal: false);
    }
}
