/*
 * Runs a window that signs in to a web portal inside an embedded browser, fills in credentials,
 * passes on an MFA code, and then lists and launches a remote resource from the store. Attach
 * connects the browser events and opens the portal. OnNavigation then decides, page by page,
 * whether to note a foreign host, detect the store and start EnumerateAsync, or run the autofill
 * script. EnumerateAsync posts to store endpoints through the page client and picks a resource for
 * LaunchAsync. LaunchAsync polls the launch status, fetches an ICA file and hands it to the
 * launcher. The shared _busy flag keeps enumeration and launch from overlapping, and _closing
 * cancels pending fetches and waits once the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Citrix;

namespace RDPConnManager.Wpf.ViewModels.Citrix;

public sealed class CitrixPortalViewModel : WindowViewModel
{
    /// <summary>
    /// Upper bound on "retry" answers in LaunchAsync. After 24 retries the loop simply ends and the
    /// ICA fetch is attempted anyway.
    /// </summary>
    private const int MaxStatusPolls = 24;

    private readonly CitrixSession _session;
    private readonly ICitrixLauncher _launcher;
    private readonly CitrixLog _log;
    /// <summary>
    /// Defaults to Task.Delay. It is used for the launch-status waits and is also passed to
    /// CitrixPageClient.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string> _openUrl;
    private readonly Func<string, bool> _copySecret;
    private readonly Func<string, bool> _copyText;
    private readonly Uri? _portal;
    /// <summary>
    /// Cancelled in OnClosed. Its token reaches every store fetch and every poll wait, so both stop
    /// when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    private ICitrixBrowser? _browser;
    private CitrixPageClient? _page;
    private Uri? _storeBase;
    /// <summary>
    /// Always change this through Stage, which also raises StageText and IsChoosing and refreshes
    /// command states.
    /// </summary>
    private CitrixStage _stage = CitrixStage.Starting;
    private string _status = "";
    private string _code = "";
    private string? _codeError;
    private bool _codeBar;
    /// <summary>
    /// Becomes true once the page reports an auto-submitted form, or on Reload. After that,
    /// autofill still types the values but is told not to submit.
    /// </summary>
    private bool _submitUsed;
    /// <summary>
    /// Ensures the foreign-page note is written to the log only the first time.
    /// </summary>
    private bool _foreignNoted;
    /// <summary>
    /// Set while EnumerateAsync or LaunchAsync runs. Both return at once if it is already set, and
    /// it disables the Launch and Refresh commands.
    /// </summary>
    private bool _busy;
    private CitrixResourceRow? _selected;

    public CitrixPortalViewModel(CitrixSession session, ICitrixLauncher launcher, CitrixLog log,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Action<string>? openUrl = null,
        Func<string, bool>? copySecret = null, Func<string, bool>? copyText = null)
    {
        _session = session;
        _launcher = launcher;
        _log = log;
        _delay = delay ?? Task.Delay;
        _openUrl = openUrl ?? OpenInShell;
        _copySecret = copySecret ?? SecretClipboard.CopySecret;
        _copyText = copyText ?? SecretClipboard.SetText;
        // Null when the portal text is rejected. In that case Attach fails and the Reload and
        // OpenExternal commands stay disabled.
        _portal = CitrixPortal.ParsePortal(session.PortalText);

        // Lines written before this window existed are copied first, then later ones are appended
        // as they are written, so the view shows the whole log.
        foreach (var line in log.Lines) LogLines.Add(line);
        log.Added += line => LogLines.Add(line);
        // Rows are built once, and every row takes the session's CopyAllowed flag, which
        // CopyFieldCommand checks through CanCopy.
        CopyFields = session.CopyFields.Select(f => new CitrixFieldRow(f, session.CopyAllowed)).ToList();

        // Async actions are started and not awaited. The can-execute checks read fields that only
        // change before RelayCommand.Refresh is called, so the buttons follow the stage.
        SubmitCodeCommand = new RelayCommand(() => _ = SubmitCodeAsync(), () => _page is not null);
        LaunchCommand = new RelayCommand(() => _ = LaunchSelectedAsync(), () => _selected is not null && !_busy && _storeBase is not null);
        RefreshCommand = new RelayCommand(() => _ = EnumerateAsync(), () => _storeBase is not null && !_busy);
        ReloadCommand = new RelayCommand(Reload, () => _browser is not null && _portal is not null);
        // The null-forgiving access holds because the command can run only when _portal is set.
        OpenExternalCommand = new RelayCommand(() => _openUrl(_portal!.AbsoluteUri), () => _portal is not null);
        CopyFieldCommand = new RelayCommand<CitrixFieldRow>(CopyField, f => f is { CanCopy: true });
        CopyLogCommand = new RelayCommand(() => _copyText(_log.Text));
        DownloadWorkspaceCommand = new RelayCommand(() => _openUrl("https://www.citrix.com/downloads/workspace-app/"));
        Status = L.T("ui.citrix.stage.starting");
    }

    public string WindowTitle => L.F("ui.citrix.window.title", ("name", _session.NodeName));
    public string NodeName => _session.NodeName;
    /// <summary>
    /// Shows the parsed address in its log-safe form, or the raw session text when parsing failed.
    /// </summary>
    public string PortalText => _portal is not null ? CitrixPortal.ForLog(_portal.AbsoluteUri) : (_session.PortalText ?? "");
    public CitrixStage Stage { get => _stage; private set { if (!Set(ref _stage, value)) return; OnPropertyChanged(nameof(StageText)); OnPropertyChanged(nameof(IsChoosing)); RelayCommand.Refresh(); } }

    public string StageText => _stage switch
    {
        CitrixStage.Starting => L.T("ui.citrix.stage.starting"),
        CitrixStage.Login => L.T("ui.citrix.stage.login"),
        CitrixStage.Code => L.T("ui.citrix.stage.code"),
        CitrixStage.Store => L.T("ui.citrix.stage.store"),
        CitrixStage.Choose => L.T("ui.citrix.stage.choose"),
        CitrixStage.Manual => L.T("ui.citrix.stage.manual"),
        CitrixStage.Launching => L.T("ui.citrix.stage.launching"),
        CitrixStage.Launched => L.T("ui.citrix.stage.launched"),
        _ => L.T("ui.citrix.stage.failed"),
    };

    public string Status { get => _status; private set => Set(ref _status, value); }
    public bool CodeBarVisible { get => _codeBar; private set => Set(ref _codeBar, value); }

    public string CodeText
    {
        get => _code;
        // A null value is stored as empty text, and any real edit clears the error shown under the
        // code box.
        set { if (Set(ref _code, value ?? "")) CodeError = null; }
    }

    public string? CodeError { get => _codeError; private set => Set(ref _codeError, value); }
    public ObservableCollection<CitrixResourceRow> Resources { get; } = new();

    public CitrixResourceRow? SelectedResource
    {
        get => _selected;
        // A changed selection re-evaluates LaunchCommand, whose can-execute requires a selected
        // row.
        set { if (Set(ref _selected, value)) RelayCommand.Refresh(); }
    }

    public bool IsChoosing => _stage == CitrixStage.Choose;

    /// <summary>
    /// Whitespace-only text becomes null, so HasInstructions is false and the panel is hidden.
    /// </summary>
    public string? Instructions
        => string.IsNullOrWhiteSpace(_session.Settings.Instructions) ? null : _session.Settings.Instructions.Trim();

    public bool HasInstructions => Instructions is not null;
    public InfoBarState Info { get; } = new();
    public IReadOnlyList<CitrixFieldRow> CopyFields { get; }
    public bool HasCopyFields => CopyFields.Count > 0;
    public ObservableCollection<string> LogLines { get; } = new();
    public bool BrowserFailed { get; private set; }

    public ICommand SubmitCodeCommand { get; }
    public ICommand LaunchCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand ReloadCommand { get; }
    public ICommand OpenExternalCommand { get; }
    public ICommand CopyFieldCommand { get; }
    public ICommand CopyLogCommand { get; }
    public ICommand DownloadWorkspaceCommand { get; }

    public Uri? StoreBase => _storeBase;

    /// <summary>
    /// Only the first call with a valid portal takes effect. If the portal is invalid, _browser
    /// stays null, so a later call logs and fails again.
    /// </summary>
    public void Attach(ICitrixBrowser browser)
    {
        if (_browser is not null) return;
        _log.Write($"Okno Citrix: {_session.NodeName}, portal {PortalText}, MFA: {_session.Settings.Mfa}, zasób: "
                   + (string.IsNullOrWhiteSpace(_session.Settings.ResourceName) ? "(wybór)" : _session.Settings.ResourceName));

        if (_portal is null)
        {
            Fail(L.T("ui.citrix.info.badPortalTitle"), L.T("ui.citrix.info.badPortal"));
            _log.Write("Nieprawidłowy adres portalu – wymagany https://");
            return;
        }

        _browser = browser;
        // The page client carries the portal origin and a nonce. Every script built below receives
        // both, and they are read from the client each time.
        _page = new CitrixPageClient(browser, _portal, _delay);
        _page.Message += OnPageMessage;
        browser.NavigationCompleted += OnNavigation;
        browser.DownloadStarting += OnDownloadStarting;
        browser.DownloadCompleted += OnDownloadCompleted;
        browser.ExternalLaunching += OnExternalLaunching;
        _log.Write("Citrix Workspace: " + (_launcher.Describe() ?? "nie znaleziono"));

        // A missing password only shows a note. Autofill can still fill the login alone, but it
        // never submits without a password.
        if (string.IsNullOrEmpty(_session.Password))
            Info.Show(InfoBarSeverity.Informational, null, L.T("ui.citrix.info.noPassword"));

        // The stage is set to Login before navigating so that OnNavigation autofills the first
        // portal page.
        Stage = CitrixStage.Login;
        Status = L.F("ui.citrix.status.opening", ("host", _portal.Host));
        RelayCommand.Refresh();
        browser.Navigate(_portal);
    }

    public void OnBrowserFailed(string error)
    {
        // This is an auto-property, so the change notification is raised by hand for the view.
        BrowserFailed = true;
        OnPropertyChanged(nameof(BrowserFailed));
        _log.Write("Przeglądarka WebView2 nie wystartowała: " + error);
        Fail(L.T("ui.citrix.info.browserFailedTitle"), L.F("ui.citrix.info.browserFailed", ("error", error)));
    }

    /// <summary>
    /// Cancels outstanding page requests and forgets the store base, so the next store page
    /// triggers a fresh listing. It also marks submit as used, so the reopened page is filled but
    /// not submitted on its own.
    /// </summary>
    private void Reload()
    {
        if (_browser is null || _portal is null) return;
        _page?.CancelPending("reload");
        _storeBase = null;
        _submitUsed = true;                      // ponowne otwarcie nie wysyła hasła samo
        Resources.Clear();
        Info.IsOpen = false;
        Stage = CitrixStage.Login;
        Status = L.F("ui.citrix.status.opening", ("host", _portal.Host));
        _log.Write("Ponowne otwarcie portalu");
        _browser.Navigate(_portal);
    }

    /// <summary>
    /// Cancels first, so awaited fetches and waits throw OperationCanceledException, which
    /// EnumerateAsync and LaunchAsync absorb. Only after that are the session secrets cleared.
    /// </summary>
    public override void OnClosed()
    {
        _closing.Cancel();
        _page?.CancelPending("closed");
        _session.Clear();
        _log.Write("Okno Citrix zamknięte");
    }

    /// <summary>
    /// The checks run in a fixed order. A page outside the portal origin gets no credentials at
    /// all. A store page hides the code bar and lists resources. Any other portal page is
    /// autofilled only in the early stages.
    /// </summary>
    private void OnNavigation(string url, bool ok)
    {
        if (_portal is null || _page is null) return;
        _log.Write("Strona: " + CitrixPortal.ForLog(url) + (ok ? "" : " (błąd ładowania)"));

        if (!CitrixPortal.IsSameOrigin(_portal, url))
        {
            if (!_foreignNoted) _log.Write("Strona poza portalem – program nie wpisuje loginu ani hasła");
            _foreignNoted = true;
            // The status shows the parsed host, or the raw URL when it is not an absolute URI.
            var host = Uri.TryCreate(url, UriKind.Absolute, out var foreign) ? foreign.Host : url;
            Status = L.F("ui.citrix.status.foreign", ("host", host));
            return;
        }

        var store = CitrixPortal.StoreBase(_portal, url, _session.Settings.StorePath);
        if (store is not null && CitrixPortal.IsInStore(store, url))
        {
            CodeBarVisible = false;
            // The list is refreshed only when the store base changes, compared case-insensitively.
            // Repeated navigation inside the same store therefore does not enumerate again.
            if (_storeBase is null || !string.Equals(_storeBase.AbsoluteUri, store.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                _storeBase = store;
                _log.Write("Sklep StoreFront: " + CitrixPortal.ForLog(store.AbsoluteUri));
                _ = EnumerateAsync();
            }
            return;
        }

        // After a launch or failure, the stage is outside this set, so a return to the login page
        // is not autofilled.
        if (_stage is CitrixStage.Starting or CitrixStage.Login or CitrixStage.Code)
            _ = AutofillAsync();
    }

    private async Task AutofillAsync()
    {
        // Nothing is sent when both login and password are empty. Auto-submit needs MFA not
        // limited to the browser, no earlier submit and a non-empty password. For example, the
        // first load with both values submits; a later login page after a "filled" reply with
        // submitted true is only filled.
        if (_page is null || (string.IsNullOrEmpty(_session.Login) && string.IsNullOrEmpty(_session.Password))) return;
        var allow = _session.Settings.Mfa != CitrixMfaMode.BrowserOnly && !_submitUsed
            && !string.IsNullOrEmpty(_session.Password);
        await _page.RunAsync(CitrixScripts.Autofill(_page.Nonce, _page.Origin, _session.Login, _session.Password ?? "", allow, _session.Settings.Mfa));
    }

    /// <summary>
    /// Handles messages posted back by the injected scripts. Any message type not listed here is
    /// ignored.
    /// </summary>
    private void OnPageMessage(string type, JsonElement message)
    {
        switch (type)
        {
            case "filled":
            {
                var submitted = CitrixPageClient.Bool(message, "submitted");
                // Once set, this is never reset here, so every later autofill runs without
                // submitting.
                if (submitted) _submitUsed = true;
                _log.Write("Wpisano login" + (CitrixPageClient.Bool(message, "user") ? "" : " (bez pola loginu)")
                           + " i hasło" + (submitted ? ", wysłano formularz" : ""));
                Status = L.T(submitted ? "ui.citrix.status.filledSubmitted" : "ui.citrix.status.filled");
                break;
            }
            case "refilled":
                _log.Write("Portal ponownie pokazał pole hasła – wpisano ponownie, bez wysyłania");
                Status = L.T("ui.citrix.status.refilled");
                break;
            case "otpField":
                _log.Write("Portal pyta o kod MFA");
                // In browser-only mode the user types the code on the page itself, so the app's
                // code bar stays hidden.
                if (_session.Settings.Mfa == CitrixMfaMode.BrowserOnly)
                {
                    Status = L.T("ui.citrix.status.codeOnPage");
                }
                else
                {
                    CodeBarVisible = true;
                    Stage = CitrixStage.Code;
                    Status = L.T("ui.citrix.status.codeNeeded");
                }
                break;
            case "code":
                if (CitrixPageClient.Bool(message, "ok"))
                {
                    _log.Write("Kod MFA wpisany na stronie" + (CitrixPageClient.Bool(message, "submitted") ? " i wysłany" : ""));
                    Status = L.T("ui.citrix.status.codeSent");
                    // Returning to Login lets the next non-store portal page be autofilled again.
                    Stage = CitrixStage.Login;
                }
                else
                {
                    _log.Write("Nie wpisano kodu MFA: " + (CitrixPageClient.Str(message, "reason") ?? "?"));
                    CodeError = L.T("ui.citrix.info.codeNoField");
                }
                break;
        }
    }

    /// <summary>
    /// NormalizeCode returns null for input it rejects. The box is cleared before sending, which
    /// also clears any error. RunAsync returning false means the script was not run on the portal
    /// page. The page's own "code" message then reports whether a field was found.
    /// </summary>
    private async Task SubmitCodeAsync()
    {
        if (_page is null) return;
        var code = CitrixPortal.NormalizeCode(_code);
        if (code is null) { CodeError = L.T("ui.citrix.info.codeInvalid"); return; }
        CodeText = "";
        var sent = await _page.RunAsync(CitrixScripts.SubmitCode(_page.Nonce, _page.Origin, code));
        if (!sent)
        {
            _log.Write("Kod MFA nie wysłany – strona poza portalem");
            CodeError = L.T("ui.citrix.info.codeNoField");
        }
    }

    /// <summary>
    /// Resolves the path against the store base, which callers check is set before posting.
    /// </summary>
    private CitrixFetchRequest Post(string relative, string body, string accept)
        => new("POST", new Uri(_storeBase!, relative), body, accept);

    /// <summary>
    /// Logs the method, the log-safe URL and either the status plus media type or the error. For
    /// example, "text/html; charset=utf-8" is logged as "text/html".
    /// </summary>
    private async Task<CitrixFetchResult> FetchAsync(CitrixFetchRequest request)
    {
        var result = await _page!.FetchAsync(request, _closing.Token);
        _log.Write($"{request.Method} {CitrixPortal.ForLog(request.Url.AbsoluteUri)} → "
                   + (result.Ok ? $"{result.Status} {result.ContentType.Split(';')[0]}" : "błąd: " + result.Error));
        return result;
    }

    public async Task EnumerateAsync()
    {
        if (_page is null || _storeBase is null || _busy) return;
        _busy = true;
        RelayCommand.Refresh();
        try
        {
            Stage = CitrixStage.Store;
            Status = L.T("ui.citrix.status.listing");

            // The configuration reply is logged but not inspected.
            await FetchAsync(Post("Home/Configuration", "", "application/xml, text/xml, */*"));

            var list = await FetchAsync(Post("Resources/List", "format=json&resourceDetails=Default", "application/json, */*"));
            // When the first reply is not a resource list and the auth-methods request succeeds, a
            // gateway login path taken from it is posted and the list is requested again. Without
            // such a path, the first reply is kept.
            if (!CitrixStoreFront.IsResourceList(list) && await FetchAsync(Post("Authentication/GetAuthMethods", "", "application/xml, text/xml, */*")) is { Ok: true } methods)
            {
                var gateway = CitrixStoreFront.GatewayLoginPath(methods.Text);
                if (gateway is not null)
                {
                    await FetchAsync(Post(gateway, "", "application/xml, text/xml, */*"));
                    list = await FetchAsync(Post("Resources/List", "format=json&resourceDetails=Default", "application/json, */*"));
                }
            }
            // Once the window is closing, the method leaves without touching the list or the
            // stage.
            if (_closing.IsCancellationRequested) return;

            List<CitrixResource> resources;
            // A failed fetch passes null to the parser. A FormatException switches to Manual,
            // where the user works on the page directly.
            try { resources = CitrixStoreFront.ParseResources(list.Ok ? list.Text : null); }
            catch (FormatException error)
            {
                _log.Write("Lista zasobów nieczytelna: " + error.Message);
                Stage = CitrixStage.Manual;
                Status = L.T("ui.citrix.status.manual");
                return;
            }
            _log.Write($"Zasoby: {resources.Count} ({resources.Count(r => r.IsDesktop)} pulpitów)");

            Resources.Clear();
            // Desktops are listed first, then resources are sorted by name, case-insensitively in
            // the current culture.
            foreach (var resource in resources.OrderBy(r => r.IsDesktop ? 0 : 1).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
                Resources.Add(new CitrixResourceRow(resource));

            var match = CitrixStoreFront.Find(resources, _session.Settings.ResourceName);
            _log.Write("Dopasowanie zasobu: " + match.Kind + (match.Resource is not null ? " – " + match.Resource.Name : ""));

            // Bez nazwy w ustawieniach jedyny dostępny zasób nie wymaga wyboru.
            var chosen = match.Resource
                         ?? (match.Kind == CitrixMatchKind.NoName && resources.Count == 1 ? resources[0] : null);
            // _busy is cleared before the call because LaunchAsync returns immediately while it is
            // set. The finally block below clears it again after the launch.
            if (chosen is not null)
            {
                SelectedResource = Resources.FirstOrDefault(r => ReferenceEquals(r.Resource, chosen));
                _busy = false;
                await LaunchAsync(chosen);
                return;
            }

            // The first row whose resource is among the match candidates is preselected. With no
            // candidates, the selection becomes null.
            SelectedResource = Resources.FirstOrDefault(r => match.Candidates.Contains(r.Resource));
            Stage = CitrixStage.Choose;
            Status = L.T("ui.citrix.status.choose");

            // Only one warning appears: not found, ambiguous, or, when no name problem applies, an
            // empty store.
            if (match.Kind == CitrixMatchKind.NotFound)
                Info.Show(InfoBarSeverity.Warning, L.T("ui.citrix.info.notFoundTitle"),
                    L.F("ui.citrix.info.notFound", ("name", _session.Settings.ResourceName ?? "")));
            else if (match.Kind == CitrixMatchKind.Ambiguous)
                Info.Show(InfoBarSeverity.Warning, null,
                    L.F("ui.citrix.info.ambiguous", ("name", _session.Settings.ResourceName ?? "")));
            else if (resources.Count == 0)
                Info.Show(InfoBarSeverity.Warning, null, L.T("ui.citrix.resources.empty"));
        }
        catch (OperationCanceledException) { }
        finally
        {
            _busy = false;
            RelayCommand.Refresh();
        }
    }

    private async Task LaunchSelectedAsync()
    {
        // The selection is read once, so a change during the launch does not switch the resource.
        var row = _selected;
        if (row is not null) await LaunchAsync(row.Resource);
    }

    public async Task LaunchAsync(CitrixResource resource)
    {
        // The same guard as EnumerateAsync applies, so a launch requested during a listing or
        // another launch is dropped.
        if (_page is null || _storeBase is null || _busy) return;
        _busy = true;
        RelayCommand.Refresh();
        try
        {
            Info.IsOpen = false;
            Stage = CitrixStage.Launching;
            Status = L.F("ui.citrix.status.launching", ("name", resource.Name));
            _log.Write("Uruchamiam zasób: " + resource.Name);

            // A null status address skips polling and goes straight to the ICA request.
            var status = CitrixStoreFront.LaunchStatus(_storeBase, resource);
            if (status is not null)
                for (var poll = 0; poll < MaxStatusPolls; poll++)
                {
                    var answer = await FetchAsync(new CitrixFetchRequest("POST", status, CitrixStoreFront.LaunchStatusBody(resource), "application/json, */*"));
                    var state = CitrixStoreFront.ParseLaunchStatus(answer.Ok ? answer.Text : null);
                    // "failure" stops with an error, and any state other than "retry" ends
                    // polling. With PollSeconds 5, three retries followed by success wait about 15
                    // seconds.
                    if (state.Status == "failure")
                    {
                        _log.Write("Sklep odmówił uruchomienia: " + (state.ErrorId ?? "?"));
                        Fail(L.T("ui.citrix.info.launchFailedTitle"),
                            L.F("ui.citrix.info.launchFailed", ("error", state.ErrorId ?? "failure")));
                        return;
                    }
                    if (state.Status != "retry") break;
                    _log.Write($"Pulpit przygotowywany – ponowne sprawdzenie za {state.PollSeconds} s");
                    // The wait uses the closing token, so closing the window ends it through
                    // OperationCanceledException.
                    await _delay(TimeSpan.FromSeconds(state.PollSeconds), _closing.Token);
                }
            if (_closing.IsCancellationRequested) return;

            // The current Unix time in milliseconds is passed to the ICA address builder.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Uri launchIca;
            // An address the builder rejects with FormatException ends the launch with the
            // "launchurl" reason.
            try { launchIca = CitrixStoreFront.LaunchIca(_storeBase, resource, now); }
            catch (FormatException error)
            {
                _log.Write("Adres pliku ICA odrzucony: " + error.Message);
                Fail(L.T("ui.citrix.info.launchFailedTitle"), L.F("ui.citrix.info.noIca", ("status", "launchurl")));
                return;
            }
            var ica = await FetchAsync(new CitrixFetchRequest("GET", launchIca, null, "application/x-ica, */*"));
            // The reply must succeed and look like an ICA file. The shown status is the HTTP code
            // in invariant format, or the fetch error.
            if (!ica.Ok || !CitrixPortal.LooksLikeIca(ica.Text))
            {
                _log.Write("Odpowiedź nie jest plikiem ICA ("
                           + (ica.Ok ? $"{ica.Status} {ica.ContentType.Split(';')[0]}" : ica.Error) + ")");
                Fail(L.T("ui.citrix.info.launchFailedTitle"),
                    L.F("ui.citrix.info.noIca", ("status", ica.Ok ? ica.Status.ToString(System.Globalization.CultureInfo.InvariantCulture) : ica.Error ?? "")));
                return;
            }
            _log.Write($"Plik ICA pobrany ({ica.Text.Length} znaków)");

            // The launcher gets the ICA text and the log writer, and a false result is reported as
            // a missing Workspace client.
            if (!_launcher.Launch(ica.Text, _log.Write))
            {
                Fail(L.T("ui.citrix.info.noWorkspaceTitle"), L.T("ui.citrix.info.noWorkspace"));
                return;
            }
            Launched(L.F("ui.citrix.status.launched", ("name", resource.Name)));
        }
        catch (OperationCanceledException) { }
        finally
        {
            _busy = false;
            RelayCommand.Refresh();
        }
    }

    private void Launched(string status)
    {
        Stage = CitrixStage.Launched;
        Status = status;
        // The audit entry is written only when the session provides an audit callback.
        _session.Audit?.Invoke("citrix.launch", status);
    }

    private void Fail(string title, string message)
    {
        // Failed has no case of its own in StageText, so the default failed text is shown.
        Stage = CitrixStage.Failed;
        Status = message;
        Info.Show(InfoBarSeverity.Error, title, message);
    }

    // Plik ICA pobrany natywnie przez portal: uruchom go zamiast zostawiać w Pobranych.
    private void OnDownloadStarting(CitrixDownload download)
    {
        if (_portal is null) return;
        // Only ICA files from the portal origin are redirected to a path from the launcher. Every
        // other download is cancelled and a warning is shown.
        if (download.IsIca && CitrixPortal.IsSameOrigin(_portal, download.Url))
        {
            download.TargetPath = _launcher.NewIcaPath();
            _log.Write("Portal pobiera plik ICA – przejmuję go");
            Stage = CitrixStage.Launching;
            return;
        }
        download.Cancel = true;
        _log.Write("Zablokowano pobranie pliku spoza ICA: " + CitrixPortal.ForLog(download.Url));
        Info.Show(InfoBarSeverity.Warning, null,
            L.F("ui.citrix.info.downloadBlocked", ("name", download.SuggestedName ?? "")));
    }

    private void OnDownloadCompleted(CitrixDownload download, bool ok)
    {
        // A null target means the download was not taken over in OnDownloadStarting, so there is
        // nothing to launch.
        var path = download.TargetPath;
        if (path is null) return;
        if (!ok)
        {
            _log.Write("Pobieranie pliku ICA przerwane");
            Fail(L.T("ui.citrix.info.launchFailedTitle"), L.F("ui.citrix.info.noIca", ("status", "download")));
            return;
        }
        if (_launcher.LaunchFile(path, _log.Write))
            Launched(L.T("ui.citrix.status.launchedPortal"));
        else
            Fail(L.T("ui.citrix.info.noWorkspaceTitle"), L.T("ui.citrix.info.noWorkspace"));
    }

    // Portal sam uruchamia klienta przez protokół Workspace; pozostałe protokoły są blokowane.
    private void OnExternalLaunching(CitrixExternalLaunch launch)
    {
        // Every external launch is cancelled first. Only a Workspace scheme started from the
        // portal origin is reopened through _openUrl. An unparseable URI gives an empty scheme,
        // logged as "?".
        launch.Cancel = true;
        var scheme = Uri.TryCreate(launch.Uri, UriKind.Absolute, out var parsed) ? parsed.Scheme : "";
        if (_portal is not null && CitrixPortal.IsWorkspaceScheme(scheme)
            && CitrixPortal.IsSameOrigin(_portal, launch.InitiatorOrigin))
        {
            _log.Write("Portal uruchamia Citrix Workspace przez " + scheme + ":");
            _openUrl(launch.Uri);
            Launched(L.T("ui.citrix.status.launchedPortal"));
        }
        else
        {
            _log.Write("Zablokowano zewnętrzny protokół: " + (scheme.Length > 0 ? scheme : "?"));
        }
    }

    private void CopyField(CitrixFieldRow row)
    {
        // CanCopy is checked again here. If the clipboard copy fails, nothing is logged, audited
        // or shown.
        if (!row.CanCopy || !_copySecret(row.Field.Value)) return;
        _log.Write("Skopiowano pole „" + row.Label + "”");
        _session.Audit?.Invoke("password.copy", "Citrix: " + row.Label);
        Info.Show(InfoBarSeverity.Success, null, L.F("ui.citrix.info.copied", ("label", row.Label)));
    }

    /// <summary>
    /// Opens the URL through the shell and releases the process handle. Win32Exception and
    /// InvalidOperationException are swallowed, so a missing handler leaves no trace.
    /// </summary>
    private static void OpenInShell(string url)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true };
            System.Diagnostics.Process.Start(psi)?.Dispose();
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
