using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Admin;
using RDPConnManager.Wpf.ViewModels.Sms;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Admin;
using RDPConnManager.Wpf.Views.Calendar;
using RDPConnManager.Wpf.Views.Registers;
using RDPConnManager.Wpf.Views.Reports;
using RDPConnManager.Wpf.Views.Rotation;
using RDPConnManager.Wpf.Views.Sms;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Feature dispatch table: opening windows and running server actions,
/// registered by a string key.
/// </summary>
public static partial class Features
{
    /// <summary>Directory integration (Entra) page key of the manager window.</summary>
    public const string ManagerEntraPage = "entra";

    /// <summary>SMS admin page key of the manager window.</summary>
    public const string ManagerSmsPage = "sms";

    // --- Features.Calendar — the shared calendar window ---

    /// <summary>Opens (or focuses) the shared calendar window.</summary>
    public static void OpenCalendar(string? date)
    {
        // Without a calendar host the call does nothing, so callers get no window and no message.
        if (_calendarHost is not null)
            Open("calendar.window", new(_calendarHost, Argument: date));
    }

    /// <summary>
    /// Opens the calendar on the occurrence's day, then selects the
    /// occurrence and opens its edit dialog once the window is idle.
    /// </summary>
    public static void OpenCalendarEvent(CalendarOccurrence occurrence)
    {
        // The invariant culture keeps the date as yyyy-MM-dd under any user locale, e.g.
        // 2024-03-05 rather than localized digits or separators.
        OpenCalendar(occurrence.Start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // The selection is queued at ApplicationIdle so it runs after the window opened by
        // OpenCalendar has loaded its model; if the window is already closed by then, nothing
        // happens.
        _calendarWindow?.Dispatcher.BeginInvoke(new Action(() =>
        {
            var window = _calendarWindow;
            if (window is null) return; // closed in the meantime
            window.Model.Selected = occurrence;
            window.Model.OpenEvent(occurrence);
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Opens the calendar with a fresh event dialog. The dialog is deferred
    /// until the window is idle, the same as
    /// <see cref="OpenCalendarEvent"/>'s selection.
    /// </summary>
    public static void OpenCalendarNewEvent()
    {
        OpenCalendar(null);
        // Deferred like the selection in OpenCalendarEvent; the command is run only if it can
        // execute at idle time.
        _calendarWindow?.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_calendarWindow?.Model.NewEventCommand is { } add && add.CanExecute(null))
                add.Execute(null);
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    internal static System.Func<DateTime>? CalendarDemoClock;
    private static CalendarWindow? _calendarWindow;

    private static System.Windows.Threading.DispatcherTimer? _calendarTimer;
    private static int _calendarTicks;
    private static IMainHost? _calendarHost;

    // --- Registry — certificates & access reviews ---

    private static CertificatesWindow? _certificatesWindow;
    private static AccessReviewsWindow? _reviewsWindow;
    private static IMainHost? _registryHost;
    private static int _myPendingReviews;

    // --- Feature.Reports — monitor & reports ---

    private static MonitorWindow? _monitor;
    private static ReportsWindow? _reports;

    // --- Server status button + notes ---

    private static Button? _notesStatus;
    private static System.Windows.Threading.DispatcherTimer? _notesTimer;

    // --- Rotation — the password rotation overview window ---

    private static RotationOverviewWindow? _rotationOverview;
    private static Features.SmsSession? _sms;
    private static SmsWindow? _smsWindow;

    // --- Tunnel connectivity features ---

    private static VpnPanelWindow? _vpnPanel;
    private static ClientNetworksWindow? _clientNetworks;

    private static void WithApi(FeatureContext ctx, Action<ApiConnectionStore> show)
    {
        // Without an API connection the feature shows an info notice instead of running.
        if (ctx.Host.Api is { } api) show(api);
        else Dialogs.Info(ctx.Owner, L.T("admin.features.apiOnly"));
    }

    // --- Feature.ManageUsers / Feature.ManageGroups — admin ---

    /// <summary>
    /// Opens the Manager window — the tile grid of server administration
    /// pages. One window at a time: re-opening focuses the one that is up.
    /// </summary>
    private static void ShowManager(IMainHost host, string? page)
    {
        // Admins only.
        if (!host.IsAdmin) return;
        // Only one manager window exists; a requested page is navigated to in the open window
        // rather than being ignored.
        if (ManagerWindow.Current is { } open)
        {
            if (page is not null) open.Navigate(page);
            open.Activate();
            return;
        }
        var api = host.Api;
        var db = host.Db;
        var tree = host.Tree;
        var pages = new List<ManagerPage>();
        // Declared before the page list so the users and groups factories can capture it; it is
        // assigned only after every page is added.
        var opened = (ManagerWindow?)null;
        if (api is not null)
        {
            // Dashboard, services and log first, only against a server.
            pages.Add(new("dashboard", L.T("admin.manager.pages.dashboard.title"),
                L.T("admin.manager.pages.dashboard.description"), "\uECA5",
                ManagerWindow.Tiles.Blue, () => new DashboardPageViewModel(api)));
            pages.Add(new("services", L.T("admin.manager.pages.services.title"),
                L.T("admin.manager.pages.services.description"), "\uE9D9",
                ManagerWindow.Tiles.Teal, () => new ServicesPageViewModel(api)));
            pages.Add(new("logs", L.T("admin.manager.pages.logs.title"),
                L.T("admin.manager.pages.logs.description"), "\uE8FD",
                ManagerWindow.Tiles.Slate, () => new LogsPageViewModel(api)));
            // Server-dependent tiles are added only when the reported version supports them; a
            // missing LastInfo passes a null version to the check.
            if (Versions.ServerSupports62(api.LastInfo?.Version))
                pages.Add(new("ha", L.T("ha.page.title"),
                    L.T("ha.page.description"), "\uE7F4",
                    ManagerWindow.Tiles.Green, () => new HaPageViewModel(api)));
        }
        // The users and groups factories reuse the view models already held by the opened window,
        // so the tile and any other path into the page share one instance; a new one is made only
        // while opened is still null.
        pages.Add(new("users", L.T("admin.manager.pages.users.title"),
            L.T("admin.manager.pages.users.description"), "\uE716",
            ManagerWindow.Tiles.Blue, () => opened?.Users ?? new UsersPageViewModel(db)));
        pages.Add(new("groups", L.T("admin.manager.pages.groups.title"),
            L.T("admin.manager.pages.groups.description"), "\uE902",
            ManagerWindow.Tiles.Teal, () => opened?.Groups ?? new GroupsPageViewModel(db)));
        if (api is not null)
        {
            if (Versions.ServerSupportsTeams(api.LastInfo?.Version))
                pages.Add(new("teams", L.T("teams.page.title"),
                    L.T("teams.page.description"), "\uE7EE",
                    ManagerWindow.Tiles.Violet, () => new TeamsPageViewModel(api, tree)));
        }
        if (api is not null)
        {
            pages.Add(new("vpn", L.T("admin.manager.pages.vpn.title"),
                L.T("admin.manager.pages.vpn.description"), "\uE968",
                ManagerWindow.Tiles.Green, () => new VpnPageViewModel(api)));
            pages.Add(new("gateways", L.T("admin.manager.pages.gateways.title"),
                L.T("admin.manager.pages.gateways.description"), "\uE839",
                ManagerWindow.Tiles.Violet, () => new GatewaysPageViewModel(api)));
            pages.Add(new(ManagerSmsPage, L.T("smsui.admin.pageTitle"),
                L.T("smsui.admin.pageDescription"), "\uE8BD",
                ManagerWindow.Tiles.Green, () => new SmsPageViewModel(api)));
            // The Entra tile exists only against a server that supports it.
            if (Versions.ServerSupportsEntra(api.LastInfo?.Version))
                pages.Add(new(ManagerEntraPage, L.T("entraui.admin.title"),
                    L.T("entraui.admin.pageDescription"), "\uE77B",
                    ManagerWindow.Tiles.Blue, () => new EntraPageViewModel(api)));
            pages.Add(new("backups", L.T("admin.manager.pages.backups.title"),
                L.T("admin.manager.pages.backups.description"), "\uE74E",
                ManagerWindow.Tiles.Amber, () => new BackupsPageViewModel(api)));
        }
        pages.Add(new("passwords", L.T("admin.manager.pages.passwords.title"),
            L.T("admin.manager.pages.passwords.description"), "\uE8D7",
            ManagerWindow.Tiles.Amber, () => new PasswordsPageViewModel(db, tree)));
        pages.Add(new("recordings", L.T("admin.manager.pages.recordings.title"),
            L.T("admin.manager.pages.recordings.description"), "\uE714",
            ManagerWindow.Tiles.Red, () => new RecordingsPageViewModel(db, tree)));
        pages.Add(new("audit", L.T("admin.manager.pages.audit.title"),
            L.T("admin.manager.pages.audit.description"), "\uE81C",
            ManagerWindow.Tiles.Slate, () => new AuditPageViewModel(db)));
        if (api is not null)
            pages.Add(new("crowdsec", L.T("admin.manager.pages.crowdsec.title"),
                L.T("admin.manager.pages.crowdsec.description"), "\uEA18",
                ManagerWindow.Tiles.Red, () => new CrowdSecPageViewModel(api)));
        // Without an API the window works against the shared database, so the header names that
        // instead of a server host.
        string serverLine = api is null ? L.T("admin.manager.sharedDatabase")
            : L.F("admin.manager.serverLabel", ("host", api.ServerHost));
        // Current is set before Show so a second call while this window is up focuses it instead
        // of building another; the Closed handler clears it and reloads the main window from the
        // store, so data changed in the pages reaches the tree.
        opened = new(pages, serverLine, page) { Owner = WindowOwnership.Usable(host.Owner) };
        ManagerWindow.Current = opened;
        opened.Closed += (_, _) =>
        {
            host.ReloadFromStore();
            ManagerWindow.Current = null;
        };
        opened.Show();
    }

    /// <summary>
    /// Opens the server's directory integration page (Entra) in the
    /// manager window. Needs a connected server that supports it;
    /// otherwise a notice explains why.
    /// </summary>
    private static void OpenEntra(IMainHost host)
    {
        if (host.Api is not { } api)
        {
            Dialogs.Info(host.Owner, L.T("admin.features.apiOnly"));
            return;
        }
        if (!Versions.ServerSupportsEntra(api.LastInfo?.Version))
        {
            Dialogs.Info(host.Owner, L.F("entraui.feature.needsServer",
                ("min", Versions.EntraMinServerVersion.ToString(3)), ("server", api.LastInfo?.Version ?? "?")),
                L.T("entraui.admin.title"));
            return;
        }
        ShowManager(host, ManagerEntraPage);
    }

    /// <summary>
    /// The picker feed of the per-client SMS page: every folder of the
    /// tree, clients first, then by path.
    /// </summary>
    internal static IEnumerable<SmsInboxesViewModel.Choice> SmsClientChoices(NodeTree tree) =>
        tree.Nodes.Values.Where(n => n.IsFolder)
            .OrderByDescending(n => n.IsClient)
            .ThenBy(tree.PathOf, StringComparer.CurrentCultureIgnoreCase)
            .Select(n => new SmsInboxesViewModel.Choice(n.Id, tree.PathOf(n)))
            .ToList();

    internal static void OpenPasswordAge(IMainHost host, PasswordAge age)
    {
        // Node entries are selected in the tree; other entries open their client card only if the
        // client still exists.
        if (age.EntityType == "node")
            host.SelectInTree(age.EntityId);
        else if (age.ClientId is not null && host.Tree.Get(age.ClientId) is { } client)
            host.OpenClientCard(client);
    }

    private static void ShowGroups(IMainHost host, string? groupId = null)
    {
        var store = host.Db.Store;
        // The offline check comes first so a disconnected store shows a notice rather than an
        // exception.
        if (!store.IsOnline) { Dialogs.Info(host.Owner, L.T("admin.groups.menu.offline")); return; }
        // This call only probes whether the server supports groups; its result is discarded.
        try { store.GetGroups(); }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            Dialogs.Info(host.Owner, L.F("admin.groups.menu.serverTooOld", ("error", ex.Message)));
            return;
        }
        new GroupsWindow(host.Db, host.Tree, groupId) { Owner = WindowOwnership.ActiveWindow(host.Owner) }
            .ShowDialog();
        // Reloading after the dialog closes is needed because saved group changes can change
        // access across the tree.
        host.ReloadFromStore(); // big access changes on save — the tree must follow
        AdminState.LoadGroupHints(host);
    }

    private static void NewGroupWith(IMainHost host, ConnectionNode node)
    {
        string? name = Dialogs.Prompt(host.Owner, L.T("admin.groups.menu.newGroupTitle"),
            L.F("admin.groups.menu.newGroupPrompt", ("name", node.Name)), required: true, initial: node.Name);
        // A cancelled prompt returns null and creates nothing.
        if (name is null) return;
        var group = new AccessGroup { Name = name, NodeIds = [node.Id] };
        try
        {
            host.Db.Store.SaveGroup(group);
            if (host.Db.Store is not ApiConnectionStore) host.Db.Audit("group.save", node.Id, $"{group.Name}: nowa");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException)
        {
            Dialogs.Error(host.Owner, L.T("admin.groups.menu.createFailed"), ex);
            return;
        }
        // The new group's id is passed so the groups window opens with it selected.
        ShowGroups(host, group.Id);
    }

    private static void ShowWhoHasAccess(IMainHost host, ConnectionNode node)
    {
        var store = host.Db.Store;
        var tree = host.Tree;
        List<AppUser> users;
        List<AccessGroup> groups;
        try
        {
            users = store.GetUsers().Where(u => u.IsActive)
                .OrderBy(u => u.Login, StringComparer.CurrentCultureIgnoreCase).ToList();
            groups = store.GetGroups();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            Dialogs.Error(host.Owner, L.T("admin.groups.menu.loadFailed"), ex);
            return;
        }
        // The object and its ancestors: access is inherited downwards.
        HashSet<string> scope = new[] { node }.Concat(tree.Ancestors(node)).Select(n => n.Id).ToHashSet();
        List<(AppUser User, IReadOnlyList<(AccessVia Via, string Detail)> Reasons)> matches = [];
        foreach (var user in users)
        {
            List<(AccessVia, string)> reasons = [];
            // Group reasons count only groups the user belongs to that hold the node or one of
            // its ancestors.
            reasons.AddRange(groups.Where(g => g.UserIds.Contains(user.Id) && g.NodeIds.Any(scope.Contains))
                .Select(g => (AccessVia.Group, (string)L.F("admin.whoHasAccess.viaGroup", ("group", g.Name)))));
            HashSet<string> direct = store.GetUserNodes(user.Id);
            // A direct grant counts only if it is on the node or one of its ancestors; a granted
            // id missing from the tree is still listed with a placeholder text.
            reasons.AddRange(direct.Where(scope.Contains)
                .Select(id => (AccessVia.Direct, tree.Get(id) is { } n
                    ? tree.PathOf(n) : L.T("admin.whoHasAccess.viaDirectMissing"))));
            // Admins are always listed; the text differs depending on whether admin is their only
            // route to the node.
            if (user.Role == UserRole.Admin)
                reasons.Add((AccessVia.Admin, reasons.Count == 0
                    ? L.T("admin.whoHasAccess.viaAdminOnly") : L.T("admin.whoHasAccess.viaAdmin")));
            // Users with no reason at all are left out of the window.
            if (reasons.Count > 0) matches.Add((user, reasons));
        }
        var window = new WhoHasAccessWindow(node.Name, matches)
            { Owner = WindowOwnership.ActiveWindow(host.Owner) };
        window.ShowDialog();
        // The only exits are bridges to the management windows.
        if (window.Next == "groups") ShowGroups(host);
        else if (window.Next == "users") Open("admin.users", new(host));
    }

    /// <summary>
    /// The group membership of <paramref name="node"/> as a context menu body:
    /// a group holding the node shows it checked, a group holding one of its
    /// ancestors shows it checked and disabled; below them, the entries for a
    /// new group, who has access and group management.
    /// </summary>
    public static void FillGroupMenu(MenuItem menu, ConnectionNode node, IMainHost host)
    {
        menu.Items.Clear();
        IReadOnlyList<AccessGroup> groups;
        // Offline, the menu lists no groups but keeps the new group, access and management
        // entries.
        try { groups = host.Db.Store.IsOnline ? host.Db.Store.GetGroups() : []; }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
        {
            // The whole menu is hidden instead of showing an error inside a context menu.
            menu.Visibility = Visibility.Collapsed; // the server is too old — nothing to offer here
            return;
        }
        foreach (var group in groups)
        {
            bool direct = group.NodeIds.Contains(node.Id);
            // A group holding an ancestor shows as inherited and disabled, since removing the node
            // would not change its access.
            bool inherited = !direct && host.Tree.Ancestors(node).Any(a => group.NodeIds.Contains(a.Id));
            var item = new MenuItem
            {
                Header = inherited ? L.F("admin.groups.menu.viaParentItem", ("group", group.Name)) : group.Name,
                IsCheckable = false,
                IsChecked = direct || inherited,
                IsEnabled = !inherited,
                ToolTip = string.IsNullOrEmpty(group.Description) ? null : group.Description,
            };
            item.Click += (_, _) => ToggleGroup(host, group, node);
            menu.Items.Add(item);
        }
        if (groups.Count > 0) menu.Items.Add(new Separator());
        MenuItem(L.T("admin.groups.menu.newWith"), () => NewGroupWith(host, node));
        MenuItem(L.T("admin.groups.menu.whoHasAccess"), () => ShowWhoHasAccess(host, node));
        MenuItem(L.T("admin.groups.menu.manage"), () => ShowGroups(host));
        void MenuItem(string header, Action run)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
    }

    private static void ToggleGroup(IMainHost host, AccessGroup group, ConnectionNode node)
    {
        try
        {
            // The click toggles: Remove returning false means the node was not a member, so it is
            // added instead.
            if (!group.NodeIds.Remove(node.Id))
            {
                group.NodeIds.Add(node.Id);
                // Descendants are implied — one entry per subtree.
                foreach (var d in host.Tree.DescendantsAndSelf(node).Skip(1)) group.NodeIds.Remove(d.Id);
            }
            host.Db.Store.SaveGroup(group);
            // Audit is written locally only for a non-API store.
            if (host.Db.Store is not ApiConnectionStore)
                host.Db.Audit("group.save", node.Id, $"{group.Name}: elementów {group.NodeIds.Count}, członków {group.UserIds.Count}");
            AdminState.LoadGroupHints(host);
            // The status message is chosen from the saved state, so it reports whether the node
            // ended up added or removed.
            host.SetStatus(group.NodeIds.Contains(node.Id)
                ? L.N("admin.groups.menu.added", group.UserIds.Count, ("name", node.Name), ("group", group.Name))
                : L.F("admin.groups.menu.removed", ("name", node.Name), ("group", group.Name)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException)
        {
            Dialogs.Error(host.Owner, L.T("admin.groups.menu.changeFailed"), ex);
        }
    }

    /// <summary>
    /// The access grants window of the server. One window at a time; the
    /// grant status is refreshed once it closes.
    /// </summary>
    private static void ShowAccessGrants(IMainHost host)
    {
        if (host.Api is not { } api) return;
        // Only one grants window exists; if one is open it is focused and the grant status is not
        // refreshed.
        if (AccessGrantWindow.Current is { } open) { open.Activate(); return; }
        new AccessGrantWindow(api, host.IsAdmin) { Owner = WindowOwnership.ActiveWindow(host.Owner) }
            .ShowDialog();
        // Runs after ShowDialog returns, so the status reflects any changes made in the window.
        AdminState.UpdateGrantStatus(host);
    }

    /// <summary>
    /// The own feedback history. One window at a time; from inside it the
    /// feedback feature can be opened.
    /// </summary>
    private static void ShowFeedbackList(IMainHost host)
    {
        if (host.Api is not { } api) return;
        if (FeedbackListWindow.Current is { } open) { open.Activate(); return; }
        new FeedbackListWindow(api, host.IsAdmin, _ =>
        {
            Open("help.feedback", new(host));
            return true;
        }) { Owner = WindowOwnership.ActiveWindow(host.Owner) }.ShowDialog();
        // Opening the window is the mark-as-seen moment.
        host.Config.FeedbackSeenAt = DateTime.UtcNow.ToString("o");
        host.Config.Save();
    }
}
