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
        window.Closing += (_, args) => args.Cancel = !view.TryClose();
        window.ContentRendered += (_, _) => StartupSplash.Close();
        MainWindow = window;
        window.Show();
    }
}
