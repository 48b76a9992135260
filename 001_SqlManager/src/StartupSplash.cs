using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SqlManager;

/// <summary>
/// Ekran startowy SQLens (§5.0.2) z podpisem etapu ładowania. Przy zamykaniu
/// okno znika przez zblaknięcie.
///
/// Uruchamiany WCZEŚNIE, ZANIM powstanie okno główne. Działa na własnym wątku
/// STA z własną pompą komunikatów, więc nie blokuje wątku startowego.
/// </summary>
public static partial class StartupSplash
{
    private static Dispatcher? _dispatcher;
    private static Window? _window;
    private static TextBlock? _status;
    private static bool _closed;

    /// <summary>Pokazuje ekran startowy bez blokowania wątku startowego.</summary>
    public static void Show()
    {
        var dark = IsDarkTheme();
        // Show returns once the window is shown or creation failed, or after two seconds at most;
        // the event is disposed when Show returns, so the thread sets it in finally exactly once.
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                _dispatcher = Dispatcher.CurrentDispatcher;
                _window = Build(dark);
                _window.Show();
            }
            catch
            {
                _window = null;
            }
            finally
            {
                ready.Set();
            }

            // Run the message loop only when the window exists; after a build failure the thread
            // ends and Report and Close have no window to drive.
            if (_window is not null) Dispatcher.Run();
        })
        { IsBackground = true, Name = "SQLens – ekran startowy" };
        // WPF windows need an STA thread; background status lets the process exit even if the loop
        // is still running.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait(TimeSpan.FromSeconds(2));
    }

    /// <summary>Podpis etapu ładowania, zgodny z wątkiem dowolnego wywołania.</summary>
    public static void Report(string text)
    {
        // Text changes are marshalled to the splash thread, because only that thread may touch its
        // controls.
        if (_closed || _dispatcher is null || _status is null) return;
        _dispatcher.BeginInvoke(() =>
        {
            if (_status is not null) _status.Text = text;
        });
    }

    /// <summary>Zbiega okno startowe i kończy wątek ekranu.</summary>
    public static void Close()
    {
        if (_closed) return;
        // Set before dispatching, so a second Close or a late Report does nothing.
        _closed = true;
        var dispatcher = _dispatcher;
        if (dispatcher is null) return;
        dispatcher.BeginInvoke(() =>
        {
            // If the window failed to build, still stop the loop so the thread can end.
            if (_window is null) { dispatcher.InvokeShutdown(); return; }
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160));
            fade.Completed += (_, _) =>
            {
                _window.Close();
                // Shutting down the dispatcher ends Dispatcher.Run and with it the splash thread.
                dispatcher.InvokeShutdown();
            };
            _window.BeginAnimation(UIElement.OpacityProperty, fade);
        });
    }

    /// <summary>
    /// Ciemny czy jasny wariant ekranu. Czyta ustawienie motywu zapisane
    /// w settings.json; dla ustawienia „Zgodnie z systemem" pyta system.
    /// Przy błędzie zostaje wariant ciemny.
    /// </summary>
    private static bool IsDarkTheme()
    {
        try
        {
            var path = Path.Combine(ConnectionStore.Folder, "settings.json");
            string? theme = null;
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("Theme", out var value) &&
                    value.ValueKind == JsonValueKind.String)
                    theme = value.GetString();
            }

            var resolved = ThemeManager.Parse(theme);
            return resolved == AppTheme.Dark ||
                   (resolved == AppTheme.System && ThemeManager.SystemUsesDarkTheme());
        }
        catch
        {
            // Any failure reading or parsing settings falls back to the dark look.
            return true;
        }
    }

    /// <summary>Pędzel z koloru hex, zamrożony, by można go było używać między wątkami.</summary>
    internal static Brush Frozen(string hex)
    {
        var brush = (Brush)new BrushConverter().ConvertFromString(hex)!;
        // A frozen brush can be read from a thread other than the one that made it.
        brush.Freeze();
        return brush;
    }
}
