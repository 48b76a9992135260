namespace SqlManager;

/// <summary>
/// Samodzielny start modułu SQL: host w trybie samodzielnym (zapisane profile, historia,
/// aktualizacje) i okno główne z widokiem <see cref="SqlensView"/>.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        StartupSplash.Show();
        SqlensHost.Configure(new SqlensOptions());
        var view = new SqlensView();
        var window = new Window
        {
            Content = view, Title = view.Title, Width = 1400, Height = 900,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        view.TitleChanged += (_, _) => window.Title = view.Title;
        // Closing is refused while the view holds unsaved tabs or an open transaction that the user keeps.
        var closing = false;
        window.Closing += (_, args) => { closing = true; args.Cancel = !view.TryClose(); closing = false; };
        // The view asks to close after "Zaktualizuj teraz"; its cleanup in TryClose raises the event
        // again while the window is already closing, and that call is skipped.
        view.CloseRequested += (_, _) => { if (!closing) window.Close(); };
        window.ContentRendered += (_, _) => StartupSplash.Close();
        MainWindow = window;
        window.Show();
    }
}
