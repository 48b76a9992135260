/*
 * Builds the tree's context menu, the station menu and the animated wand button in the title bar,
 * and updates the menus each time they open. Menu items are created once and bound to view-model
 * commands. Each Opened handler reads a fresh state object and sets each item's visibility,
 * enabled state and header from it. TidyMenu then collapses surplus separators, and submenus with
 * nothing visible are hidden. The wand keeps its animation state (reel, hover flag, timer) in
 * closures that its mouse and load handlers share; WandBurst reaches it through the _wandBurst
 * delegate.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using RDPConnManager.Core;
using RDPConnManager.Models;
using RDPConnManager.Wpf;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Wpf.Views;

public partial class MainWindow
{
    // ---- nabídka stromu: jednotné položky i s ikonami ----
    private void BuildTreeMenu()
    {
        // The view model is captured once. The Opened handler and the click lambdas below close
        // over it and read SelectedNode only when they run.
        var vm = _vm;
        // The named parameter: arguments in the favourites submenu show that Item's third argument
        // is the command parameter; it is null for commands that need none.
        var connect = Item(L.T("main.menu.connect"), vm.ConnectCommand, null, "Enter", "\uE768");
        connect.FontWeight = FontWeights.SemiBold;                       // výchozí akce nabídky
        var connectExternal = Item(L.T("main.menu.connectExternal"), vm.ConnectExternalCommand, null, "Shift+Enter", "\uE8A7");
        var openInBrowser = Item(L.T("main.tree.openInBrowser"), vm.OpenInBrowserCommand, null, null, "\uE774");
        var connectAll = Item(L.T("main.tree.connectFolder"), vm.ConnectFolderCommand, null, null, "\uE768");
        var card = Item(L.T("main.menu.clientCard"), vm.OpenClientCardCommand, null, "Ctrl+L", "\uE779");
        var edit = Item(L.T("main.tree.edit"), vm.EditNodeCommand, null, "F4", "\uE70F");
        // All tunnel and client-network entries share OpenFeatureForSelectedCommand and differ
        // only by the feature key passed as the command parameter.
        var tunnelConnect = Item(L.T("main.tree.tunnelConnect"), vm.OpenFeatureForSelectedCommand, "vpn.tunnel.connect");
        var tunnelDisconnect = Item(L.T("main.tree.tunnelDisconnect"), vm.OpenFeatureForSelectedCommand, "vpn.tunnel.disconnect");
        var tunnelCheck = Item(L.T("main.tree.tunnelCheck"), vm.OpenFeatureForSelectedCommand, "vpn.tunnel.check");
        var tunnelLog = Item(L.T("main.tree.tunnelLog"), vm.OpenFeatureForSelectedCommand, "vpn.tunnel.log");
        var clientNetConnect = Item(L.T("main.tree.clientNetConnect"), vm.OpenFeatureForSelectedCommand, "vpn.clientnet.connect");
        // A Click handler is used here instead of a command so that a FeatureContext with the
        // "original" variant can be passed. The selected node is read at click time, not at build
        // time.
        var clientNetConnectOriginal = new MenuItem { Header = L.T("main.tree.clientNetConnectOriginal") };
        clientNetConnectOriginal.Click += (_, _) => Features.Open(
            "vpn.clientnet.connect", new FeatureContext(this, vm.SelectedNode, "original"));
        var clientNetDisconnect = Item(L.T("main.tree.clientNetDisconnect"), vm.OpenFeatureForSelectedCommand, "vpn.clientnet.disconnect");
        var tunnelEdit = Item(L.T("main.tree.tunnelEdit"), vm.OpenFeatureForSelectedCommand, "vpn.tunnel", null, "\uE713");
        // Separators are added unconditionally; TidyMenu hides the ones left without neighbours
        // after items are hidden on open.
        var tunnelMenu = Submenu(L.T("main.tree.tunnelMenu"), "\uE968", tunnelConnect, tunnelDisconnect,
            new Separator(), tunnelCheck, tunnelLog,
            new Separator(), clientNetConnect, clientNetConnectOriginal, clientNetDisconnect,
            new Separator(), tunnelEdit);
        var remoteTools = Item(
            L.T("main.tree.remoteTools"), vm.OpenFeatureForSelectedCommand, "remote.tools");
        remoteTools.FontWeight = FontWeights.SemiBold;                    // výchozí akce vzdáleného nástroje
        var remoteInventory = Item(
            L.T("main.tree.inventoryRefresh"), vm.OpenFeatureForSelectedCommand, "remote.inventory.refresh");
        var remoteWake = Item(
            L.T("main.feature.remoteWake"), vm.OpenFeatureForSelectedCommand, "remote.wol");
        var remoteSummary = Item(
            L.T("main.tree.inventoryClient"), vm.OpenFeatureForSelectedCommand, "remote.inventory");
        // A RelayCommand opens the same "remote.inventory" feature as remoteSummary, but with a
        // "search" context.
        var remoteSearch = Item(L.T("main.tree.whereIsProgram"), new RelayCommand(() => Features.Open(
            "remote.inventory", new FeatureContext(this, vm.SelectedNode, "search"))));
        var whoIsConnected = Item(
            L.T("main.tree.whoIsConnected"), vm.MonitorCommand);
        var shadow = Item(L.T("main.tree.shadow"), vm.OpenFeatureForSelectedCommand, "reports.shadow");
        var agent = Item(L.T("main.tree.agent"), vm.OpenFeatureForSelectedCommand, "vpn.agent");
        var remoteMenu = Submenu(L.T("main.tree.remoteMenu"), "\uE90F",
            remoteTools, remoteInventory, remoteWake, new Separator(),
            remoteSummary, remoteSearch, new Separator(), whoIsConnected, shadow, agent);
        var stations = Item(L.T("stations.menu.stations"), vm.OpenFeatureForSelectedCommand, "stations.manager", null, "\uE7F8");
        var claimStation = Item(L.T("stations.claim.menu"), vm.ClaimStationCommand);
        var knowledge = Item(L.T("knowledge.menu.open"), vm.OpenFeatureForSelectedCommand, "knowledge.base", null, "\uE82D");
        var sharedCredentials = Item(L.T("main.menu.sharedCredentials"), vm.ManageCredentialsCommand, null, null, "\uE8D7");
        var toSharedCredential = Item(L.T("main.tree.toSharedCredential"), vm.ConvertToSharedCredentialCommand);
        var serverImport = Item(L.T("main.tree.serverImport"), vm.OpenFeatureForSelectedCommand, "import.servers", null, "\uE8B5");
        var rotation = Item(L.T("rotation.ui.menu") + "…",
            vm.OpenFeatureForSelectedCommand, "rotation.policy", null, "\uE72C");
        var clientMenu = Submenu(L.T("main.tree.clientMenu"), "\uE731",
            stations, claimStation, knowledge, new Separator(),
            sharedCredentials, toSharedCredential, rotation, new Separator(), serverImport);
        var requestAccess = Item(L.T("main.tree.requestAccess"), vm.RequestAccessCommand, null, null, "\uE72E");
        var notes = Item(L.T("main.menu.notes"), vm.ShowNotesCommand, null, "Ctrl+M", "\uE70B");
        var history = Item(L.T("main.menu.history"), vm.ShowHistoryCommand, null, "Ctrl+H", "\uE81C");
        var favorite = Item(L.T("main.tree.addFavorite"), vm.ToggleFavoriteCommand);
        var copyLink = Item(L.T("main.tree.copyLink"), vm.CopyLinkCommand, null, null, "\uE71B");
        var addConn = Item(L.T("main.menu.newConnection"), vm.AddNodeCommand, NodeKind.Connection, "Ctrl+N", "\uE710");
        var addFolder = Item(L.T("main.menu.newFolder"), vm.AddNodeCommand, NodeKind.Folder, "Ctrl+Shift+N", "\uE8F4");
        var addClient = Item(L.T("main.menu.newClient"), vm.AddNodeCommand, NodeKind.Client, "Ctrl+Alt+K", "\uE731");
        var newMenu = Submenu(L.T("main.tree.newMenu"), "\uE710", addConn, addFolder, addClient);
        var duplicate = Item(L.T("main.menu.duplicate"), vm.DuplicateCommand, null, "Ctrl+D", "\uE8C8");
        var rename = Item(L.T("main.menu.rename"), vm.RenameCommand, null, "F2", "\uE8AC");
        var delete = Item(L.T("main.menu.delete"), vm.DeleteCommand, null, "Del", "\uE74D");
        var makeClient = Item(L.T("main.tree.makeClient"), vm.ConvertToClientCommand);
        // One command serves both entries; the "folder" or "client" parameter selects the scope.
        var applyFolder = Item(L.T("main.tree.applyFolder"), vm.ApplySettingsCommand, "folder");
        var applyClient = Item(L.T("main.tree.applyClient"), vm.ApplySettingsCommand, "client");
        // A plain parent item without a command. Its enabled state and its client child's enabled
        // state are set on each open.
        var applySettings = new MenuItem { Header = L.T("main.tree.applySettings") };
        applySettings.Items.Add(applyFolder);
        applySettings.Items.Add(applyClient);
        var iconColor = Item(
            L.T("main.tree.iconColor"), vm.OpenFeatureForSelectedCommand, "help.icon-picker", null, "\uE790");
        // Starts empty; its children are rebuilt by Features.FillGroupMenu on every open.
        var groups = new MenuItem { Header = L.T("main.tree.groups"), Icon = GlyphIcon("\uE902") };
        var treeLayout = Item(L.T("main.layout.menu"), vm.TreeLayoutCommand, null, null, "\uE8A9");
        var statusIcons = Item(L.T("remote.treeIcons.menu"), vm.ToggleTreeStatusIconsCommand);
        var moreMenu = Submenu(L.T("main.tree.moreMenu"), "\uE712", iconColor, groups, makeClient, applySettings,
            new Separator(), treeLayout, statusIcons);

        // Each slot gets its own Separator instance, because a WPF element can have only one
        // parent.
        foreach (var item in new object[] { connect, connectExternal, openInBrowser, connectAll, card, edit, new Separator(),
                                            tunnelMenu, remoteMenu, clientMenu, requestAccess, new Separator(), notes, history, favorite, copyLink, new Separator(),
                                            newMenu,
                                            duplicate, rename,
                                            delete, moreMenu })
            _treeMenu.Items.Add(item);

        // Runs on every opening, so visibility, headers and submenu contents always reflect the
        // node selected at that moment.
        _treeMenu.Opened += (_, _) =>
        {
            var s = vm.GetTreeMenuState();    // stav se spočítá JEDNOU pro všechny položky
            // n is null when nothing is selected. Every check below that touches the node tests
            // for null first.
            var n = vm.SelectedNode;

            Show(connect, s.Connect);
            Show(connectExternal, s.Connect);
            // Both connect entries share one enabled flag, just as they share one visibility flag.
            connect.IsEnabled = connectExternal.IsEnabled = s.ConnectEnabled;
            Show(openInBrowser, s.OpenInBrowser);
            Show(connectAll, s.ConnectAll);
            connectAll.IsEnabled = s.ConnectAllEnabled;
            Show(card, s.Card);
            card.FontWeight = s.CardBold ? FontWeights.SemiBold : FontWeights.Normal;
            // Edit depends only on a node being selected, not on the state object.
            Show(edit, n is not null);
            Show(requestAccess, s.RequestAccess);
            bool tunnel = s.Tunnel;
            // When a tunnel applies, the submenu header comes from the state; otherwise it falls
            // back to the generic text.
            tunnelMenu.Header = tunnel ? s.TunnelHeader : L.T("main.tree.tunnelMenu");
            Show(tunnelConnect, tunnel);
            Show(tunnelCheck, tunnel);
            Show(tunnelLog, tunnel);
            Show(tunnelDisconnect, tunnel && s.TunnelDisconnect);
            // Enabled state and header are only refreshed when a tunnel applies. Otherwise the
            // items are hidden anyway and keep their old values.
            if (tunnel)
            {
                tunnelConnect.IsEnabled = s.TunnelConnectEnabled;
                tunnelConnect.Header = s.TunnelConnectHeader;
                tunnelDisconnect.IsEnabled = s.TunnelDisconnectEnabled;
            }
            // Connect entries require a node that can connect and has no entry yet. Disconnect
            // requires an existing entry, so connect and disconnect are never shown together.
            bool clientNet = tunnel && n is not null && ClientNetActions.CanConnect(this, n);
            bool clientNetUp = tunnel && n is not null && ClientNetActions.EntryFor(this, n) is not null;
            Show(clientNetConnect, clientNet && !clientNetUp);
            Show(clientNetConnectOriginal, clientNet && !clientNetUp);
            Show(clientNetDisconnect, clientNetUp);
            Show(tunnelEdit, s.TunnelEdit);
            // Jedna skupina pro cíl, který není složkou: vzdálené nástroje, soupis
            // programů i hledání v soupisu.
            bool remote = n is not null && !n.IsFolder && RemoteToolsAccess.NotApplicable(n) is null;
            // A null result from NotApplicable and RemoteToolsDenied is treated as permission. The
            // first hides the group; the second only disables it.
            Show(remoteTools, remote);
            Show(remoteInventory, remote);
            Show(remoteWake, remote);
            remoteTools.IsEnabled = remote && Features.RemoteToolsDenied(this, n) is null;
            remoteInventory.IsEnabled = remote && Features.RemoteToolsDenied(this, n) is null;
            // The summary also applies to folders, which remote tools do not. Its header switches
            // to the folder text in that case.
            Show(remoteSummary, n is not null && (remote || n.IsFolder));
            // Relies on Show having just set remoteSummary.Visibility, so the order of these two
            // lines matters.
            Show(remoteSearch, remoteSummary.Visibility == Visibility.Visible);
            remoteSummary.Header = L.T(n is not null && n.IsFolder ? "main.tree.inventoryFolder" : "main.tree.inventoryClient");
            Show(whoIsConnected, s.WhoIsConnected);
            Show(shadow, s.Shadow);
            shadow.IsEnabled = s.ShadowEnabled;
            Show(agent, s.Agent);
            Show(stations, n is not null && Features.StationsDenied(this, n) is null);
            // Checks stations' visibility, which the previous line set, so the claim entry appears
            // only under a visible stations entry.
            Show(claimStation, stations.Visibility == Visibility.Visible && vm.ClaimStationCommand.CanExecute(null));
            Show(knowledge, n is not null && Features.KnowledgeDenied(this, n) is null);
            Show(sharedCredentials, vm.CredentialsMenuVisible);
            Show(toSharedCredential, vm.ConvertToSharedMenuVisible);
            Show(rotation, Features.RotationAvailableFor(this, n));
            // Import needs a folder whose ImportScope is a ConnectionNode that the current access
            // rights allow editing.
            Show(serverImport, n is not null && n.IsFolder
                && Features.ImportScope(this, n) is ConnectionNode scope
                && ((IMainHost)this).Access.CanEdit(scope));

            notes.IsEnabled = s.NotesEnabled;
            history.IsEnabled = s.HistoryEnabled;
            Show(favorite, s.Favorite);
            Show(copyLink, s.CopyLink);
            favorite.Header = s.FavoriteHeader;
            // Cleared on every open so the group entries added below do not pile up across
            // openings.
            favorite.Items.Clear();
            favorite.Icon = GlyphIcon(s.IsFavorite ? "\uE735" : "\uE734");
            // When already a favourite, the item has no children and its command toggles the
            // favourite off. Otherwise it becomes a submenu with no command of its own.
            if (s.IsFavorite)
            {
                favorite.Command = vm.ToggleFavoriteCommand;
            }
            else
            {
                // Přidání do oblíbených jde přes podnabídku, aby šlo uložit do kterékoli
                // skupiny; „bez skupiny" se vždy nabídne.
                favorite.Command = null;
                // A null parameter means no group. Each following entry passes its group key to
                // the same command.
                favorite.Items.Add(Item(L.T("main.favorites.noGroup"),
                    vm.AddFavoriteToGroupCommand, parameter: null));
                foreach (var (key, name) in vm.FavoriteGroupChoices())
                    favorite.Items.Add(Item(MenuText(name),
                        vm.AddFavoriteToGroupCommand, parameter: key));
                favorite.Items.Add(new Separator());
                favorite.Items.Add(Item(L.T("main.favorites.newGroupMenu"),
                    vm.AddFavoriteToNewGroupCommand));
            }
            addClient.IsEnabled = s.AddClientEnabled;
            addConn.IsEnabled = addFolder.IsEnabled = s.AddInsideEnabled;
            duplicate.IsEnabled = s.DuplicateEnabled;
            rename.IsEnabled = s.RenameEnabled;
            delete.IsEnabled = s.DeleteEnabled;
            iconColor.IsEnabled = s.IconColorEnabled;
            // Cleared before Show so a stale group list never shows, even when the groups item is
            // hidden.
            groups.Items.Clear();
            Show(groups, s.Groups);
            // FillGroupMenu gets the node only when it is non-null and groups are allowed.
            if (s.Groups && n is not null) Features.FillGroupMenu(groups, n, this);
            Show(makeClient, s.MakeClient);
            makeClient.IsEnabled = s.MakeClientEnabled;
            Show(applySettings, s.ApplySettings);
            applySettings.IsEnabled = s.ApplySettingsEnabled;
            applyClient.IsEnabled = s.ApplyClientEnabled;
            Show(treeLayout, vm.CanOpenTreeLayout);
            statusIcons.IsChecked = vm.TreeStatusIcons;

            // Každá podnabídka upraví své oddělovače, nadřazená položka se pak ukáže
            // jen tehdy, když je v ní něco vidět.
            foreach (var sub in new[] { tunnelMenu, remoteMenu, clientMenu, moreMenu })
                TidyMenu(sub.Items);
            // The tunnel submenu needs both the state flag and a visible child. The other submenus
            // depend only on having a visible child.
            Show(tunnelMenu, (s.Tunnel || s.TunnelEdit) && HasVisibleItem(tunnelMenu));
            Show(remoteMenu, HasVisibleItem(remoteMenu));
            Show(clientMenu, HasVisibleItem(clientMenu));
            Show(moreMenu, HasVisibleItem(moreMenu));
            // The top level is tidied last, because the submenu visibility decided just above
            // changes which top-level separators have content around them.
            TidyMenu(_treeMenu.Items);
        };
    }

    /// <summary>Je v nabídce aspoň jedna viditelná položka?</summary>
    private static bool HasVisibleItem(MenuItem menu) => menu.Items.OfType<MenuItem>()
        .Any(i => i.Visibility == Visibility.Visible);

    /// <summary>Skryje dvojité a přebytečné oddělovače: nechá jeden mezi skupinami, žádný
    /// na začátku ani na konci.</summary>
    private static void TidyMenu(System.Windows.Controls.ItemCollection items)
    {
        // open holds the first separator met after visible content; content records whether any
        // visible item has been seen yet.
        Separator? open = null;
        bool content = false;
        // Example: [A visible, sep1, B collapsed, sep2, C visible, sep3]. sep1 becomes open; B is
        // skipped; C shows sep1. sep3 becomes open but no item follows, so it stays collapsed. The
        // result is A | C.
        foreach (var item in items)
        {
            if (item is Separator sep)
            {
                // Every separator is collapsed first. Only one that is later followed by a visible
                // item is turned back on.
                sep.Visibility = Visibility.Collapsed;
                if (content && open is null) open = sep;
            }
            else if (item is UIElement el && el.Visibility == Visibility.Visible)
            {
                // Reveals at most one separator per gap, however many separators the hidden items
                // left in between.
                if (open is not null) open.Visibility = Visibility.Visible;
                open = null;
                content = true;
            }
        }
    }

    /// <summary>
    /// Builds the station context menu. It uses the Menu helper instead of Item, and one
    /// StationOpenCommand whose parameter picks desktop, chat, files or view.
    /// </summary>
    private void BuildStationMenu()
    {
        var vm = _vm;
        var connect = Menu(L.T("stations.manager.connect"), vm.StationOpenCommand, "desktop", "Enter", "\uE7F4");
        connect.FontWeight = FontWeights.SemiBold;
        var chat = Menu(L.T("stations.manager.chat"), vm.StationOpenCommand, "chat", null, "\uE8BD");
        var files = Menu(L.T("stations.window.files"), vm.StationOpenCommand, "files", null, "\uE8B7");
        var view = Menu(L.T("stations.window.viewOnly"), vm.StationOpenCommand, "view", null, "\uE890");
        var mode = new MenuItem { Header = L.T("stations.tree.modeMenu") };
        var consent = Menu(L.T("stations.manager.modeConsent"), vm.StationModeCommand, StationAccessMode.Consent);
        var unattended = Menu(L.T("stations.manager.modeUnattended"), vm.StationModeCommand, StationAccessMode.Unattended);
        mode.Items.Add(consent);
        mode.Items.Add(unattended);
        var rename = Menu(L.T("main.menu.rename"), vm.StationRenameCommand, null, "F2", null);
        var delete = Menu(L.T("main.menu.delete"), vm.StationDeleteCommand, null, "Del", "\uE74D");
        var manage = Menu(L.T("stations.panel.manage"), vm.StationManageCommand, null, null, "\uE713");
        foreach (var item in new object[] { connect, chat, files, view, new Separator(), mode, rename, delete, new Separator(), manage })
            _stationMenu.Items.Add(item);

        _stationMenu.Opened += (_, _) =>
        {
            var state = vm.GetStationMenuState();
            // With no state available, the menu is closed at once instead of showing stale
            // entries.
            if (state is null)
            {
                _stationMenu.IsOpen = false;
                return;
            }
            // The two mode entries act like a radio pair: at most one is checked, matching the
            // station's current mode.
            consent.IsChecked = state.Mode == StationAccessMode.Consent;
            unattended.IsChecked = state.Mode == StationAccessMode.Unattended;
            // Editing entries follow CanEdit and opening entries follow Enrolled; manage is never
            // disabled here.
            mode.IsEnabled = rename.IsEnabled = delete.IsEnabled = state.CanEdit;
            connect.IsEnabled = chat.IsEnabled = files.IsEnabled = view.IsEnabled = state.Enrolled;
        };
    }

    /// <summary>
    /// Invokes the burst set up by WizardsItem. It does nothing while the delegate is null, for
    /// example when motion is off and WizardsItem returned before assigning it.
    /// </summary>
    public void WandBurst() => _wandBurst?.Invoke();

    // Kouzelná hůlka — průhledné kreslené plátno: hůl se třemi hvězdami.
    private System.Windows.Controls.MenuItem WizardsItem()
    {
        // Not hit-testable, so pointer input passes through the drawing to the menu item that
        // hosts it.
        var canvas = new Canvas { Width = 20, Height = 18, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false };
        var wand = new Canvas { Width = 20, Height = 18 };
        // The pivot (3.5, 15.5) is the staff's start point, so the wand turns around its handle.
        var spin = new System.Windows.Media.RotateTransform(0, 3.5, 15.5);
        wand.RenderTransform = spin;
        var staff = new Line { X1 = 3.5, Y1 = 15.5, X2 = 12.5, Y2 = 6.5, StrokeThickness = 2.4,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // A resource reference lets the staff's stroke follow theme changes to that brush.
        staff.SetResourceReference(Shape.StrokeProperty, "TextFillColorPrimaryBrush");
        var yellow = System.Windows.Media.Color.FromRgb(0xF5, 0xB4, 0x00);
        // A short, thick segment ending at the staff's tip (12.5, 6.5), drawn in the shared
        // yellow.
        var wool = new Line { X1 = 10.6, Y1 = 8.4, X2 = 12.5, Y2 = 6.5, StrokeThickness = 2.8,
            StrokeStartLineCap = PenLineCap.Flat, StrokeEndLineCap = PenLineCap.Round,
            Stroke = Frozen(new System.Windows.Media.SolidColorBrush(yellow)) };
        wand.Children.Add(staff);
        wand.Children.Add(wool);
        canvas.Children.Add(wand);
        (System.Windows.Shapes.Path node, ScaleTransform scale, RotateTransform spin) Star(double cx, double cy, double r, System.Windows.Media.Color color)
            => new SparkleAnimation { canvas = canvas }.Star(cx, cy, r, color);
        // Each Star call builds a SparkleAnimation bound to the same canvas and returns the star's
        // path with its scale and rotate transforms.
        var stars = new[]
        {
            Star(15.2, 3.6, 3.6, yellow),
            Star(18.4, 9.6, 2.4, System.Windows.Media.Color.FromRgb(0x5A, 0xD1, 0xFF)),
            Star(8.6, 2.6, 2.1, System.Windows.Media.Color.FromRgb(0xFF, 0x7A, 0xD9)),
        };
        // A ShadowDepth of 0 gives a glow around the drawing rather than an offset shadow. Its
        // Opacity is what Run's hand argument animates.
        canvas.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = System.Windows.Media.Color.FromRgb(0xFF, 0xC4, 0x00), BlurRadius = 6,
            ShadowDepth = 0, Opacity = 0.35,
        };

        var item = new MenuItem
        {
            Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { canvas } },
            Tag = WizardsTag,
            Command = _vm.NewHubCommand,
            ToolTip = L.T("main.menu.wizardsTip"),
            Style = (Style)FindResource("TitleRightItem"),
        };
        // The header holds only a drawing, so an automation name supplies the accessible text.
        System.Windows.Automation.AutomationProperties.SetName(item, L.T("main.menu.wizardsName"));
        // When motion is off, the item is returned with no animation handlers, and _wandBurst is
        // not assigned by this call.
        if (!Motion.Enabled) return item;

        // calm and eager are the idle paces in seconds for the resting and hovered reels; Pace
        // turns them into 0 when motion is off.
        double calm = Pace(6.0), eager = Pace(1.3);
        bool hovering = false;
        // The timer, reel and hover flag are shared by all the handlers below; each handler stops
        // and disposes the old reel before replacing it.
        System.Windows.Threading.DispatcherTimer? showTimer = null;
        Motion.Reel? reel = null;

        // Animates the wand's rotation angle. If hand is given, it also fades the glow opacity
        // toward that value over 1.5 times the duration.
        void Run(double from, double to, int ms, System.Windows.Media.Animation.IEasingFunction? ease,
            double? hand = null, Action? done = null)
        {
            var anim = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = from, To = to,
                Duration = TimeSpan.FromMilliseconds(ms),
                EasingFunction = ease,
                FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop,
            };
            // FillBehavior.Stop makes the angle drop back to its base value when the animation
            // ends, so callbacks that need the end value set it themselves.
            if (done is not null) anim.Completed += (_, _) => done();
            wand.RenderTransform.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, anim);
            // This animation has no From and keeps the default fill, so it starts from the current
            // opacity and holds the target. Example: ms 200 and hand 0.55 fade to 0.55 over 300
            // ms.
            if (hand is { } h) canvas.Effect.BeginAnimation(
                System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation
                { To = h, Duration = TimeSpan.FromMilliseconds(ms * 1.5) });
        }
        // Turns the wand through three full turns in 450 ms steps. Each step starts the next one
        // from its Completed callback.
        void Settle(System.Windows.Media.Animation.IEasingFunction ease)
        {
            int n = 1;
            void Step()
            {
                // Integer division makes the glow target 0.58 for n 1 and 2, and 0.98 for n 3.
                Run(spin.Angle, n * 360.0, 450, ease,
                    hand: 0.18 + 0.40 * ((n + 1) / 2),
                    done: () => { spin.Angle = n * 360.0; if (++n <= 3) Step(); });
            }
            // The idle reel is stopped first so it does not fight the stepped spin.
            reel?.Stop(); reel?.Dispose(); reel = null;
            Step();
        }

        // The calm reel starts only when calm motion is enabled and the pointer is not already
        // over the item.
        item.Loaded += (_, _) => { if (calm > 0 && !hovering)
            reel = new Motion.Reel(wand, spin, () => 4, () => calm); };
        // Stops the reel and the timer so nothing keeps animating or ticking once the item leaves
        // the tree.
        item.Unloaded += (_, _) =>
        {
            reel?.Stop(); reel?.Dispose(); reel = null;
            showTimer?.Stop(); showTimer = null;
        };
        // Hovering replaces the calm reel. The wand tilts to 12 degrees with a brighter glow, then
        // eases back over 2 s while an eager reel and a sparkle timer take over.
        item.MouseEnter += (_, _) => { hovering = true;
            reel?.Stop(); reel?.Dispose(); reel = null;
            Run(spin.Angle, spin.Angle + 360, 760, EasingFunctions.Out);
            // Both Run calls animate the same angle property, and the later BeginAnimation
            // replaces the earlier one.
            Run(0, 12, 200, EasingFunctions.Out, hand: 0.55, done: () =>
            {
                Run(12, 0, 2000, EasingFunctions.InOut, hand: 0.18);
                reel?.Stop(); reel?.Dispose();
                reel = new Motion.Reel(wand, spin, () => 4, () => eager);
                showTimer?.Stop();
                // Ticks about every 0.7 s plus a random span of up to 0.1, as passed to
                // RandomSpan, and each tick asks the current reel to spark.
                showTimer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromSeconds(0.7) + Motion.RandomSpan(0.1) };
                showTimer.Tick += (_, _) => reel?.Spark(); showTimer.Start(); }); };
        item.MouseLeave += (_, _) => { hovering = false;
            // A short tilt to 15 degrees and back on leaving. The eager reel and showTimer are
            // stopped here and the calm reel takes over again.
            showTimer?.Stop(); showTimer = null;
            reel?.Stop(); reel?.Dispose(); reel = null;
            // The calm reel is restarted only while the item is still loaded; after Unloaded it
            // stays stopped.
            if (calm > 0 && item.IsLoaded) reel = new Motion.Reel(wand, spin, () => 4, () => calm);
            Run(0, 15, 150, EasingFunctions.Out, hand: 0.5, done: () =>
            { Run(15, 0, 400, EasingFunctions.Out, hand: 0.18); }); };
        // The burst resets the angle to 0 and runs the three-turn Settle. It does not restart the
        // idle reel afterwards.
        _wandBurst = () =>
        {
            reel?.Stop(); reel?.Dispose(); reel = null;
            spin.Angle = 0;
            Settle(EasingFunctions.Out);
        };
        return item;
    }

    /// <summary>
    /// Freezing makes the brush read-only, so WPF can share it without change tracking; the same
    /// instance is returned for inline use.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(System.Windows.Media.Brush brush)
    { brush.Freeze(); return brush; }

    /// <summary>Idle pacing of the title-bar animations in seconds; 0 (no idle motion) while
    /// the system asks for no animation.</summary>
    private static double Pace(double seconds) => Motion.Enabled ? seconds : 0;

    /// <summary>
    /// Shared easing instances reused by every Run call. Out reuses Motion.Decelerate; InOut is a
    /// cubic ease in both directions.
    /// </summary>
    private static class EasingFunctions
    {
        public static readonly System.Windows.Media.Animation.IEasingFunction Out = Motion.Decelerate;
        public static readonly System.Windows.Media.Animation.IEasingFunction InOut =
            new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
    }
}
