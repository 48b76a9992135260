/*
 * Builds the main window's menu bar once, in code, from the main view model, and adds the
 * window-level keyboard bindings that go with it. Flags read at build time (API mode, shared
 * admin, wizards, shared mode, admin user) decide which items exist at all. Items whose state can
 * change while the window is open get a SubmenuOpened handler on their parent, which resets
 * visibility, check marks or header text each time that submenu opens. Top-level menus are added
 * to MainMenu in a fixed order, and the right-side menu, the Ctrl+F binding and the title fitting
 * are set up after them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Calendar;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Main;
using RDPConnManager.Wpf.Views.Tunnels;
using ThemeService = RDPConnManager.Wpf.Services.ThemeService;

namespace RDPConnManager.Wpf.Views;

// Construcción de la barra de menú principal (Archivo/Conexión/Clientes/Asistentes/
// Sesión/Herramientas/Informes/Vista/Administración/Ayuda). Los ítems que dependen
// del rol, del modo servidor o de la versión del servidor se muestran u ocultan
// al abrir cada submenú.
public partial class MainWindow {
    /// <summary>
    /// Builds every top-level menu and appends it to MainMenu. Items that depend on flags read here
    /// are either added or left out, so a later change to those flags is not reflected until the
    /// menu is built again.
    /// </summary>
    private void BuildMenu() {
        // The view model and the two flags are read once into locals, and the lambdas below
        // capture these locals.
        MainViewModel vm = _vm;
        bool isSharedAdmin = vm.IsSharedAdmin;
        bool isApi = vm.IsApi;

        var file = new MenuItem { Header = L.T("main.menu.file"), Name = MenuFile };
        // Item takes the header, the command, the command parameter, a shortcut label and an icon
        // glyph, and any of the last three may be null.
        file.Items.Add(Item(L.T("main.menu.switchDatabase"), vm.SwitchDatabaseCommand, null, null, null));
        // All three import entries share ImportCommand, and the string parameter tells the command
        // which format to import.
        var import = new MenuItem { Header = L.T("main.menu.import") };
        import.Items.Add(Item(L.T("main.menu.importMremoteng"), vm.ImportCommand, "mremoteng", null, null));
        import.Items.Add(Item(L.T("main.menu.importRdcman"), vm.ImportCommand, "rdcman", null, null));
        import.Items.Add(Item(L.T("main.menu.importRdp"), vm.ImportCommand, "rdp", null, null));
        file.Items.Add(import);
        file.Items.Add(Item(L.T("main.menu.reload"), vm.ReloadCommand, null, "F5", "\uE72C"));
        file.Items.Add(new Separator());
        file.Items.Add(Item(L.T("main.menu.settings"), vm.SettingsCommand, null, null, "\uE713"));
        file.Items.Add(Item(L.T("main.menu.registerLinks"), vm.RegisterLinksCommand, null, null, null));
        file.Items.Add(new Separator());
        file.Items.Add(Item(L.T("main.menu.exit"), vm.ExitCommand, null, "Alt+F4", null));

        var connection = new MenuItem { Header = L.T("main.menu.connection"), Name = MenuConnection };
        connection.Items.Add(Item(L.T("main.menu.connect"), vm.ConnectCommand, null, "Enter", "\uE768"));
        connection.Items.Add(Item(L.T("main.menu.connectExternal"), vm.ConnectExternalCommand, null, "Shift+Enter", null));
        connection.Items.Add(Item(L.T("main.menu.quickConnect"), vm.QuickConnectCommand, null, "Ctrl+P", "\uE721"));
        // The connect-by-code entry is added only in API mode, so outside API mode the Connection
        // menu has no such item.
        if (isApi) {
            connection.Items.Add(Item(L.T("stations.adhoc.menu"), vm.ConnectByCodeCommand, null, "Ctrl+Shift+O", "\uE7F8"));
        }
        connection.Items.Add(new Separator());
        // Both entries use AddNodeCommand, and the NodeKind parameter chooses between a connection
        // and a folder.
        connection.Items.Add(Item(L.T("main.menu.newConnection"), vm.AddNodeCommand, NodeKind.Connection, "Ctrl+N", "\uE710"));
        connection.Items.Add(Item(L.T("main.menu.newFolder"), vm.AddNodeCommand, NodeKind.Folder, "Ctrl+Shift+N", "\uE8F4"));
        connection.Items.Add(new Separator());
        connection.Items.Add(Item(L.T("main.tree.edit"), vm.EditNodeCommand, null, "F4", "\uE70F"));
        connection.Items.Add(Item(L.T("main.menu.rename"), vm.RenameCommand, null, "F2", "\uE8AC"));
        connection.Items.Add(Item(L.T("main.menu.duplicate"), vm.DuplicateCommand, null, "Ctrl+D", "\uE8C8"));
        connection.Items.Add(Item(L.T("main.menu.delete"), vm.DeleteCommand, null, "Del", "\uE74D"));
        connection.Items.Add(Item(L.T("main.menu.notes"), vm.ShowNotesCommand, null, "Ctrl+M", "\uE70B"));
        connection.Items.Add(Item(L.T("main.menu.history"), vm.ShowHistoryCommand, null, "Ctrl+H", "\uE81C"));
        // The tree layout item is always added, but it is shown only when CanOpenTreeLayout is
        // true at the moment the Connection menu opens.
        MenuItem treeLayout = Item(L.T("main.layout.menu"), vm.TreeLayoutCommand, null, null, "\uE8A9");
        connection.SubmenuOpened += (_, _) => {
            treeLayout.Visibility = vm.CanOpenTreeLayout ? Visibility.Visible : Visibility.Collapsed;
        };
        connection.Items.Add(treeLayout);

        // Stays null when wizards cannot be used, and the null check before adding to MainMenu
        // then skips the whole Wizards menu.
        MenuItem wizards = null;
        if (vm.CanUseWizards) {
            wizards = new MenuItem { Header = L.T("wizards.main.menuWizards"), Name = MenuWizards };
            wizards.Items.Add(Item(L.T("wizards.main.menuHub"), vm.NewHubCommand, null, "Ctrl+Alt+N", "\uE710"));
            wizards.Items.Add(new Separator());
            wizards.Items.Add(Item(L.T("wizards.main.menuClient"), vm.NewClientWizardCommand, null, null, "\uE731"));
            wizards.Items.Add(Item(L.T("wizards.main.menuConnection"), vm.NewConnectionWizardCommand, null, null, "\uE7F4"));
            // The user and offboarding wizards are added only in shared mode, and the tunnel,
            // station and gateway wizards only in API mode, so one build may include both groups,
            // either one, or neither.
            if (vm.IsShared) {
                wizards.Items.Add(Item(L.T("wizards.main.menuUser"), vm.NewUserWizardCommand, null, null, "\uE77B"));
                wizards.Items.Add(Item(L.T("wizards.main.menuOffboard"), vm.OffboardWizardCommand, null, null, "\uE8F8"));
            }
            if (isApi) {
                wizards.Items.Add(Item(L.T("wizards.main.menuTunnel"), vm.OpenFeatureForSelectedCommand, "wizards.tunnel", null, "\uE968"));
                wizards.Items.Add(Item(L.T("wizards.main.menuStation"), vm.OpenFeatureForSelectedCommand, "wizards.station", null, "\uE7F8"));
                wizards.Items.Add(Item(L.T("wizards.main.menuGateway"), vm.OpenFeatureCommand, "wizards.gateway", null, "\uE71B"));
            }
        }

        var clients = new MenuItem { Header = L.T("main.menu.clients"), Name = MenuClients };
        clients.Items.Add(Item(L.T("main.menu.newClient"), vm.AddNodeCommand, NodeKind.Client, "Ctrl+Alt+K", "\uE731"));
        clients.Items.Add(Item(L.T("main.menu.clientCard"), vm.OpenClientCardCommand, null, "Ctrl+L", "\uE779"));
        clients.Items.Add(new Separator());
        clients.Items.Add(Item(L.T("main.menu.sharedCredentials"), vm.ManageCredentialsCommand, null, null, "\uE8D7"));
        if (isApi) {
            clients.Items.Add(Item(L.T("stations.menu.stations"), vm.OpenFeatureForSelectedCommand, "stations.manager", null, "\uE7F8"));
        }
        // Client networks needs API mode and a true result from ClientNetActions.Available for
        // this window. Both are checked only at build time.
        if (isApi && ClientNetActions.Available(this)) {
            clients.Items.Add(Item(L.T("main.menu.clientNetworks"), vm.OpenFeatureCommand, "vpn.clientnet", null, "\uE968"));
        }
        clients.Items.Add(Item(L.T("main.menu.serverImport"), vm.OpenFeatureForSelectedCommand, "import.servers", null, "\uE8B5"));
        // Request access appears only for API users who are not admins, with its own separator
        // above it.
        if (isApi && !vm.IsAdminUser) {
            clients.Items.Add(new Separator());
            clients.Items.Add(Item(L.T("main.menu.requestAccess"), vm.OpenFeatureCommand, "admin.access-grants", null, "\uE72E"));
        }

        var session = new MenuItem { Header = L.T("main.menu.session"), Name = MenuSession };
        session.Items.Add(Item(L.T("main.menu.fullScreen"), vm.FullScreenCommand, null, "F11", "\uE740"));
        // Kept in a local so the Session menu's opening handler can switch this one item between
        // record and stop-recording.
        MenuItem recordItem = Item(L.T("main.menu.record"), vm.ToggleRecordingCommand, null, "Ctrl+Shift+F9", "\uE7C8");
        session.SubmenuOpened += (_, _) => {
            // Reads the current session's recording state on each opening. When true, the header
            // and glyph change to the stop variant. When false, they go back to the record text
            // and glyph, so the item tracks the state in both directions.
            bool recording = vm.CurrentSessionMenuState.Recording;
            recordItem.Header = L.T(recording ? "main.menu.stopRecording" : "main.menu.record");
            recordItem.Icon = GlyphIcon(recording ? "\uE73B" : "\uE7C8");
        };
        session.Items.Add(recordItem);
        if (isApi) {
            session.Items.Add(Item(L.T("main.menu.shareSession"), vm.ShareSessionCommand, null, null, "\uE72D"));
            session.Items.Add(Item(L.T("main.menu.joinShare"), vm.JoinShareCommand, null, null, "\uE7B3"));
        }
        session.Items.Add(new Separator());
        session.Items.Add(Item(L.T("main.menu.reconnect"), vm.ReconnectCommand, null, null, "\uE72C"));
        session.Items.Add(Item(L.T("main.menu.disconnect"), vm.DisconnectCommand, null, null, null));
        session.Items.Add(Item(L.T("main.menu.closeTab"), vm.CloseTabCommand, null, "Ctrl+W", null));
        session.Items.Add(Item(L.T("main.menu.closeAllSessions"), vm.CloseAllSessionsCommand, null, null, null));
        session.Items.Add(new Separator());
        session.Items.Add(Item(L.T("main.menu.monitor"), vm.MonitorCommand, null, "Ctrl+Shift+M", null));
        session.Items.Add(Item(L.T("main.menu.monitorAll"), vm.MonitorAllCommand, null, null, null));
        session.Items.Add(Item(L.T("main.menu.shadow"), vm.OpenFeatureForSelectedCommand, "reports.shadow", null, null));

        // Stays null outside API mode, and the whole Tools menu is then left out.
        MenuItem tools = null;
        if (isApi) {
            tools = new MenuItem { Header = L.T("main.menu.tools"), Name = MenuTools };
            tools.Items.Add(Item(L.T("main.menu.messages"), vm.OpenFeatureCommand, "help.messages", null, NodeVisuals.Glyph("mail", "\uE715")));
            tools.Items.Add(Item(L.T("main.menu.colleagues"), vm.OpenFeatureCommand, "help.team", null, "\uE716"));
            MenuItem calendarItem = Item(L.T("calendar.menu.open"), vm.OpenFeatureCommand, "calendar.window", "Ctrl+Shift+D", "\uE787");
            // Hidden from the start, so it stays hidden until the first opening handler runs. That
            // handler shows it only while CalendarService.IsOnNow is true.
            calendarItem.Visibility = Visibility.Collapsed;
            // Tools gets several SubmenuOpened handlers, one per conditional item. All of them run
            // on each opening, and each one sets only its own items.
            tools.SubmenuOpened += (_, _) => {
                calendarItem.Visibility = CalendarService.IsOnNow ? Visibility.Visible : Visibility.Collapsed;
            };
            tools.Items.Add(calendarItem);
            // The shortcut runs only while the calendar item would be shown.
            InputBindings.Add(new KeyBinding(new RelayCommand(() => vm.OpenFeatureCommand.Execute("calendar.window"), () => CalendarService.IsOnNow),
                Key.D, ModifierKeys.Control | ModifierKeys.Shift));
            MenuItem smsItem = Item(L.T("smsui.menu.open"), vm.OpenFeatureCommand, "sms.window", null, "\uE8BD");
            // The SMS item follows the same pattern as the calendar item. It starts collapsed and
            // is shown on each opening only when Features.SmsAvailableNow is true.
            smsItem.Visibility = Visibility.Collapsed;
            tools.SubmenuOpened += (_, _) => {
                smsItem.Visibility = Features.SmsAvailableNow ? Visibility.Visible : Visibility.Collapsed;
            };
            tools.Items.Add(smsItem);
            MenuItem certsItem = Item(L.T("certs.menu.certificates"), vm.OpenFeatureCommand, "registers.certificates", null, "\uEB95");
            MenuItem reviewsItem = Item(L.T("certs.menu.reviews"), vm.OpenFeatureCommand, "registers.reviews", null, "\uE9D5");
            // Certificates and reviews share one availability flag, so they are always shown or
            // hidden together.
            certsItem.Visibility = reviewsItem.Visibility = Visibility.Collapsed;
            tools.SubmenuOpened += (_, _) => {
                certsItem.Visibility = reviewsItem.Visibility = Features.RegistriesAvailableNow ? Visibility.Visible : Visibility.Collapsed;
                // A pending count above zero gives the formatted header with that count. For
                // example, 3 pending reviews fill "count" with 3. A count of zero gives the plain
                // reviews text.
                reviewsItem.Header = Features.MyPendingReviews > 0
                    ? L.F("certs.menu.reviewsPending", new (string, object)[] { ("count", Features.MyPendingReviews) })
                    : L.T("certs.menu.reviews");
            };
            tools.Items.Add(certsItem);
            tools.Items.Add(reviewsItem);
            tools.Items.Add(new Separator());
            tools.Items.Add(Item(L.T("main.menu.vpnPanel"), vm.VpnPanelCommand, null, "Ctrl+Shift+V", NodeVisuals.Glyph("network", "\uE968")));
            tools.Items.Add(Item(L.T("main.menu.authenticator"), vm.AuthenticatorCommand, null, "Ctrl+Shift+A", NodeVisuals.Glyph("shield", "\uE72E")));
        }

        var view = new MenuItem { Header = L.T("main.menu.view"), Name = MenuView };
        var theme = new MenuItem { Header = L.T("main.menu.theme") };
        // Each theme entry stores its key both as the command parameter and in Tag, and the Tag is
        // what the opening handler compares against.
        foreach (var (key, label) in new[] {
                     ("System", L.T("main.menu.themeSystem")),
                     ("Light", L.T("main.menu.themeLight")),
                     ("Dark", L.T("main.menu.themeDark")) }) {
            theme.Items.Add(new MenuItem {
                Header = label,
                IsCheckable = true,
                Command = vm.SetThemeCommand,
                CommandParameter = key,
                Tag = key
            });
        }
        // On each opening, an entry is checked only if its Tag equals ThemeService.Theme. With a
        // theme name outside the three keys, no entry is checked. This also corrects any check
        // mark the checkable item toggled by itself when it was clicked.
        theme.SubmenuOpened += (_, _) => {
            foreach (MenuItem item in theme.Items.OfType<MenuItem>()) {
                item.IsChecked = ThemeService.Theme == item.Tag as string;
            }
        };
        view.Items.Add(Item(L.T("main.menu.searchEverywhere"), vm.CommandPaletteCommand, null, "Ctrl+E / Ctrl+K", "\uE721"));
        view.Items.Add(new Separator());
        view.Items.Add(theme);

        var accent = new MenuItem { Header = L.T("main.menu.accent") };
        // Two accent entries, whose order the index-based opening handler below depends on.
        foreach (var (key, label) in new[] {
                     ("galtevik", L.T("main.menu.accentGaltevik")),
                     ("system", L.T("main.menu.themeSystem")) }) {
            accent.Items.Add(new MenuItem {
                Header = label,
                IsCheckable = true,
                Command = vm.SetAccentCommand,
                CommandParameter = key
            });
        }
        // The accent submenu has exactly two items, in the order added above, and the indexes rely
        // on that order; any accent other than "galtevik" checks the second item, so exactly one
        // item is checked at a time.
        accent.SubmenuOpened += (_, _) => {
            ((MenuItem)accent.Items[0]).IsChecked = ThemeService.Accent == "galtevik";
            ((MenuItem)accent.Items[1]).IsChecked = ThemeService.Accent != "galtevik";
        };
        view.Items.Add(accent);
        // Check builds a checkable item from a header and a setting key string, here
        // "AlwaysOnTop".
        view.Items.Add(Check(L.T("main.menu.alwaysOnTop"), "AlwaysOnTop"));
        var detailsPanel = new MenuItem {
            Header = L.T("main.menu.detailsUnderTree"),
            IsCheckable = true,
            Command = vm.ToggleDetailsUnderTreeCommand
        };
        // Syncs the check mark from vm.DetailsUnderTree on each opening, because clicking the
        // checkable item toggles it before the command runs.
        view.SubmenuOpened += (_, _) => {
            detailsPanel.IsChecked = vm.DetailsUnderTree;
        };
        view.Items.Add(detailsPanel);
        view.Items.Add(Check(L.T("remote.treeIcons.menu"), "TreeStatusIcons"));
        view.Items.Add(SidebarViewMenu());
        view.Items.Add(Item(L.T("main.tree.expandAll"), vm.ExpandAllCommand, null, "Ctrl+Shift++", "\uE70D"));
        view.Items.Add(Item(L.T("main.tree.collapseAll"), vm.CollapseAllCommand, null, "Ctrl+Shift+−", "\uE70E"));
        view.Items.Add(Item(L.T("main.menu.showHome"), vm.ShowHomeCommand, null, "Ctrl+Home", "\uE80F"));
        // The show-all entry exists only for shared admins.
        if (isSharedAdmin) {
            var showAll = new MenuItem {
                Header = L.T("main.menu.showAllAdmin"),
                IsCheckable = true,
                Command = vm.ToggleShowAllCommand
            };
            view.SubmenuOpened += (_, _) => {
                // With no assigned groups, the item is forced checked and its header switches to
                // the no-groups text. For example, Assigned.Count = 0 gives a checked "no groups"
                // entry whatever AdminShowAll holds.
                bool hasGroups = vm.Access.Assigned.Count > 0;
                showAll.IsChecked = vm.AdminShowAll || !hasGroups;
                showAll.Header = L.T(hasGroups ? "main.menu.showAllAdmin" : "main.menu.showAllNoGroups");
            };
            view.Items.Add(new Separator());
            view.Items.Add(showAll);
        }

        // Top-level order comes from these Add calls, not from build order. View is built before
        // Reports but added after it, and Wizards and Tools are skipped when null.
        MainMenu.Items.Add(file);
        MainMenu.Items.Add(connection);
        MainMenu.Items.Add(clients);
        if (wizards != null) {
            MainMenu.Items.Add(wizards);
        }
        MainMenu.Items.Add(session);
        if (tools != null) {
            MainMenu.Items.Add(tools);
        }

        var reports = new MenuItem { Header = L.T("main.menu.reports"), Name = MenuReports };
        if (isApi) {
            MenuItem reportCenter = Item(L.T("main.menu.reportCenter"), vm.OpenFeatureCommand, "reports.center", "Ctrl+Shift+Y", "\uE9D2");
            reportCenter.FontWeight = FontWeights.SemiBold;
            reports.Items.Add(reportCenter);
            // In API mode, Ctrl+Shift+Y is bound at window level to OpenFeatureCommand with
            // "reports.center", so the report center opens without going through the menu.
            InputBindings.Add(new KeyBinding(vm.OpenFeatureCommand, Key.Y, ModifierKeys.Control | ModifierKeys.Shift) { CommandParameter = "reports.center" });
            // Each built-in report opens the report center with its own report id. The foreach
            // variable is a fresh copy on each pass, so each RelayCommand keeps its own id.
            foreach (var (title, reportId, glyph) in new[] {
                         (L.T("main.menu.reportWorkByClient"), "builtin.work.clients", "\uE823"),
                         (L.T("main.menu.reportTunnelAvailability"), "builtin.tunnels.availability", "\uE968"),
                         (L.T("main.menu.reportTunnelProblems"), "builtin.tunnels.problems", "\uE7BA"),
                         (L.T("main.menu.reportDeadlines"), "builtin.clients.deadlines", "\uE787"),
                         (L.T("main.menu.reportBudgets"), "builtin.work.budgets", "\uE9D2") }) {
                reports.Items.Add(Item(title, new RelayCommand(() => vm.OpenFeatureWith("reports.center", reportId), null), null, null, glyph));
            }
            // Billing is added only when the user is also a shared admin, inside the API-only
            // block.
            if (isSharedAdmin) {
                reports.Items.Add(Item(L.T("main.menu.billing"), vm.OpenFeatureCommand, "reports.billing", null, "\uE8EF"));
            }
            reports.Items.Add(new Separator());
        }
        reports.Items.Add(Item(L.T("main.menu.workReport"), vm.OpenFeatureCommand, "reports.work", "Ctrl+Shift+R", null));
        reports.Items.Add(Item(L.T("main.menu.recordings"), vm.OpenFeatureCommand, "reports.recordings", "Ctrl+Shift+W", null));
        reports.Items.Add(Item(L.T("main.menu.expiring"), vm.ExpiringCommand, null, "Ctrl+Shift+T", null));
        MainMenu.Items.Add(reports);
        MainMenu.Items.Add(view);

        // The Administration menu is built only for shared admins, between View and Help.
        if (isSharedAdmin) {
            var admin = new MenuItem { Header = L.T("main.menu.admin"), Name = MenuAdmin };
            MenuItem managerPanel = Item(L.T("main.menu.managerPanel"), vm.ManagerCommand, null, null, "\uECA5");
            managerPanel.FontWeight = FontWeights.SemiBold;
            admin.Items.Add(managerPanel);
            admin.Items.Add(new Separator());
            admin.Items.Add(Item(L.T("main.menu.users"), vm.UsersCommand, null, "Ctrl+Shift+U", "\uE77B"));
            admin.Items.Add(Item(L.T("main.menu.groups"), vm.GroupsCommand, null, "Ctrl+Shift+G", "\uE902"));
            admin.Items.Add(Item(L.T("main.palette.cmd.audit.title"), vm.AuditCommand, null, "Ctrl+Shift+E", "\uE81C"));
            if (isApi) {
                // The teams item opens the manager feature with "teams" as its argument.
                MenuItem teams = Item(L.T("main.menu.teams"), new RelayCommand(() => vm.OpenFeatureWith("admin.manager", "teams"), null), null, null, "\uE716");
                admin.SubmenuOpened += (_, _) => {
                    // Shown only when Versions.ServerSupportsTeams accepts the last reported
                    // server version. The null-conditional chain passes null when there is no API
                    // or no server info yet.
                    teams.Visibility = Versions.ServerSupportsTeams(vm.Api?.LastInfo?.Version) ? Visibility.Visible : Visibility.Collapsed;
                };
                admin.Items.Add(teams);
                admin.Items.Add(Item(L.T("main.menu.accessGrants"), vm.OpenFeatureCommand, "admin.access-grants", null, "\uE72E"));
            }
            admin.Items.Add(Item(L.T("main.menu.globalCredentials"), vm.ManageGlobalCredentialsCommand, null, null, "\uE8D7"));
            if (isApi) {
                // The literal ellipsis is appended to the translated title at build time.
                MenuItem rotationOverview = Item(L.T("rotation.ui.overview.title") + "…", vm.OpenFeatureCommand, "rotation.overview", null, "\uE72C");
                admin.SubmenuOpened += (_, _) => {
                    // Uses the same version check pattern as teams, but through ServerSupports62.
                    // Admin has two opening handlers, and each sets the visibility of only its own
                    // item.
                    rotationOverview.Visibility = Versions.ServerSupports62(vm.Api?.LastInfo?.Version) ? Visibility.Visible : Visibility.Collapsed;
                };
                admin.Items.Add(rotationOverview);
            }
            admin.Items.Add(new Separator());
            if (isApi) {
                admin.Items.Add(Item(L.T("main.menu.serverSettings"), vm.ServerSettingsCommand, null, null, "\uE713"));
                // The AI settings entry opens the help settings feature with "ai" as its argument,
                // and it also gets a literal ellipsis.
                admin.Items.Add(Item(L.T("ui.settings.ai.nav") + "…", new RelayCommand(() => vm.OpenFeatureWith("help.settings", "ai"), null), null, null, "\uE945"));
            }
            admin.Items.Add(Item(L.T("main.menu.diagnostics"), vm.OpenFeatureCommand, "admin.diagnostics", null, "\uE9D9"));
            MainMenu.Items.Add(admin);
        }

        var help = new MenuItem { Header = L.T("main.menu.help"), Name = MenuHelp };
        help.Items.Add(Item(L.T("main.menu.manual"), vm.ManualCommand, null, "F1", "\uE897"));
        if (isApi) {
            help.Items.Add(Item(L.T("main.menu.checkUpdate"), vm.CheckUpdateCommand, null, null, null));
        }
        help.Items.Add(Item(L.T("main.menu.tutorial"), vm.OpenFeatureCommand, "help.tutorial", null, "\uE7BE"));
        help.Items.Add(Item(L.T("main.menu.shortcuts"), vm.ShortcutsCommand, null, "Shift+F1", null));
        if (isApi) {
            MenuItem feedback = Item(L.T("main.menu.feedback"), vm.FeedbackCommand, null, "Ctrl+Shift+F1", null);
            // The feedback item gets its own Name, set from MenuHelpFeedback.
            feedback.Name = MenuHelpFeedback;
            help.Items.Add(feedback);
            help.Items.Add(Item(L.T("main.menu.downloadPage"), vm.OpenFeatureCommand, "help.download-page", null, "\uE896"));
        }
        help.Items.Add(Item(L.T("main.menu.about"), vm.OpenFeatureCommand, "help.about", null, "\uE946"));
        MainMenu.Items.Add(help);

        // Runs after every left-hand menu has been added to MainMenu.
        BuildRightMenu();

        // Ctrl+F: muestra la barra lateral y pone el foco en la búsqueda.
        InputBindings.Add(new KeyBinding(new RelayCommand(() => {
            // Ctrl+F first reveals the sidebar and then queues the focus call at Input priority.
            // Focus and SelectAll therefore run after the current key handling has returned,
            // rather than while the sidebar is still being revealed.
            RevealSidebar();
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => {
                SearchBox.Focus();
                SearchBox.SelectAll();
            }));
        }, null), Key.F, ModifierKeys.Control));

        // Runs last, once all menus and bindings are in place.
        InitTitleFit();
    }
}
