/*
 * Hosts the main window's setup, its window-state persistence and its role as the bridge between
 * views, plugins and `MainViewModel`. The constructor creates the view model, binds it, builds
 * menus and wires the tree, favourites, sessions and details. It then restores saved bounds,
 * sidebar and density, and hooks lifecycle events that hide the splash, attach features once and
 * save state on close. The explicit `IMainHost`, `IMainView` and `IConnectSecretsHost` members
 * mostly forward to `_vm`. The few that touch the window itself insert plugin UI into the status
 * bar or title menu. The shared `_closed` flag stops queued UI work from running after the window
 * has closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RDPConnManager.Core;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Network;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Main;
using RDPConnManager.Wpf.Views.Admin;
using RDPConnManager.Wpf.Views.Dashboard;
using RDPConnManager.Wpf.Views.Help;
using RDPConnManager.Wpf.Views.Import;
using RDPConnManager.Wpf.Views.Reports;
using RDPConnManager.Wpf.Views.Stations;
using RDPConnManager.Wpf.Views.Tunnels;

using System.Windows.Documents;

namespace RDPConnManager.Wpf.Views;

/// <summary>
/// Main window: connection tree on the left, detail tabs and session area on the right.
/// </summary>
public partial class MainWindow : Window, INodePageActions, IMainHost, IMainView, IConnectSecretsHost
{
    private ContextMenu _accountMenu = new() { Placement = PlacementMode.Top };
    private MenuItem _accountHeader = new() { IsEnabled = false };
    private ContextMenu _tabMenu = new();
    private double _sidebarWidth = 380;
    private DispatcherTimer _sidebarShowTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private DispatcherTimer _sidebarHideTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private MenuItem _menuButton = new();
    private MenuItem _menuPlaceholder = new() { Header = "…", Visibility = Visibility.Collapsed };
    private Dictionary<FrameworkElement, Thickness> _titleMargins = new();
    private List<MenuItem> _menuMoved = new();
    private ContextMenu _treeMenu = new();
    private ContextMenu _stationMenu = new();
    private readonly MainViewModel _vm;
    /// <summary>
    /// Set in the `Closed` handler. `OnUiThread` and the client-network refresh check it so that
    /// work queued on the dispatcher is dropped once the window is gone.
    /// </summary>
    private bool _closed;

    // tree drag to favourites
    private Point _dragStart;
    private TreeNodeItem? _dragItem;
    private DragGhost? _dragGhost;
    private TreeNodeItem? _dropTarget;

    // sidebar
    private const double SidebarMinWidth = 220;
    /// <summary>
    /// `RestoreWindowBounds` clamps the saved panel width between 220 and this maximum.
    /// </summary>
    private const double SidebarMaxWidth = 640;
    private const double SidebarRailWidth = 28;
    private const double TreeScrollBarGap = 14;
    private SidebarMode _sidebarMode = SidebarMode.Pinned;
    private Border? _sidebarHost;
    private Popup? _sidebarPopup;
    /// <summary>
    /// Static, so this flag and the open-menu count are shared by every `MainWindow` instance in
    /// the process.
    /// </summary>
    private static bool _menuTrackingInstalled;
    private static int _openMenus;

    // title bar fitting
    private const double TitleDragMin = 48;
    /// <summary>
    /// Title-fit state; `AddRightMenuItem` calls `QueueTitleFit` after it changes the right-hand
    /// menu.
    /// </summary>
    private bool _titleFitReady;
    private bool _titleFitQueued;
    private bool _titleFitting;
    private int _titleLevel;

    private SessionTab? _tabMenuTab;
    private Action? _wandBurst;

    // names and tags the tutorials and features look menu entries up by
    private const string MenuFile = "MenuFile";
    private const string MenuConnection = "MenuConnection";
    private const string MenuWizards = "MenuWizards";
    private const string MenuClients = "MenuClients";
    private const string MenuSession = "MenuSession";
    private const string MenuTools = "MenuTools";
    private const string MenuView = "MenuView";
    private const string MenuReports = "MenuReports";
    private const string MenuAdmin = "MenuAdmin";
    private const string MenuHelp = "MenuHelp";
    private const string MenuHelpFeedback = "MenuHelpFeedback";
    private const string WizardsTag = "wizards";
    private const string FeedbackTag = "feedback";

    public MainWindow(DatabaseSession db, AppConfig config)
    {
        // `InitializeComponent` must run first because every named element used below, such as
        // `MainGrid`, `TitleBar` and `DetailTabs`, is created by it.
        InitializeComponent();
        _vm = new MainViewModel(db, config);

        Loaded += (_, _) => Motion.PlayEntrance(MainGrid, offset: 10);
        ViewBinding.Bind(this, _vm);
        TitleBarChrome.Attach(this, TitleBar, MinButton, MaxButton, CloseButton, RootGrid);
        _vm.Attach(this);
        BuildTreeTools();
        BuildMenu();
        BuildTreeMenu();
        BuildTabMenu();
        WireTree();
        WireFavorites();
        WireSessions();
        WireDetails();
        RestoreWindowBounds();
        InitSidebar();
        ApplyTreeDensity();
        _vm.PropertyChanged += Vm_PropertyChanged;
        UpdateAccountButton();
        // This is a second `Loaded` handler. It runs after the entrance animation handler because
        // handlers run in subscription order, and it reapplies the saved detail tab.
        Loaded += (_, _) => RestoreDetailTab();
        // Plugins attach after the first frame so a slow
        // extension can never blank out the shell on startup.
        var featuresAttached = false;
        ContentRendered += (_, _) =>
        {
            // The splash covers load and the window's first paint.
            SplashService.Hide();
            // The local flag makes the feature attach and `OnContentRendered` run at most once,
            // even if `ContentRendered` is raised again. `SplashService.Hide` is still called
            // every time.
            if (featuresAttached)
                return;
            featuresAttached = true;
            Features.AttachToMainWindow(this);
            _vm.OnContentRendered();
        };
        Closing += (_, e) =>
        {
            // Only the cancel state set by handlers that ran before this one is seen here, so a
            // close those handlers cancelled saves nothing.
            if (!e.Cancel)
                SaveWindowState();
        };
        // The delegate is kept in a local so the same instance can be unsubscribed in `Closed`.
        // The refresh is queued on the dispatcher and skipped if the window closed before it ran.
        Action clientNetChanged = () => Dispatcher.BeginInvoke(() =>
        {
            if (!_closed)
                _vm.UpdateTreeIcons();
        });
        ClientNetActions.Changed += clientNetChanged;
        Closed += (_, _) =>
        {
            _closed = true;
            LocalizationService.Api = null;
            ClientNetActions.Changed -= clientNetChanged;
            ClientNetActions.CloseSession();
        };
        // Set last, after all wiring, and cleared again in the `Closed` handler.
        LocalizationService.Api = _vm.Api;
    }

    public string? PendingLink
    {
        get => _vm.PendingLink;
        set => _vm.PendingLink = value;
    }

    public bool ListenForLinks
    {
        get => _vm.ListenForLinks;
        set => _vm.ListenForLinks = value;
    }

    public bool SkipCloseConfirmation
    {
        get => _vm.SkipCloseConfirmation;
        set => _vm.SkipCloseConfirmation = value;
    }

    public bool SwitchDatabaseRequested => _vm.SwitchDatabaseRequested;
    public bool LogoutRequested => _vm.LogoutRequested;
    public bool RestartRequested => _vm.RestartRequested;

    public void RequestRestart() { _vm.RequestRestart(); }

    // ---- IMainView / IMainHost --------------------------------------

    Window IMainHost.Owner => this;
    DatabaseSession IMainHost.Db => _vm.Db;
    AppConfig IMainHost.Config => _vm.Config;
    NodeTree IMainHost.Tree => _vm.Tree;
    AccessPolicy IMainHost.Access => _vm.Access;
    ApiConnectionStore? IMainHost.Api => _vm.Api;
    bool IMainHost.IsAdmin => _vm.IsAdminUser;
    ConnectionNode? IMainHost.SelectedNode => _vm.SelectedNode;
    IReadOnlyList<TunnelStatus> IMainHost.Tunnels => _vm.Tunnels;
    IReadOnlyList<SessionInfo> IMainHost.ActiveSessions => _vm.ActiveSessions;
    /// <summary>
    /// Calls `MySessionIds()` on each access instead of returning a stored set.
    /// </summary>
    IReadOnlySet<string> IMainHost.MySessionIds => _vm.MySessionIds();

    bool IMainHost.SaveNode(ConnectionNode node)
    {
        return _vm.SaveAndRefresh(node);
    }

    void IMainHost.Connect(ConnectionNode node, bool external)
    {
        _vm.Connect(node, external);
    }

    void IMainHost.AddConnectionTo(ConnectionNode client)
    {
        // The client is selected first, so `AddNode` then runs with that client as the tree's
        // current selection.
        _vm.SelectInTree(client.Id);
        _vm.AddNode(NodeKind.Connection);
    }

    void IMainHost.SelectInTree(string nodeId)
    {
        _vm.SelectInTree(nodeId);
    }

    void IMainHost.RequestShare(SessionInfo session)
    {
        _vm.RequestShare(session);
    }

    void IMainHost.OpenClientCard(ConnectionNode client)
    {
        _vm.OpenClientCard(client, false);
    }

    void IMainHost.ShowNodeHistory(ConnectionNode node)
    {
        _vm.ShowNodeHistory(node);
    }

    void IMainHost.ShowMonitor(string? clientId)
    {
        _vm.ShowMonitor(clientId);
    }

    string? IMainHost.ItemSecretEnc(ClientItem item)
    {
        return _vm.ItemSecretEnc(item);
    }

    string? IMainHost.CredentialSecretEnc(SharedCredential credential)
    {
        return _vm.CredentialSecretEnc(credential);
    }

    void IMainHost.ReloadFromStore(bool forceCards)
    {
        _vm.ReloadFromStore(forceCards);
    }

    IDisposable IConnectSecretsHost.ConnectSecrets(ConnectionNode node)
    {
        return _vm.ConnectSecrets(node);
    }

    void IMainHost.LoadTunnels()
    {
        _vm.LoadTunnels();
    }

    void IMainHost.SetStatus(string text)
    {
        _vm.SetStatus(text);
    }

    void IMainHost.RefreshExpiringStatus()
    {
        _vm.UpdateExpiringStatus();
    }

    void IMainHost.OpenTab(SessionTab tab)
    {
        _vm.AddTab(tab);
    }

    void IMainHost.RemoveTab(SessionTab tab)
    {
        _vm.RemoveTab(tab, false);
    }

    void IMainHost.RefreshTabs()
    {
        _vm.RefreshTabs();
    }

    string? IMainHost.StartMonitoredSession(ConnectionNode node, RdpConnectInfo info, string mode)
    {
        return _vm.StartMonitoredSession(node, info, mode);
    }

    void IMainHost.EndMonitoredSession(string sessionId)
    {
        _vm.SessionEnded(sessionId);
    }

    public event Action<IReadOnlyList<ServerEvent>>? ServerEvents
    {
        add => _vm.ServerEvents += value;
        remove => _vm.ServerEvents -= value;
    }

    void IMainHost.AddStatusItem(UIElement item)
    {
        // Plugin items join the status bar just before the database
        // indicator; link-styled buttons take the status-bar style.
        if (item is FrameworkElement fe && fe.Margin == default)
            fe.Margin = new Thickness(4, 0, 0, 0);
        // A button is restyled only when its style is the exact `Rcm.LinkButton` resource
        // instance. Using a resource reference lets the status style follow later theme changes.
        if (item is Button statusButton
            && ReferenceEquals(statusButton.Style, TryFindResource("Rcm.LinkButton")))
            statusButton.SetResourceReference(StyleProperty, "Rcm.StatusButton");
        var pill = (UIElement)DbText.Parent;
        // The item goes directly before the database pill's container, so successive plugin items
        // keep the order they were added in. If the pill is not found, `IndexOf` returns -1, and
        // `Math.Max` turns that into 0, the front.
        StatusRight.Children.Insert(Math.Max(0, StatusRight.Children.IndexOf(pill)), item);
    }

    void IMainHost.SetContactsRail(UIElement rail)
    {
        ContactsRailHost.Child = rail;
        ContactsRailHost.Visibility = Visibility.Visible;
    }

    void IMainHost.AddRightMenuItem(MenuItem item)
    {
        // Plugin items go first in the right-hand title menu.
        item.Style = (Style)FindResource("TitleRightItem");
        // Inserting at index 0 puts each newly added item before the ones added earlier. The title
        // fit is re-queued because the menu's width has changed.
        RightMenu.Items.Insert(0, item);
        QueueTitleFit();
    }

    IMainHost IMainView.Host => this;

    void IMainView.OnUiThread(Action action)
    {
        // `_closed` is checked twice: once to avoid queuing at all, and again when the action
        // runs, because the window may close while it waits.
        if (_closed)
            return;
        Dispatcher.BeginInvoke(() =>
        {
            if (!_closed)
                action();
        });
    }

    Brush IMainView.Brush(string resourceKey)
    {
        // Falls back to gray when the key is missing or the resource is not a `Brush`.
        return TryFindResource(resourceKey) as Brush ?? Brushes.Gray;
    }

    void IMainView.ActivateWindow()
    {
        // `Activate` alone does not restore a minimized window, so its state is reset to `Normal`
        // first.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.TreeDensity):
                ApplyTreeDensity();
                break;
            // All four account-related properties route to one refresh of the account button.
            case nameof(MainViewModel.AccountName):
            case nameof(MainViewModel.AccountToolTip):
            case nameof(MainViewModel.AccountHeader):
            case nameof(MainViewModel.User):
                UpdateAccountButton();
                break;
            case nameof(MainViewModel.IsHomeVisible):
                // The entrance animation plays only when home becomes visible, not when it is
                // hidden.
                if (_vm.IsHomeVisible)
                    Motion.PlayEntrance(HomeHost, offset: 12);
                break;
        }
    }

    // Tree rows take their heights from resources so density settings change
    // the whole tree without rebuilding it.
    private void ApplyTreeDensity()
    {
        // Any value other than "compact" or "comfortable", including null, gets the default of no
        // margin, a 20 px icon box and a 16 px glyph. The compact setting's -4 margins pull rows
        // closer together.
        var (margin, iconBox, glyphSize) = _vm.TreeDensity switch
        {
            "compact" => (new Thickness(0, -4, 0, -4), 16d, 12d),
            "comfortable" => (new Thickness(0, 4, 0, 4), 24d, 20d),
            _ => (new Thickness(0, 0, 0, 0), 20d, 16d)
        };
        Resources["Rcm.TreeItemMargin"] = margin;
        Resources["Rcm.TreeIconBox"] = iconBox;
        Resources["Rcm.TreeGlyphSize"] = glyphSize;
    }

    private void RestoreWindowBounds()
    {
        var settings = WpfSettings.Current;
        var bounds = settings.WindowBounds;
        // The saved rectangle is used only if it has four values, meets the minimum size and
        // overlaps the virtual screen. At least 40 px must stay on screen horizontally, the top
        // may sit at most 10 px above the screen, and at least 40 px must remain above the bottom
        // edge. For example, on a screen with left 0 and width 1920, a saved left of 1900 fails
        // because 1900 + 40 is not below 1920, so neither position nor size is restored.
        if (bounds is { Length: 4 }
            && bounds[2] >= MinWidth && bounds[3] >= MinHeight
            && bounds[0] + 40 < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth
            && bounds[0] + bounds[2] - 40 > SystemParameters.VirtualScreenLeft
            && bounds[1] >= SystemParameters.VirtualScreenTop - 10
            && bounds[1] + 40 < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)
        {
            // Explicit bounds first: a centered startup location would
            // overwrite the restored position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = bounds[0];
            Top = bounds[1];
            Width = bounds[2];
            Height = bounds[3];
        }
        // Maximizing is applied whether or not the saved bounds were accepted.
        if (settings.WindowMaximized)
            WindowState = WindowState.Maximized;

        // For example, a saved width of 100 becomes 220 and a saved width of 900 becomes 640.
        LeftColumn.Width = new GridLength(Math.Clamp(settings.LeftPanelWidth, 220, SidebarMaxWidth));
        var ratio = settings.LeftSplitRatio;
        // The split is restored only when the ratio lies strictly between 0.1 and 0.9 and details
        // sit under the tree. For example, 0.6 gives the tree row 0.6* and the detail row 0.4*.
        if (ratio > 0.1 && ratio < 0.9 && settings.DetailsUnderTree)
        {
            TreeRow.Height = new GridLength(settings.LeftSplitRatio, GridUnitType.Star);
            DetailRow.Height = new GridLength(1 - settings.LeftSplitRatio, GridUnitType.Star);
        }
        // Runs after bounds and panel sizes are set.
        _vm.PrepareViewState();
    }

    private void RestoreDetailTab()
    {
        var tabIndex = WpfSettings.Current.DetailTab;
        // Only indexes 0 and 1 are accepted; a saved -1 or any larger value leaves the default
        // tab.
        if (tabIndex >= 0 && tabIndex < 2)
            DetailTabs.SelectedIndex = WpfSettings.Current.DetailTab;
    }

    private void SaveWindowState()
    {
        var settings = WpfSettings.Current;
        settings.WindowMaximized = WindowState == WindowState.Maximized;
        // When the window is maximized or minimized, `RestoreBounds` supplies the normal-state
        // rectangle, so the saved size is always the unmaximized one.
        var bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        settings.WindowBounds = new[] { bounds.X, bounds.Y, bounds.Width, bounds.Height };
        settings.LeftPanelWidth = SidebarWidthForSettings();
        settings.SidebarMode = SidebarMode.ToString();
        var total = TreeRow.ActualHeight + DetailRow.ActualHeight;
        // The total is zero if the rows were never laid out, in which case the previous ratio is
        // kept. Otherwise it is rounded to three places; for example, 412 / 700 gives 0.589.
        if (total > 0 && settings.DetailsUnderTree)
            settings.LeftSplitRatio = Math.Round(TreeRow.ActualHeight / total, 3);
        // May save -1 when no tab is selected; `RestoreDetailTab` ignores that value.
        settings.DetailTab = DetailTabs.SelectedIndex;
        settings.Save();
    }

    /// <summary>
    /// A null gesture becomes an empty string, and an icon is created only when a glyph is given.
    /// </summary>
    internal static MenuItem MakeMenuItem(string header, ICommand command,
        object? parameter = null, string? glyph = null, string? gesture = null)
        => new()
        {
            Header = header, Command = command, CommandParameter = parameter,
            InputGestureText = gesture ?? "",
            Icon = glyph is null ? null : GlyphIcon(glyph),
        };
}
