using System.Windows.Media.Imaging;

namespace SqlManager;

/// <summary>
/// Konfiguracja modułu dla całego procesu: samodzielny program albo kontrolka osadzona w innym
/// programie (opcje hosta), aplikacja WPF z zasobami motywu oraz właściciel i ikona okien pomocniczych.
/// </summary>
public static class SqlensHost
{
    public static SqlensOptions Options { get; private set; } = new();

    public static bool Embedded => Options.Embedded;
    public static bool GitHubAllowed => Options.AllowGitHubSync;
    public static bool ObjectVersionsAllowed => Options.AllowObjectVersions;
    public static bool AutoUpdateAllowed => Options.AllowAutoUpdate && !Options.Embedded;
    public static bool GraphiteLook => Options.Look == SqlensLook.Graphite;

    public static void Configure(SqlensOptions options) => Options = options ?? throw new ArgumentNullException(nameof(options));

    /// <summary>Bieżąca aplikacja WPF; bez niej (np. host WinForms) tworzy ją, aby działały zasoby motywu.</summary>
    public static Application EnsureApplication()
    {
        if (Application.Current is { } app) return app;
        return new Application { ShutdownMode = Embedded ? ShutdownMode.OnExplicitShutdown : ShutdownMode.OnMainWindowClose };
    }

    /// <summary>Okno pomocnicze należy do okna, w którym leży element właściciela; host może je dodatkowo przygotować.</summary>
    public static void SetOwner(Window window, DependencyObject? owner)
    {
        var ownerWindow = owner as Window ?? (owner is null ? null : Window.GetWindow(owner));
        if (ownerWindow != null && ownerWindow != window && ownerWindow.IsLoaded)
        {
            window.Owner = ownerWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Options.PrepareWindow?.Invoke(window);
    }

    /// <summary>Ikona okna właściciela (w trybie osadzonym ikona hosta).</summary>
    public static ImageSource? IconFor(DependencyObject? owner)
        => (owner as Window ?? (owner is null ? null : Window.GetWindow(owner)))?.Icon
           ?? Application.Current?.MainWindow?.Icon;

    /// <summary>Przenosi na wierzch okno zawierające element (np. widok po wyborze z palety).</summary>
    public static void Activate(DependencyObject element)
    {
        var window = element as Window ?? Window.GetWindow(element);
        if (window is null) return;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
