using System.IO;
using System.IO.Pipes;
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Link;
using RDPConnManager.Network;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views;

namespace RDPConnManager.Wpf;

public partial class App : Application
{
    private readonly AppConfig _config;
    private string? _pendingLink;
    private bool _firstInstance;

    public App()
    {
        // Config loads before the XAML resources so localization is ready from the start.
        _config = AppConfig.Load();
        LocalizationService.Initialize(_config);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        CancelButtonClose.Register();

        // A command-line network job runs without a window and ends the process with its own exit code.
        if (NetCommands.TryRun(e.Args, out int wakeOnLanCode))
        {
            Shutdown(wakeOnLanCode);
            return;
        }

        // Launched as the SSH askpass helper: answer over the given pipe and exit.
        if (Environment.GetEnvironmentVariable("RCM_ASKPASS_PIPE") is { Length: > 0 } askpassPipe)
        {
            Shutdown(SshAskPass.Run(askpassPipe, string.Join(" ", e.Args)));
            return;
        }

        UseLeftMenuAlignment();

        // :: Single instance - a second launch just hands its link over to the running window rather than opening another one.
        string? link = AppLink.FromArgs(e.Args);
        // Claiming happens even without a link, so a plain second launch opens its own window and
        // only the first instance listens for forwarded links.
        _firstInstance = AppLink.TryClaim();
        // If forwarding fails, this launch continues as a normal session and keeps the link to
        // open itself.
        if (link != null && !_firstInstance && AppLink.Forward(link))
        {
            Shutdown();
            return;
        }

        // Only the first instance cleans up what earlier file operations left behind.
        if (_firstInstance)
        {
            // Fire-and-forget on a pool thread so leftover cleanup never delays startup.
            _ = Task.Run(SafeFileOpen.CleanUp);
        }

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Exceptions off the UI thread cannot be handled here, only logged and reported to the
        // smoke run before the process dies.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                ErrorLog.Write("UnhandledException (WPF)", ex);
                SmokeRunner.Fail("UnhandledException", ex);
            }
        };

        LocalizationService.ApplyResources();

        // :: Theme - applied BEFORE the splash shows, so even the splash windows come up in the chosen theme (no flash of the OS theme).
        WpfSettings.Load();
        ThemeService.Initialize();
        WindowOwnership.Install();
        Motion.Initialize(this);

        // :: Updates - clean up after the previous install, then check for a new one.
        UpdateService.CleanupOld(true);
        _config.ApplyProvisioning();
        SmokeRunner.Initialize(_config);
        // The rollback offer is skipped during a smoke run so automated runs never block on a
        // prompt.
        if (!SmokeRunner.IsActive &&
            StartupGuard.OfferRollback(StartupGuard.Begin()))
        {
            Shutdown();
            return;
        }

        if (UpdateService.CheckAtStart(_config))
        {
            Shutdown();
            return;
        }

        // Held in a field because StartSession runs again on switch or logout, and the link must
        // be used only by the first main window.
        _pendingLink = link;
        StartSession(forceDialog: false, skipRememberedLogin: false, reuseStore: null);
    }

    /// <summary>Opens a database session and shows the main window. Also used to switch database or log out.</summary>
    private void StartSession(bool forceDialog, bool skipRememberedLogin, IConnectionStore? reuseStore)
    {
        WpfSessionPrompts prompts = new();
        DatabaseSession? session;
        try
        {
            session = DatabaseSession.Open(prompts, _config, forceDialog, skipRememberedLogin, reuseStore);
        }
        catch (Exception ex)
        {
            SplashService.Hide();
            ErrorLog.Write("StartSession", ex);
            Dialogs.Error(null, L.F("ui.app.openFailed", ("error", ex.Message), ("file", ErrorLog.FilePath)));
            session = null;
        }

        // No session, or an update was installed during login: this process ends here.
        if (session == null || prompts.UpdateInstalled)
        {
            SplashService.Hide();
            Shutdown();
            return;
        }

        // Splash until the main window comes up.
        SplashService.Show(L.T("ui.app.loading"));

        MainWindow main = new(session, _config) { PendingLink = _pendingLink, ListenForLinks = _firstInstance };
        // Cleared so a later session after switch or logout does not reopen the same link.
        _pendingLink = null;
        MainWindow = main;
        // Deferred to the dispatcher so the closing window finishes its own Closed handling before
        // a new session or shutdown starts.
        main.Closed += (_, _) => Dispatcher.BeginInvoke(() => AfterMainClosed(main, session));

        // The first frame is up: the startup attempt counts as completed.
        main.ContentRendered += (_, _) =>
        {
            StartupGuard.Complete();
            SmokeRunner.MainWindowRendered(main);
        };

        main.Show();
    }

    /// <summary>Restart, switch database, log out or close everything after the main window has closed.</summary>
    private void AfterMainClosed(MainWindow main, DatabaseSession session)
    {
        SplashService.Hide();
        if (main.RestartRequested)
        {
            try
            {
                string? path = Environment.ProcessPath;
                if (path != null)
                {
                    // UseShellExecute is false because the path is the executable itself, not a
                    // document to open.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false });
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
            {
                ErrorLog.Write("Restart", ex);
            }
            // Shutdown runs even when the restart fails to launch, so a restart request never
            // leaves the old window state behind.
            Shutdown();
            return;
        }
        if (main.SwitchDatabaseRequested)
        {
            // Switching forces the database dialog and opens a fresh store.
            StartSession(forceDialog: true, skipRememberedLogin: false, reuseStore: null);
        }
        else if (main.LogoutRequested)
        {
            // An explicit logout skips the remembered login for the next session on the same store.
            StartSession(forceDialog: false, skipRememberedLogin: true, reuseStore: session.Store);
        }
        else
        {
            Shutdown();
        }
    }

    /// <summary>Keeps menus dropping down left-aligned, whatever the system's handedness setting says.</summary>
    private static void UseLeftMenuAlignment()
    {
        // Uses a non-public WPF field by name; if a WPF build lacks it, menus just follow the
        // system setting.
        System.Reflection.FieldInfo? field = typeof(SystemParameters).GetField(
            "_menuDropAlignment",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        if (field is null) return;
        void Force()
        {
            if (SystemParameters.MenuDropAlignment) field.SetValue(null, false);
        }
        Force();
        // Reapplied after every system parameter change because WPF refreshes the cached value
        // from the system then.
        SystemParameters.StaticPropertyChanged += (_, _) => Force();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Runs on every exit path, including early shutdowns, so the startup guard always sees the
        // process end.
        StartupGuard.Exit();
        if (SmokeRunner.IsActive)
        {
            SmokeRunner.Finish();
            // A smoke run reports its own result as the exit code, overriding any code passed to
            // Shutdown.
            e.ApplicationExitCode = SmokeRunner.ExitCode;
        }
        base.OnExit(e);
    }

    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        ErrorLog.Write("DispatcherUnhandledException", e.Exception);
        SmokeRunner.Fail("DispatcherUnhandledException", e.Exception);
        // Marked handled so one UI-thread error shows a dialog instead of ending the process.
        e.Handled = true;
        try
        {
            SplashService.Hide();
            Dialogs.Error(null, L.F("ui.app.unexpected", ("error", e.Exception.Message), ("file", ErrorLog.FilePath)));
        }
        catch (InvalidOperationException)
        {
            // WPF is in a state where a window cannot be shown either - the log above already has the details.
        }
    }
}
