/*
 * Adapts the main window's `IMainHost` to the dashboard's `IDashboardHost`. Properties pass host
 * state straight through, and `Actions` assembles the action bar, reusing start page actions
 * matched by label where it can. Navigation either calls the host directly or goes through
 * `Features.Open`, with a `FeatureContext` that carries the host, usually the selected tree node,
 * and an optional argument. The layout is kept in `Config.Dashboards` under a key made from the
 * store's profile and the lowercased login. `MessagesChanged` forwards its subscriptions to
 * whichever `MessengerService` is current.
 */
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>
/// Integracja ekranu startowego z głównym oknem aplikacji. Funkcje są
/// otwierane przez rejestr <see cref="Features"/> z kontekstem
/// <see cref="FeatureContext"/>.
/// </summary>
public sealed class MainDashboardHost : IDashboardHost
{
    private readonly IMainHost _host;

    public MainDashboardHost(IMainHost host)
    {
        _host = host;
    }

    public Window Owner => _host.Owner;
    public ApiConnectionStore? Api => _host.Api;
    public IConnectionStore Store => _host.Db.Store;
    public bool IsAdmin => _host.IsAdmin;

    /// <summary>
    /// Falls back to `DisplayAccount.UserName` when the database has no user, and this value also
    /// feeds the layout key.
    /// </summary>
    public string UserLogin => _host.Db.User?.Login ?? DisplayAccount.UserName;

    public IReadOnlyList<TunnelStatus> Tunnels => _host.Tunnels;

    public IReadOnlyList<SessionInfo> OthersSessions
    {
        get
        {
            // Obcy = każda aktywna sesja inna niż własne, niezależnie od
            // użytkownika (w node może siedzieć dwóch z tym samym loginem).
            var mine = _host.MySessionIds;
            return _host.ActiveSessions.Where(s => !mine.Contains(s.Id) && s.IsActive).ToList();
        }
    }

    // -- Funkcje przez rejestr -----------------------------------------------

    private void Open(string id, string? argument = null) =>
        Features.Open(id, new FeatureContext(_host, _host.SelectedNode, argument));

    // -- Zestaw akcji (podmieniane przez stronę startową) --------------------

    public IReadOnlyList<DashAction> Actions(StartPageData? start)
    {
        // Compares each start page label, with "+ " removed, to `text` ignoring case under the
        // current culture, so "+ Abc" matches "abc". If `start` is null, it returns `fallback`.
        Action First(string text, Action fallback) =>
            start?.Actions.FirstOrDefault(a => a.Label.Replace("+ ", "").Equals(text, StringComparison.CurrentCultureIgnoreCase)).Run ?? fallback;

        // A shared store unlocks the monitor action, and together with admin rights the manager
        // action.
        bool auto = Store.IsShared;
        // These three actions are always present; without a start page their fallback is a no-op,
        // so they do nothing.
        var actions = new List<DashAction>
        {
            new("quick", L.T("reports.dashboard.action.quick"), "\uE721", DashColors.Blue,
                First(L.T("main.start.actionQuickConnect"), static () => { })),
            new("newconn", L.T("reports.dashboard.action.newConnection"), "\uE710", DashColors.Green,
                First(L.T("main.start.actionNewConnection"), static () => { })),
            new("newclient", L.T("reports.dashboard.action.newClient"), "\uE731", DashColors.Teal,
                First(L.T("main.start.actionNewClient"), static () => { })),
        };

        // Wiadomości i VPN są napędzane serwerem.
        if (Api is not null)
        {
            actions.Add(new DashAction("messages", L.T("reports.dashboard.action.messages"), "\uE715", DashColors.Blue, () => OpenMessages(null)));
            actions.Add(new DashAction("vpn", L.T("reports.dashboard.action.vpn"), "\uEBD2", DashColors.Green, OpenVpnPanel));
        }
        if (auto)
        {
            actions.Add(new DashAction("monitor", L.T("reports.monitor.title"), "\uE716", DashColors.Orange, ShowMonitor));
        }
        actions.Add(new DashAction("work", L.T("reports.dashboard.action.work"), "\uE821", DashColors.Orange, ShowWorkReport));
        actions.Add(new DashAction("terms", L.T("reports.dashboard.action.terms"), "\uE787", DashColors.Red, ShowExpiring));
        if (auto && IsAdmin)
        {
            actions.Add(new DashAction("manager", L.T("reports.dashboard.action.manager"), "\uE705", DashColors.Slate, ShowManager));
        }
        if (Api is not null)
        {
            actions.Add(new DashAction("profile", L.T("reports.dashboard.action.profile"), "\uE77B", DashColors.Violet, () => Open("help.profile")));
        }
        actions.Add(new DashAction("manual", L.T("reports.dashboard.action.manual"), "\uE897", DashColors.Slate, First(L.T("main.start.actionManual"), () => Help.Manual.Open(Owner))));
        // The list order follows the order of the `Add` calls, so the optional server, monitor and
        // manager actions sit between the fixed ones.
        return actions;
    }

    // -- Nawigacja -----------------------------------------------------------

    /// <summary>
    /// Nazwa węzła, o ile kafel może go pokazać: węzeł istnieje w drzewie i
    /// użytkownik ma do niego dostęp; w przeciwnym razie <c>null</c>.
    /// </summary>
    public string? NodeName(string nodeId)
    {
        var node = _host.Tree.Get(nodeId);
        // Returns null both for an unknown id and for a node the user cannot access, so tiles
        // cannot tell the two cases apart.
        return node is not null && _host.Access.HasAccess(node) ? node.Name : null;
    }

    public bool CanSeeClient(string clientId)
    {
        var node = _host.Tree.Get(clientId);
        return node is not null && _host.Access.HasAccess(node);
    }

    public void OpenMessages(string? userId) =>
        Open("help.messages", userId);

    public void OpenVpnPanel() =>
        Open("vpn.panel");

    public void OpenNode(string nodeId) =>
        _host.SelectInTree(nodeId);

    public void OpenClientCard(string clientId) =>
        _host.OpenClientCard(_host.Tree.Get(clientId));

    public void ShowExpiring()
    {
        Open("reports.expiring");
        // Runs after opening the report, so the host's expiring indicator is refreshed once the
        // report has been shown.
        _host.RefreshExpiringStatus();
    }

    public void ShowWorkReport() =>
        Open("reports.work");

    /// <summary>
    /// Calls `Features.Open` directly with a null node, unlike `Open`, so the report center does
    /// not receive the selected tree node.
    /// </summary>
    public void OpenReport(string reportId) =>
        Features.Open("reports.center", new FeatureContext(_host, null, reportId));

    public void ShowMonitor() =>
        _host.ShowMonitor(null);

    public void ShowManager() =>
        Open("admin.manager");

    // -- Układ i preferencje (lokalnie per środowisko/użytkownik) ------------

    /// <summary>Klucz zapisu układu na tym komputerze.</summary>
    private string LayoutKey => $"{Store.ProfileKey}|{UserLogin.ToLowerInvariant()}";

    /// <summary>
    /// For example, profile "p" and login "Admin" give the key "p|admin". A missing key, or JSON
    /// that `Parse` rejects, yields null.
    /// </summary>
    public DashboardLayout? LoadLocalLayout() =>
        _host.Config.Dashboards.TryGetValue(LayoutKey, out var json)
            ? DashboardLayout.Parse(json)?.Sanitized()
            : null;

    public void SaveLocalLayout(DashboardLayout layout)
    {
        // The in-memory config is updated first, so if the save fails the layout still holds for
        // the rest of the session.
        _host.Config.Dashboards[LayoutKey] = layout.ToJson();
        try
        {
            // Only I/O and access errors are swallowed; any other exception reaches the caller.
            _host.Config.Save();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Zapis się nie udał; układ obowiązuje do końca tej sesji.
        }
    }

    // -- Sygnały odświeżenia -------------------------------------------------

    public event Action<int>? MessagesChanged
    {
        add
        {
            // When no messenger is current, the handler is dropped and never called. `remove` acts
            // on whichever messenger is current at that moment, which may not be the one that
            // received the handler.
            if (MessengerService.Current is { } m)
            {
                m.UnreadChanged += value;
            }
        }
        remove
        {
            if (MessengerService.Current is { } m)
            {
                m.UnreadChanged -= value;
            }
        }
    }
}
