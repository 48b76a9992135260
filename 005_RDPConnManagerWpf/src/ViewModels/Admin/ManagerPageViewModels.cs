using System.Windows;
using System.Windows.Controls;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// A section of the manager console: holds what its page needs and builds the page when the
/// tile is first opened (<see cref="ManagerPage.Create"/>).
/// </summary>
public abstract class ManagerPageViewModel
{
    /// <summary>The main window, which hosts the session the console works on.</summary>
    protected static IMainHost Host => (IMainHost)Application.Current.MainWindow;

    /// <summary>Opens another section of the open console by key.</summary>
    protected static void Navigate(string key) => ManagerWindow.Current?.Navigate(key);

    /// <summary>An admin window, a window or an element shown in the console's content slot.</summary>
    public abstract object CreateView();

    /// <summary>
    /// A section whose model has no view class of its own: the model is shown through the
    /// console's data template and loaded once the page is; a model that is an
    /// <see cref="IManagerPage"/> is also told by the console when its page is shown and closed.
    /// </summary>
    protected static FrameworkElement Hosted(WindowViewModel model)
    {
        var view = new ContentControl { Content = model, Focusable = false };
        view.Loaded += (_, _) => model.OnLoaded();
        return view;
    }
}

public sealed class DashboardPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    public override object CreateView() => new DashboardPage(api, Navigate);
}

public sealed class ServicesPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    public override object CreateView() => new ServicesPage(api, Navigate);
}

public sealed class LogsPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    public override object CreateView() => Hosted(new LogsViewModel(api));
}

public sealed class HaPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    public override object CreateView()
    {
        var model = new HaViewModel(api);
        var view = Hosted(model);
        // The status is polled only while the page is on screen.
        view.IsVisibleChanged += (_, e) => model.SetVisible((bool)e.NewValue);
        return view;
    }
}

public sealed class UsersPageViewModel(DatabaseSession db) : ManagerPageViewModel
{
    public override object CreateView() => new UsersWindow(db, Host.Tree);
}

public sealed class GroupsPageViewModel(DatabaseSession db) : ManagerPageViewModel
{
    public override object CreateView() => new GroupsWindow(db, Host.Tree);
}

public sealed class TeamsPageViewModel(ApiConnectionStore api, NodeTree tree) : ManagerPageViewModel
{
    public override object CreateView() => new TeamsWindow(api);
}

/// <summary>The VPN panel keeps its own window: the page offers to open it.</summary>
public sealed class VpnPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    public override object CreateView() => ManagerWindow.LaunchPage("\uE968",
        L.T("admin.manager.pages.vpn.description"), L.T("admin.manager.pages.vpn.title") + "…",
        () => Features.Open("vpn.panel", new FeatureContext(Host)));
}

public sealed class GatewaysPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    public override object CreateView() => new GatewaysWindow(api);
}

public sealed class EntraPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    /// <summary>The data key goes to the server only when the admin agrees, so it is read then.</summary>
    public override object CreateView() => Hosted(new EntraViewModel(api, () => Host.Db.Crypto.ExportKey()));
}

public sealed class BackupsPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    public override object CreateView() => new BackupsWindow(api);
}

public sealed class PasswordsPageViewModel(DatabaseSession db, NodeTree tree) : ManagerPageViewModel
{
    public override object CreateView() => new PasswordAuditWindow(db, tree, age => Features.OpenPasswordAge(Host, age));
}

public sealed class AuditPageViewModel(DatabaseSession db) : ManagerPageViewModel
{
    public override object CreateView() => new AuditWindow(db, Host.Tree);
}

public sealed class CrowdSecPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    public override object CreateView() => new CrowdSecPage(api);
}
