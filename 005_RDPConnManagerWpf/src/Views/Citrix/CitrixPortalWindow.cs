using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Citrix;
using VM = RDPConnManager.Wpf.ViewModels.Citrix.CitrixPortalViewModel;

namespace RDPConnManager.Wpf.Views.Citrix;

/// <summary>
/// The Citrix Workspace portal window, plus the per-session code bar.
///
/// <para><b>Isolation.</b> The portal runs in its own WebView2 environment keyed to a
/// dedicated private-mode profile under LocalApplicationData (<see cref="_environment"/>),
/// so its cookies / HTTP cache are kept apart from other browser views. The environment is
/// created lazily on the first portal open and shared by any later portal window
/// (<see cref="_environment"/>); it outlives this window, which is why each window disposes
/// only <em>its own</em> <c>WebView2</c> control.</para>
/// </summary>
public partial class CitrixPortalWindow
{
    // An environment owns the user-data folder's lock for as long as it exists, so the FIRST
    // portal window creates it and every later one reuses it.
    private static Task<CoreWebView2Environment>? _environment;

    /// <summary>
    /// Every window gets its own view-model and log; only the browser environment is shared.
    /// </summary>
    private readonly VM _vm;
    private WebView2? _web;                          // disposed when THIS window closes
    private bool _closed;

    public CitrixPortalWindow(CitrixSession session)
    {
        InitializeComponent();
        _vm = new VM(session, new CitrixWorkspace(), new CitrixLog(toFile: true));
        this.Bind(_vm);

        // The async handler means a failure not caught in StartBrowserAsync surfaces on the
        // dispatcher rather than to a caller.
        Loaded += async (_, _) => await StartBrowserAsync();
        Closed += (_, _) =>
        {
            // Set before disposal so an initialisation still awaiting sees the close and stops.
            _closed = true;
            _web?.Dispose();            // close THIS portal session only — never the whole env
        };

        // Focus the input the moment the bar appears, so the user can type immediately.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(VM.CodeBarVisible) && _vm.CodeBarVisible)
                Dispatcher.BeginInvoke((Func<bool>)CodeBox.Focus,
                                       System.Windows.Threading.DispatcherPriority.Input);
        };
    }

    /// <summary>
    /// The single command seam for opening the portal: opens a new portal window for the
    /// context's Citrix session.
    /// </summary>
    public static void Open(RDPConnManager.Wpf.Services.FeatureContext ctx)
    {
        if (ctx.Data is not CitrixSession session) return;

        var owner = ctx.Host.Owner;
        var win = new CitrixPortalWindow(session) { Owner = owner };
        win.Show();
    }

    private static Task<CoreWebView2Environment> Environment()
    {
        var profile = Path.Combine(System.Environment.GetFolderPath(
            System.Environment.SpecialFolder.LocalApplicationData), "RDPConnManager", "WebView2Citrix");
        // The first call caches the pending task, so concurrent and later windows await the same
        // environment. A faulted task stays cached too, and every later window gets the same
        // failure.
        return _environment ??= CoreWebView2Environment.CreateAsync(userDataFolder: profile);
    }

    private async Task StartBrowserAsync()
    {
        // Guards against a second Loaded, which fires again if the window is re-added to the tree,
        // and against a window already closed.
        if (_web != null || _closed) return;

        // Add it to the tree only AFTER the environment is known to be good: a half-initialised
        // WebView2 can't be disposed in WPF (base.Dispose ExternalException), so a host that
        // turns out to be missing/broken must never have had it added at all.
        var web = new WebView2();
        // Stored before the await so a close during initialisation disposes this control.
        _web = web;
        try
        {
            var environment = await Environment();
            var options = environment.CreateCoreWebView2ControllerOptions();
            // Private mode keeps cookies and cache in memory, so nothing from a portal session
            // persists in the profile folder.
            options.IsInPrivateModeEnabled = true;
            options.ProfileName = "citrix";              // dedicated, disposable profile

            // Must happen before EnsureCoreWebView2Async, which needs the control in a live visual
            // tree with a window handle.
            BrowserHost.Children.Add(web);
            await web.EnsureCoreWebView2Async(environment, options);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException
                                   or InvalidOperationException
                                   or System.Runtime.InteropServices.COMException
                                   or IOException
                                   or UnauthorizedAccessException
                                   or ArgumentException)
        {
            // Removal alone is enough; disposing a half-initialised control throws.
            BrowserHost.Children.Remove(web);            // never disposed: safe, never initialised
            _web = null;
            BrowserStatus.Text = ex.Message;
            _vm.OnBrowserFailed(ex.Message);
            return;
        }
        catch (ObjectDisposedException) when (_closed)
        {
            return;                                      // window closed mid-init: stay silent
        }

        // The window may have closed after initialisation succeeded; nothing is wired to a
        // disposed control.
        if (_closed) return;

        BrowserStatus.Visibility = Visibility.Collapsed;
        var settings = web.CoreWebView2.Settings;
        settings.AreDevToolsEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsStatusBarEnabled = true;
        settings.AreHostObjectsAllowed = false;          // page gets no .NET object bridge

        // Handed over only after the settings are applied, so the view-model never drives a
        // browser still at defaults.
        _vm.Attach(new WebViewCitrixBrowser(web.CoreWebView2));
    }
}

/// <summary>
/// Bridges the WebView2 core to the portal's driven-browser abstraction. Construction is the
/// subscription: the view hands over a fully initialised <see cref="CoreWebView2"/> after the
/// profile is ready (these events can't be subscribed before the environment exists).
/// </summary>
internal sealed class WebViewCitrixBrowser : ICitrixBrowser
{
    private readonly CoreWebView2 _core;

    public WebViewCitrixBrowser(CoreWebView2 core)
    {
        _core = core;

        core.NavigationCompleted += (_, e) =>
            NavigationCompleted?.Invoke(core.Source, e.IsSuccess);

        core.WebMessageReceived += (_, e) =>
        {
            // a message that can't be read is dropped
            string json;
            // Reading WebMessageAsJson throws ArgumentException when the message cannot be turned
            // into JSON.
            try { json = e.WebMessageAsJson; }
            catch (ArgumentException) { return; }
            MessageReceived?.Invoke(e.Source, json);
        };

        // New-window requests stay inside the portal: https targets are opened in place,
        // anything else is dropped.
        core.NewWindowRequested += (_, e) =>
        {
            // Marked handled before the check, so a rejected target opens nothing at all rather
            // than a popup.
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) && target.Scheme == Uri.UriSchemeHttps)
                core.Navigate(target.AbsoluteUri);
        };

        // Downloads are offered to the caller, which may cancel them or redirect them to its
        // own target path.
        core.DownloadStarting += (_, e) =>
        {
            // Subscribers may set Cancel or TargetPath synchronously; both are read straight after
            // the invoke.
            var download = new CitrixDownload(e.DownloadOperation.Uri,
                e.DownloadOperation.MimeType, Path.GetFileName(e.ResultFilePath));
            DownloadStarting?.Invoke(download);
            if (download.Cancel) { e.Cancel = true; return; }
            if (download.TargetPath is { } dest)
            {
                e.ResultFilePath = dest;
                e.Handled = true;            // the caller shows its own progress
            }
            // Any state other than InProgress is terminal, so this reports once, with true only
            // for Completed. Cancelled downloads never reach here.
            e.DownloadOperation.StateChanged += (_, _) =>
            {
                var state = e.DownloadOperation.State;
                if (state != CoreWebView2DownloadState.InProgress)
                    DownloadCompleted?.Invoke(download, state == CoreWebView2DownloadState.Completed);
            };
        };

        // External URI schemes (e.g. the receiver launch) are handed to the caller, which decides
        // whether the launch goes ahead.
        core.LaunchingExternalUriScheme += (_, e) =>
        {
            var launch = new CitrixExternalLaunch(e.Uri, e.InitiatingOrigin);
            ExternalLaunching?.Invoke(launch);
            // Cancel is copied back, so the launch goes ahead unless a subscriber sets Cancel.
            e.Cancel = launch.Cancel;
        };
    }

    public string CurrentUrl => _core.Source;

    public event Action<string, bool>? NavigationCompleted;
    public event Action<string, string>? MessageReceived;
    public event Action<CitrixDownload>? DownloadStarting;
    public event Action<CitrixDownload, bool>? DownloadCompleted;
    public event Action<CitrixExternalLaunch>? ExternalLaunching;

    public void Navigate(Uri url) => _core.Navigate(url.AbsoluteUri);

    public async Task ExecuteScriptAsync(string script)
    {
        // Script results are discarded; these exceptions mean the page or core went away and are
        // ignored.
        try { await _core.ExecuteScriptAsync(script); }
        catch (Exception ex) when (ex is InvalidOperationException
                                   or System.Runtime.InteropServices.COMException
                                   or ArgumentException)
        {
            // page gone mid-probe — the next poll re-probes a fresh page
        }
    }
}
