using RDPConnManager.Models;
using RDPConnManager.Rdp;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;
using RDPConnManager.Wpf.ViewModels.Sql;

using SqlManager;

namespace RDPConnManager.Wpf.Views.Sql;

/// <summary>Abre sesiones del modulo SQL embebido como pestanas de la barra de sesiones y configura
/// una sola vez su host embebido y su tema.</summary>
public static class SqlSessionTab
{
    private static bool _initialized;

    /// <summary>Abre una pestana "SQL" para el nodo y lanza la conexion con sus datos.</summary>
    public static void Open(FeatureContext ctx)
    {
        // Without a node or connect data there is nothing to open, so no tab and no session are
        // created.
        if (ctx.Node is not { } c || ctx.Data is not RdpConnectInfo data) return;
        var host = ctx.Host;
        var session = new SqlSessionViewModel(host, c, data);
        var owner = ctx.Owner;
        // The dialog owner falls back to the host owner's title when the context has no owner
        // window.
        if (!session.CanOpen(new DialogService(() => owner), owner?.Title ?? host.Owner.Title)) return;

        SqlensView view;
        // Host configuration runs before the first view is built; if either step fails, an error
        // is shown and no tab is added.
        try { EnsureInitialized(); view = new SqlensView(); }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TypeInitializationException
                                   or System.Reflection.TargetInvocationException
                                   or System.Windows.Markup.XamlParseException)
        { Dialogs.Error(ctx.Owner, L.T("ui.sql.startFailed"), ex); return; }

        var tab = new SessionTab(SessionTabKind.Sql, c.Id, view) { CanClose = view.TryClose, Closed = session.Closed };
        tab.Title = c.Name;
        tab.Subtitle = session.Subtitle;
        tab.Glyph = NodeVisuals.ForProtocol(ConnectionProtocol.Sql).Glyph;
        tab.ToolTip = session.ToolTip;
        // The tab title is rebuilt by the session from the view title, and the host is asked to
        // redraw the tab strip.
        view.TitleChanged += (_, _) => { tab.Title = session.TitleFor(view.Title); host.RefreshTabs(); };
        view.QueryExecuted += (_, q) => session.QueryExecuted(q);
        // The tab is opened before the connection starts, so it exists while the connection is in
        // progress.
        host.OpenTab(tab);
        session.Started();
        session.OpenAsync(view.OpenConnectionAsync);
    }

    /// <summary>Configura una sola vez el host embebido del modulo (sincronizacion con GitHub,
    /// versiones de objetos) y el tema ligado al de la aplicacion.</summary>
    private static void EnsureInitialized()
    {
        // The flag is set only after configuration succeeds, so a failed attempt is retried on the
        // next open.
        if (_initialized) return;
        var o = SqlensOptions.ForEmbedding(null);
        o.AllowGitHubSync = true;
        o.AllowObjectVersions = true;
        o.PrepareWindow = null;
        SqlensHost.Configure(o);
        ApplyTheme();
        // Subscribed once here, so the embedded theme follows every later application theme change
        // without duplicate handlers.
        ThemeService.Changed += ApplyTheme;
        _initialized = true;
    }

    private static void ApplyTheme()
    {
        // When no WPF application exists, the theme is left unchanged.
        var app = System.Windows.Application.Current;
        if (app is null) return;
        // The mode is saved first because applying the embedded theme can change the application's
        // ThemeMode.
        var mode = app.ThemeMode;
        SqlensHost.Options.Look = ThemeService.Accent == "gecos" ? SqlensLook.Gecos : SqlensLook.Classic;
        ThemeManager.Apply(ThemeService.IsDark ? AppTheme.Dark : AppTheme.Light);
        app.ThemeMode = mode;                // se restaura el modo de tema de la aplicacion.
    }
}
