/*
 * Runs calls, audio and camera tests, ringtones, sounds and screen sharing inside one hidden
 * WebView2 page, and drives that page through a JSON request and reply protocol. Each command goes
 * through RequestAsync, which starts the engine on first use, gives the request a numeric id and
 * posts {id, op, args}. It then waits until OnMessage sees a reply whose "re" matches that id;
 * messages with "ev" are turned into the public events instead. The page and its assets come from
 * embedded resources, optionally gzip-compressed, served through WebResourceRequested. Teardown
 * clears the shared request, peer and SFU state after a start failure, a browser process failure
 * or disposal, and the next request starts the engine again. Attached view hosts form a stack, and
 * only the most recently attached one shows the view.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Localizer = RDPConnManager.Localization.L;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Terminal;
using E = System.Environment;
using L = RDPConnManager.Localization.L;

// Vienas paslėptas WebView2 egzempliorius visiems skambučiams ir pasirinkimo garsui.
// Puslapis ir jo ištekliai tiekiami iš "https://rcm-calls.local/" adreso per
// WebResourceRequested.

namespace RDPConnManager.Wpf.Services.Calls;

public sealed class CallEngine : ICallEngine, IAsyncDisposable
{
    /// <summary>
    /// ResourceName cuts the URI right after this prefix, so the trailing slash is what separates
    /// the host from the resource name; every filter, navigation, permission and capture check uses
    /// ordinal StartsWith against this value.
    /// </summary>
    private const string Origin = "https://rcm-calls.local/";

    /// <summary>
    /// Set when an SFU join begins and cleared on a failed join, leave, closeAll, a "disconnected"
    /// sfuState or Teardown; its only effect is that Teardown reports
    /// "disconnected"/"engineStopped" while a join or session is in progress.
    /// </summary>
    private bool _sfu;

    public CallEngine() { }

    /// <summary>
    /// Used only by IsPolite when a peer is created; when it is null or empty, the initiator flag
    /// decides politeness instead.
    /// </summary>
    public string? LocalUserId { get; set; }

    /// <summary>
    /// Start task shared by every caller until it completes; Teardown sets it to null so the next
    /// request builds a new browser process.
    /// </summary>
    private Task? _init;
    /// <summary>
    /// Off-screen parking window that owns the controller while no view host is attached; it
    /// survives Teardown and is disposed only in DisposeAsync.
    /// </summary>
    private System.Windows.Interop.HwndSource? _window;
    private CoreWebView2Controller? _controller;
    private CoreWebView2? _core;
    /// <summary>
    /// Completed by the page's "ready" event and failed by Teardown, so a startup that is still
    /// waiting fails at once instead of after the 20 s limit.
    /// </summary>
    private TaskCompletionSource? _ready;

    /// <summary>
    /// Open requests keyed by id; each entry lives only while its RequestAsync call is awaiting,
    /// because the finally block removes it.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<JsonElement>> _pending = [];
    /// <summary>
    /// Progress sinks for requests that asked for them, looked up by the "re" field of "progress"
    /// events.
    /// </summary>
    private readonly Dictionary<int, IProgress<string>> _progress = [];
    /// <summary>
    /// Peers this side believes are open; Teardown reports each one as Failed.
    /// </summary>
    private readonly HashSet<string> _peers = [];
    /// <summary>
    /// Operation name of each open request, so a failure reply can be turned into an
    /// operation-specific message by ErrorText.
    /// </summary>
    private readonly Dictionary<int, string> _ops = [];
    /// <summary>
    /// Incremented before use, so the first request id is 1.
    /// </summary>
    private int _nextId;
    private bool _disposed;
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public event Action<double>? MicLevel;
    public event Action<string, CallSignal>? SignalReady;
    public event Action<string, PeerState>? PeerStateChanged;
    public event Action<string, double>? PeerLevel;
    public event Action? ScreenShareEnded;
    public event Action<string, string?>? SfuStateChanged;
    public event Action<CameraStats>? CameraStatsChanged;
    // ESC paspaustas rodomame vaizde.
    public event Action? ViewEscape;

    public Task InitializeAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Po ankstesnio gedimo ar atšaukimo bandoma iš naujo.
        if (_init is { IsFaulted: true } or { IsCanceled: true })
            _init = null;
        // Callers that arrive before startup finishes share one StartAsync task; a completed task
        // stays cached, so later calls return immediately.
        return _init ??= StartAsync();
    }

    private async Task StartAsync()
    {
        // Refuses to start when SshTerminalView reports no WebView2 runtime, before any folder or
        // window is created.
        if (!SshTerminalView.RuntimeAvailable)
            throw new InvalidOperationException(Localizer.T("callengine.errors.noRuntime"));
        try
        {
            // Calls get their own user data folder under LocalApplicationData, separate from other
            // WebView2 profiles.
            var folder = Path.Combine(E.GetFolderPath(E.SpecialFolder.LocalApplicationData),
                "RDPConnManager", "WebView2Calls");
            // These switches let audio start without a user click and keep timers and rendering
            // running while the window is hidden, occluded or off-screen.
            var options = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling " +
                "--disable-renderer-backgrounding --disable-backgrounding-occluded-windows");
            var environment = await CoreWebView2Environment.CreateAsync(null, folder, options);

            // Paslėptas laikinas HWND, kol vaizdas neprijungtas prie jokio lango.
            _window ??= new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters("RcmCallEngine")
            {
                WindowStyle = unchecked((int)0x80000000),   // WS_POPUP - negauna fokuso
                ExtendedWindowStyle = 0x08000000 | 0x00000080, // NOACTIVATE | TOOLWINDOW
                PositionX = -32000, PositionY = -32000, Width = 16, Height = 16,
            });
            // The controller starts out inside the hidden parking window; ApplyView later moves it
            // under a real host window.
            _controller = await environment.CreateCoreWebView2ControllerAsync(_window.Handle);
            _controller.Bounds = new Rectangle(0, 0, 16, 16);
            // Tamsus fonas už vaizdo.
            _controller.DefaultBackgroundColor = Color.FromArgb(255, 20, 21, 25);
            _controller.IsVisible = true;
            // ESC vaizde praneša ViewEscape.
            _controller.AcceleratorKeyPressed += (_, e) =>
            {
                // Only the key-down event raises ViewEscape, so one press does not fire twice for
                // down and up.
                if (e.VirtualKey == 27 && e.KeyEventKind == CoreWebView2KeyEventKind.KeyDown)
                    ViewEscape?.Invoke();
            };

            // _core being non-null is what the Stop and Close methods check to avoid starting the
            // engine just to stop something.
            var core = _core = _controller.CoreWebView2;
            var settings = core.Settings;
            // DevTools are enabled only while a debugger is attached.
            settings.AreDevToolsEnabled = Debugger.IsAttached;
            settings.AreDefaultContextMenusEnabled = false;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;

            // The pattern covers every path under Origin, so each page request for this host is
            // answered locally by Resource.
            core.AddWebResourceRequestedFilter("https://rcm-calls.local/*", CoreWebView2WebResourceContext.All);
            // Unknown or rejected names get a 404 from Resource, so nothing under this host is
            // loaded from the network.
            core.WebResourceRequested += (_, e) =>
                e.Response = Resource(core.Environment, e.Request.Uri);
            // Navigacija galima tik į savo adresą.
            core.NavigationStarting += (_, e) =>
                e.Cancel = !e.Uri.StartsWith(Origin, StringComparison.Ordinal);
            // Marking the request handled suppresses every popup or new window the page tries to
            // open.
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += OnPermission;
            core.ScreenCaptureStarting += OnScreenCapture;
            // No client certificate is ever offered, and handling the event stops any selection
            // dialog.
            core.ClientCertificateRequested += (_, e) =>
            {
                e.SelectedCertificate = null;
                e.Handled = true;
            };
            // Any server certificate error cancels the request instead of continuing.
            core.ServerCertificateErrorDetected += (_, e) =>
                e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;

            core.WebMessageReceived += OnMessage;
            core.ProcessFailed += OnProcessFailed;

            // Created before Navigate so the page's "ready" message always has something to
            // complete; continuations run asynchronously, off the message handler.
            _ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            core.Navigate(Origin + "engine.html");
            // A page that never sends "ready" throws a TimeoutException after 20 s, which the
            // catch below turns into a start failure.
            await _ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // Hosts attached while startup was in progress get the controller and view mode only
            // now.
            ApplyView();
        }
        catch (Exception ex) when (ex is Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException
            or COMException or IOException or UnauthorizedAccessException or TimeoutException)
        {
            // Teardown resets _init and the other shared state, so the next InitializeAsync
            // retries from scratch; the original error is kept as the inner exception.
            Teardown();
            throw new InvalidOperationException(Localizer.F("callengine.errors.startFailed", ("error", ex.Message)), ex);
        }
    }

    /// <summary>
    /// Allows only microphone, camera and autoplay, and only for pages under Origin; everything
    /// else is denied. Handled is set in both cases, so no prompt is ever shown. For example, a
    /// camera request from engine.html is allowed, while a geolocation request from the same page
    /// is denied.
    /// </summary>
    private static void OnPermission(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        var safe = e.Uri.StartsWith(Origin, StringComparison.Ordinal) &&
                   e.PermissionKind is CoreWebView2PermissionKind.Microphone
                   or CoreWebView2PermissionKind.Camera or CoreWebView2PermissionKind.Autoplay;
        e.State = safe ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        e.Handled = true;
    }

    private static void OnScreenCapture(object? sender, CoreWebView2ScreenCaptureStartingEventArgs e)
    {
        // Tik iš savo adreso.
        var uri = e.OriginalSourceFrameInfo?.Source ?? (sender as CoreWebView2)?.Source ?? "";
        // When neither the frame nor the sender has a source, the empty string fails the prefix
        // check, so the capture is cancelled.
        e.Cancel = !uri.StartsWith(Origin, StringComparison.Ordinal);
        e.Handled = true;
    }

    /// <summary>
    /// After a browser process failure, the engine is torn down, and the next request starts a new
    /// one.
    /// </summary>
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e) => Teardown();

    /// <summary>Visi laukiantys prašymai ir ryšiai laikomi prarastais, procesas uždaromas.</summary>
    private void Teardown()
    {
        // Waiters are copied before the dictionaries are cleared; the failures are raised
        // afterwards, and the later removals in RequestAsync's finally find nothing to remove.
        var pending = _pending.Values.ToList();
        _pending.Clear();
        _progress.Clear();
        _ops.Clear();
        foreach (var tcs in pending)
            tcs.TrySetException(new InvalidOperationException(L.T("callengine.errors.stopped")));
        // Each tracked peer is reported as Failed, iterating over a copy so handlers can call
        // ClosePeerAsync without changing the set during the loop.
        foreach (var peer in _peers.ToList())
            PeerStateChanged?.Invoke(peer, PeerState.Failed);
        _peers.Clear();
        if (_sfu)
        {
            _sfu = false;
            SfuStateChanged?.Invoke("disconnected", "engineStopped");
        }
        // Errors from closing an already broken controller are ignored so the rest of the reset
        // still runs.
        try { _controller?.Close(); } catch (Exception ex) when (ex is COMException or InvalidOperationException) { }
        _controller = null;
        _core = null;
        _ready?.TrySetException(new InvalidOperationException(L.T("callengine.errors.stopped")));
        _ready = null;
        _init = null; // kitas InitializeAsync kurs procesą iš naujo
        _backgroundKey = null; // naujame procese vaizdo fono dar nėra
    }

    /// <summary>
    /// Maps a request URI to an embedded stream, returning 404 when ResourceName rejects the URI or
    /// no resource matches.
    /// </summary>
    private static CoreWebView2WebResourceResponse Resource(CoreWebView2Environment environment, string uri)
    {
        var name = ResourceName(uri);
        var stream = name == null ? null : OpenResource(name);
        if (stream == null)
            return environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        return environment.CreateWebResourceResponse(stream, 200, "OK",
            "Content-Type: " + ContentType(name) + "\r\nCache-Control: no-store");
    }

    /// <summary>URI -> vidinis išteklio vardas. Atsijojama: tik savo adresas, be
    /// poaplankių kelių ir be užklausos.</summary>
    public static string? ResourceName(string uri)
    {
        if (!uri.StartsWith(Origin, StringComparison.Ordinal))
            return null;
        var rest = uri[Origin.Length..].Split('?', '#')[0];
        // Leidžiamas vienas "fx/" poaplankis.
        var file = rest.StartsWith("fx/", StringComparison.Ordinal) ? rest[3..] : rest;
        if (file.Length == 0 || file.IndexOfAny(['/', '\\']) >= 0 || file.Contains("..", StringComparison.Ordinal))
            return null;
        // The "fx/" prefix is kept, so the embedded name becomes "calls/fx/a.js".
        return rest;
    }

    /// <summary>
    /// Looks up "calls/" + name first, then the same name with ".gz". A compressed resource is
    /// fully inflated into memory, and the returned stream is at position 0. It returns null when
    /// neither resource exists.
    /// </summary>
    public static Stream? OpenResource(string name)
    {
        var assembly = typeof(CallEngine).Assembly;
        var direct = assembly.GetManifestResourceStream("calls/" + name);
        if (direct != null) return direct;
        // Ištekliai gali būti suglaudinti į `.gz`.
        using var gz = assembly.GetManifestResourceStream("calls/" + name + ".gz");
        if (gz == null) return null;
        var mem = new MemoryStream();
        using (var unzip = new GZipStream(gz, CompressionMode.Decompress))
            unzip.CopyTo(mem);
        mem.Position = 0;
        return mem;
    }

    /// <summary>
    /// The extension is matched exactly as written, so ".JS" or an unlisted type is served as
    /// application/octet-stream.
    /// </summary>
    public static string ContentType(string name) => Path.GetExtension(name) switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".wasm" => "application/wasm",
        ".jpg" => "image/jpeg",
        ".png" => "image/png",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Sends one command and returns the page's "result" value. A timeout becomes a localized
    /// InvalidOperationException, a failure reply surfaces as CallEngineException, and a stopped
    /// engine fails with the "stopped" text.
    /// </summary>
    private async Task<JsonElement> RequestAsync(string op, object? args = null, TimeSpan? timeout = null,
                                                 IProgress<string>? progress = null, bool userGesture = false)
    {
        // Every command can start the engine, which is why the Stop methods check _core first.
        await InitializeAsync();
        var core = _core ?? throw new InvalidOperationException(L.T("callengine.errors.stopped"));
        var id = ++_nextId;
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered before it is posted, so even an immediate reply finds its
        // waiter.
        _pending[id] = tcs;
        _ops[id] = op;
        if (progress != null) _progress[id] = progress;
        try
        {
            // Wire shape is {id, op, args} using ApiCrypto.Json options; args is null for commands
            // without arguments.
            var message = JsonSerializer.Serialize(new { id, op, args }, ApiCrypto.Json);
            if (userGesture)
                await DispatchWithGestureAsync(core, message);
            else
                core.PostWebMessageAsJson(message);
            // The default limit is 30 s; callers pass longer limits for echo tests, TURN tests,
            // SFU joins and screen sharing.
            return await tcs.Task.WaitAsync(timeout ?? DefaultTimeout);
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException(L.T("callengine.errors.timeout"));
        }
        finally
        {
            // Once removed, a late reply for this id is dropped by OnMessage because the lookup
            // fails.
            _pending.Remove(id);
            _progress.Remove(id);
            _ops.Remove(id);
        }
    }

    /// <summary>Žinutė perduodama per DevTools protokolą kaip vartotojo gesto metu
    /// įvykdytas kodas; nepavykus siunčiama įprasta žinute.</summary>
    private static async Task DispatchWithGestureAsync(CoreWebView2 core, string message)
    {
        // Runs the same dispatch the page uses for posted messages, but marked as a user gesture;
        // the answer still arrives as a normal reply with the request id.
        try
        {
            // message paeina iš JsonSerializer, todėl JS literalas yra tos pačios sintaksės.
            var expr = "window.rcmEngine.dispatch(" + message + ")";
            // awaitPromise is false, so the protocol call returns as soon as dispatch has been
            // invoked and does not wait for the operation.
            await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                System.Text.Json.JsonSerializer.Serialize(new { expression = expr, userGesture = true, awaitPromise = false }));
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
        {
            // If the protocol call fails, the command is still delivered, just without gesture
            // status.
            core.PostWebMessageAsJson(message);
        }
    }

    /// <summary>
    /// Handles two message kinds: replies, which carry a numeric "re" and no "ev", and events,
    /// which carry "ev". Unparsable or non-object messages are ignored.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch (JsonException) { return; }
        if (root.ValueKind != JsonValueKind.Object) return;

        // "progress" events also carry "re", so the "ev" check keeps them out of the reply path.
        if (root.TryGetProperty("re", out var re) && re.ValueKind == JsonValueKind.Number &&
            !root.TryGetProperty("ev", out _))
        {
            // Replies for ids that timed out, completed or were cleared by Teardown are dropped.
            if (!_pending.TryGetValue(re.GetInt32(), out var tcs)) return;
            // Success needs "ok" to be literally true. The result is cloned so it outlives the
            // parsed document, and a missing result yields a default element whose ValueKind
            // callers check. Anything else becomes a CallEngineException carrying the error name
            // and text chosen for the operation.
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                tcs.TrySetResult(root.TryGetProperty("result", out var result) ? result.Clone() : default);
            else
                tcs.TrySetException(new CallEngineException(
                    Str(root, "error"),
                    ErrorText(Str(root, "error"), Str(root, "message"),
                              _ops.GetValueOrDefault(re.GetInt32()))));
            return;
        }

        switch (Str(root, "ev"))
        {
            case "ready":
                _ready?.TrySetResult();
                break;
            case "levels":
                // Mic level and per-peer levels are reported separately; non-numeric values are
                // skipped one by one.
                if (root.TryGetProperty("mic", out var mic) && mic.ValueKind == JsonValueKind.Number)
                    MicLevel?.Invoke(mic.GetDouble());
                if (root.TryGetProperty("peers", out var peers) && peers.ValueKind == JsonValueKind.Object)
                    foreach (var prop in peers.EnumerateObject())
                        if (prop.Value.ValueKind == JsonValueKind.Number)
                            PeerLevel?.Invoke(prop.Name, prop.Value.GetDouble());
                break;
            case "signal":
                // A signal needs both peer and kind; data may be null and is passed on as is.
                if (Str(root, "peer") is { } sigPeer && Str(root, "kind") is { } kind)
                    SignalReady?.Invoke(sigPeer, new CallSignal(kind, Str(root, "data")));
                break;
            case "peerState":
                if (Str(root, "peer") is { } stPeer)
                {
                    // An unknown or missing state maps to New; a closed peer leaves _peers so a
                    // later Teardown does not report it as Failed.
                    var state = ParseState(Str(root, "state"));
                    if (state == PeerState.Closed) _peers.Remove(stPeer);
                    PeerStateChanged?.Invoke(stPeer, state);
                }
                break;
            case "progress":
                // Example: {"ev":"progress","re":4,"stage":"recording","seconds":3} reports the
                // recording text with 3 to request 4's sink; "connecting" has its own text, and
                // any other or missing stage reports the playing text.
                if (root.TryGetProperty("re", out var rp) && rp.ValueKind == JsonValueKind.Number &&
                    _progress.TryGetValue(rp.GetInt32(), out var prog))
                {
                    var seconds = root.TryGetProperty("seconds", out var s) && s.ValueKind == JsonValueKind.Number
                        ? s.GetInt32() : 0;
                    prog.Report(Str(root, "stage") switch
                    {
                        "connecting" => Localizer.T("callengine.echo.connecting"),
                        "recording" => Localizer.F("callengine.echo.recording", ("seconds", (object)seconds)),
                        _ => Localizer.T("callengine.echo.playing"),
                    });
                }
                break;
            case "screenEnded":
                ScreenShareEnded?.Invoke();
                break;
            case "sfuState":
                if (Str(root, "state") is { } sfuState)
                {
                    // The page's own disconnect clears _sfu, so Teardown will not report a second
                    // disconnect.
                    if (sfuState == "disconnected") _sfu = false;
                    SfuStateChanged?.Invoke(sfuState, Str(root, "reason"));
                }
                break;
            case "camStats":
                CameraStatsChanged?.Invoke(ParseCameraStats(root));
                break;
        }
    }

    /// <summary>
    /// Returns null when the property is missing or not a string, including JSON null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Skaičiai suapvalinami; neskaitinėms reikšmėms grąžinamas 0.</summary>
    public static CameraStats ParseCameraStats(JsonElement e)
    {
        // Same rounding as the class-level Int: 29.6 fps becomes 30, and a missing or non-numeric
        // value becomes 0.
        static int Int(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                ? (int)Math.Round(v.GetDouble()) : 0;
        // Only a literal true counts as measured.
        var measured = e.TryGetProperty("measured", out var m) && m.ValueKind == JsonValueKind.True;
        // A missing effect is reported as "off".
        return new CameraStats(Int(e, "width"), Int(e, "height"), Int(e, "fps"), measured,
            Str(e, "effect") ?? "off", Int(e, "level"), Int(e, "ms"));
    }

    /// <summary>
    /// Any unrecognised or null state falls back to New.
    /// </summary>
    public static PeerState ParseState(string? state) => state switch
    {
        "connecting" => PeerState.Connecting,
        "connected" => PeerState.Connected,
        "disconnected" => PeerState.Disconnected,
        "failed" => PeerState.Failed,
        "closed" => PeerState.Closed,
        _ => PeerState.New,
    };

    /// <summary>Klaidos tekstas pagal operaciją: kamerai, ekrano bendrinimui ir SFU
    /// prisijungimui - savi pranešimai.</summary>
    public static string ErrorText(string? name, string? message, string? op) => op switch
    {
        "camera" or "previewStart" => name switch
        {
            "NotAllowedError" or "SecurityError" => Localizer.T("callengine.errors.cameraDenied"),
            "NotFoundError" or "OverconstrainedError" => Localizer.T("callengine.errors.cameraNotFound"),
            "NotReadableError" or "AbortError" => Localizer.T("callengine.errors.cameraBusy"),
            _ => ErrorText(name, message),
        },
        "screenStart" => name switch
        {
            "NotAllowedError" or "AbortError" => Localizer.T("callengine.errors.screenCancelled"),
            "NotSupportedError" or "InvalidStateError" or "TypeError" => Localizer.T("callengine.errors.screenUnsupported"),
            _ => ErrorText(name, message),
        },
        "sfuJoin" => name is "NotAllowedError" or "SecurityError" or "NotFoundError"
            or "NotReadableError" or "OverconstrainedError"
            ? ErrorText(name, message)
            : Localizer.T("callengine.errors.sfuFailed"),
        _ => ErrorText(name, message),
    };

    /// <summary>Klaidos. DOMException vardai ir TURN diagnostikos žymės paverčiami
    /// pranešimais; kitais atvejais rodoma pati klaidos žinutė.</summary>
    public static string ErrorText(string? name, string? message) => name switch
    {
        "NotAllowedError" or "SecurityError" => Localizer.T("callengine.errors.micDenied"),
        "NotFoundError" => Localizer.T("callengine.errors.micNotFound"),
        "NotReadableError" or "AbortError" => Localizer.T("callengine.errors.micBusy"),
        "OverconstrainedError" => Localizer.T("callengine.errors.deviceMissing"),
        "timeout" => Localizer.T("callengine.turn.timeout"),
        "noRelay" => Localizer.T("callengine.turn.noRelay"),
        "noUrls" => Localizer.T("callengine.turn.noUrls"),
        "connectFailed" => Localizer.T("callengine.errors.connectFailed"),
        _ => Localizer.F("callengine.errors.engine", ("error", (object)(string.IsNullOrWhiteSpace(message) ? name : message)!)),
    };

    // -- Komandos ----------------------------------------------------------

    public async Task<IReadOnlyList<AudioDevice>> GetDevicesAsync()
    {
        // Entries without both id and kind are skipped, a missing label falls back to the id, and
        // a non-array result gives an empty list.
        var result = await RequestAsync("devices");
        var list = new List<AudioDevice>();
        if (result.ValueKind == JsonValueKind.Array)
            foreach (var d in result.EnumerateArray())
                if (Str(d, "id") is { } id && Str(d, "kind") is { } kind)
                    list.Add(new AudioDevice(id, Str(d, "label") ?? id, kind));
        return list;
    }

    public async Task StartMicTestAsync(AudioSettings settings) =>
        await RequestAsync("micTestStart", new { settings });

    public async Task StopMicTestAsync()
    {
        // Like the other Stop and Close commands, this does nothing when the engine is not
        // running, so stopping never starts a browser process.
        if (_core != null)
            await RequestAsync("micTestStop");
    }

    public async Task PlayTestSoundAsync(AudioSettings settings) =>
        await RequestAsync("testSound", new { settings });

    /// <summary>Trukmė ribojama iki [1, 30] s.</summary>
    public async Task<EchoTestResult> RunEchoTestAsync(AudioSettings settings, int seconds,
                                                       IProgress<string>? progress = null)
    {
        // Example: 0 becomes 1 and 45 becomes 30.
        seconds = Math.Clamp(seconds, 1, 30);
        try
        {
            // The limit grows with the test length: 10 s gives 10*2+40 = 60 s.
            var result = await RequestAsync("echoTest", new { settings, seconds },
                timeout: TimeSpan.FromSeconds(seconds * 2 + 40), progress: progress);
            // A missing or non-numeric peak is reported as 0 with success still true.
            var peak = result.ValueKind == JsonValueKind.Object && result.TryGetProperty("peak", out var p) &&
                       p.ValueKind == JsonValueKind.Number ? p.GetDouble() : 0;
            return new EchoTestResult(true, peak, null);
        }
        catch (InvalidOperationException ex)
        {
            // Covers timeouts, a stopped engine, start failures and CallEngineException, which
            // derives from InvalidOperationException; each becomes a failed result with its
            // message instead of an exception.
            return new EchoTestResult(false, 0, ex.Message);
        }
    }

    public async Task<TurnTestResult> TestTurnAsync(TurnCredentials turn)
    {
        try
        {
            // The test forces relay-only ICE, so it succeeds only through the TURN server; the 60
            // s limit replaces the default.
            var result = await RequestAsync("turnTest",
                new { turn.Urls, turn.Username, turn.Credential, policy = "relay" },
                TimeSpan.FromSeconds(60));
            // A reply without an object result is reported with the timeout text.
            if (result.ValueKind != JsonValueKind.Object)
                return new TurnTestResult(false, null, null, Localizer.T("callengine.errors.timeout"));
            var ok = result.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            int? rtt = result.TryGetProperty("rtt", out var r) && r.ValueKind == JsonValueKind.Number
                ? r.GetInt32() : null;
            // On failure, the "error" value serves as both name and message, so an unmapped code
            // is shown verbatim in the generic engine text.
            return ok
                ? new TurnTestResult(true, Str(result, "protocol"), rtt, null)
                : new TurnTestResult(false, null, null, ErrorText(Str(result, "error"), Str(result, "error")));
        }
        catch (InvalidOperationException ex)
        {
            return new TurnTestResult(false, null, null, ex.Message);
        }
    }

    /// <summary>
    /// With a local id, the side whose id sorts higher (ordinal) is polite: "b" against "a" is
    /// polite and "a" against "b" is not, so two distinct ids always give opposite roles. Without a
    /// local id, the non-initiator is polite.
    /// </summary>
    public static bool IsPolite(string? myId, string peerId, bool initiator) =>
        !string.IsNullOrEmpty(myId) ? string.CompareOrdinal(myId, peerId) > 0 : !initiator;

    public async Task CreatePeerAsync(string peerUserId, TurnCredentials turn, AudioSettings settings, bool initiator)
    {
        // The peer is tracked before the request, so a Teardown during creation still reports it
        // as Failed.
        _peers.Add(peerUserId);
        await RequestAsync("createPeer", new
        {
            peer = peerUserId,
            iceServers = new[] { new { urls = turn.Urls, username = turn.Username, credential = turn.Credential } },
            policy = "relay",
            settings,
            initiator,
            polite = IsPolite(LocalUserId, peerUserId, initiator),
        });
    }

    /// <summary>Prisijungia prie SFU; nepavykus _sfu būsena atstatoma.</summary>
    public async Task JoinSfuAsync(CallSfuAccess access, TurnCredentials turn, AudioSettings settings)
    {
        // Set before awaiting so a Teardown during the join reports the SFU as disconnected.
        _sfu = true;
        try
        {
            // Joins get 45 s instead of the default 30 s.
            await RequestAsync("sfuJoin", new
            {
                url = access.Url, token = access.Token,
                iceServers = new[] { new { urls = turn.Urls, username = turn.Username, credential = turn.Credential } },
                policy = "relay",
                settings,
            }, timeout: TimeSpan.FromSeconds(45));
        }
        catch
        {
            // Any failure, including timeout and Teardown, clears the flag before rethrowing.
            _sfu = false;
            throw;
        }
    }

    public async Task LeaveSfuAsync()
    {
        // Cleared even when the engine is not running, in which case no request is sent.
        _sfu = false;
        if (_core != null)
            await RequestAsync("sfuLeave");
    }

    public async Task ApplySignalAsync(string peerUserId, CallSignal signal) =>
        await RequestAsync("signal", new { peer = peerUserId, kind = signal.Kind, data = signal.Data });

    public async Task ClosePeerAsync(string peerUserId)
    {
        // Local tracking drops the peer even when no engine is running to notify.
        _peers.Remove(peerUserId);
        if (_core != null)
            await RequestAsync("closePeer", new { peer = peerUserId });
    }

    public async Task CloseAllAsync()
    {
        // Clears all local peer and SFU tracking before asking the page to close everything.
        _peers.Clear();
        _sfu = false;
        if (_core != null)
            await RequestAsync("closeAll");
    }

    public async Task SetMutedAsync(bool muted)
    {
        if (_core != null)
            await RequestAsync("mute", new { muted });
    }

    public async Task ApplyAudioSettingsAsync(AudioSettings settings)
    {
        // Settings are not pushed to an engine that is not running; the background image is synced
        // first so it is present when the settings select the custom effect.
        if (_core == null) return;
        await SyncBackgroundAsync(settings);
        await RequestAsync("applySettings", new { settings });
    }

    /// <summary>Vaizdo fono paveikslas siunčiamas procesui tik tada, kai pasikeičia
    /// jo raktas.</summary>
    private string? _backgroundKey;

    private async Task SyncBackgroundAsync(AudioSettings settings)
    {
        // Only the custom background effect needs an image sent.
        if (settings.VideoEffect != "bg:custom") return;
        // A null key becomes "", which still differs from the initial null, so the first sync
        // always sends.
        var key = VideoBackgroundImage.Key(settings.CustomBackgroundPath) ?? "";
        if (key == _backgroundKey) return;
        var bytes = VideoBackgroundImage.Load(settings.CustomBackgroundPath);
        // Data is null when VideoBackgroundImage.Load returns null, otherwise Base64 text.
        await RequestAsync("background",
            new { data = bytes == null ? null : Convert.ToBase64String(bytes) });
        // The key is stored only after the page accepted the image; Teardown resets it so a new
        // process gets the image again.
        _backgroundKey = key;
    }

    public async Task PlayRingtoneAsync(AudioSettings settings, bool incoming) =>
        await RequestAsync("ring", new { settings, incoming });

    public async Task StopRingtoneAsync()
    {
        if (_core != null)
            await RequestAsync("ringStop");
    }

    /// <summary>
    /// Keys whose audio data has already been sent; unlike most state, it survives Teardown, and
    /// the "missing" reply covers a page that lost the data.
    /// </summary>
    private readonly HashSet<string> _soundKeys = [];

    /// <summary>Garso duomenys kiekvienam raktui siunčiami tik pirmą kartą; jei procesas
    /// jų nebeturi, jie siunčiami iš naujo.</summary>
    public async Task PlaySoundAsync(string id, string key, byte[] data, string sinkId, double volume, bool loop)
    {
        // First use of a key sends the bytes; later uses send null data and rely on the page's
        // cache.
        var send = !_soundKeys.Contains(key);
        var reply = await RequestAsync("soundPlay", new
        {
            id, key, data = send ? data : null, sinkId, volume, loop,
        });
        // If data was omitted and the page replies missing: true, the request is repeated with the
        // full bytes.
        if (!send && reply.ValueKind == JsonValueKind.Object &&
            reply.TryGetProperty("missing", out var missing) && missing.ValueKind == JsonValueKind.True)
            await RequestAsync("soundPlay", new { id, key, data, sinkId, volume, loop });
        // Recorded only after the play request succeeded, so a failed first send is retried with
        // data.
        _soundKeys.Add(key);
    }

    public async Task StopSoundAsync(string id)
    {
        if (_core != null)
            await RequestAsync("soundStop", new { id });
    }

    // -- Vaizdas -----------------------------------------------------------

    public async Task<bool> SetCameraAsync(AudioSettings settings, bool on)
    {
        // Turning the camera off without a running engine returns false without starting one;
        // turning it on syncs the background image first.
        if (!on && _core == null) return false;
        if (on) await SyncBackgroundAsync(settings);
        var result = await RequestAsync("camera", new { settings, on });
        // Returns true only when the reply's "camera" field is literally true.
        return result.ValueKind == JsonValueKind.Object && result.TryGetProperty("camera", out var v) &&
               v.ValueKind == JsonValueKind.True;
    }

    /// <summary>Vartotojo gestas būtinas: getDisplayMedia be jo grąžina klaidą.</summary>
    public async Task StartScreenShareAsync()
    {
        try
        {
            // Sent as a user gesture because the page needs one to open the screen picker; the
            // 5-minute limit leaves time for the user to pick a source.
            await RequestAsync("screenStart", new { }, timeout: TimeSpan.FromMinutes(5), userGesture: true);
        }
        catch (CallEngineException ex) when (ex.Name is "NotAllowedError" or "AbortError")
        {
            // Atšauktas leidimo dialogas — ne klaida.
            throw new OperationCanceledException(ex.Message, ex);
        }
    }

    public async Task StopScreenShareAsync()
    {
        if (_core != null)
            await RequestAsync("screenStop");
    }

    public async Task<CameraPreviewInfo?> StartCameraPreviewAsync(AudioSettings settings)
    {
        await SyncBackgroundAsync(settings);
        // A non-object result means no preview info and returns null; width, height and frame rate
        // are rounded, with 0 when missing.
        var result = await RequestAsync("previewStart", new { settings });
        if (result.ValueKind != JsonValueKind.Object) return null;
        return new CameraPreviewInfo(
            Int(result, "width"), Int(result, "height"), Int(result, "frameRate"), Str(result, "label"));
    }

    public async Task StopCameraPreviewAsync()
    {
        if (_core != null)
            await RequestAsync("previewStop");
    }

    public async Task SetViewAsync(CallViewMode mode)
    {
        // Hiding needs no engine, so it returns early; any other mode starts the engine if needed.
        if (_core == null && mode == CallViewMode.Hidden) return;
        // The enum name is lowercased, so Hidden is sent as "hidden".
        await RequestAsync("view", new { mode = mode.ToString().ToLowerInvariant() });
    }

    public async Task SetLayoutAsync(CallVideoLayout layout)
    {
        // Layout changes are skipped while no engine is running.
        if (_core != null)
            await RequestAsync("layout", new { layout });
    }

    /// <summary>Suapvalintas skaičius; neskaitinei reikšmei grąžinamas 0.</summary>
    internal static int Int(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? (int)Math.Round(v.GetDouble()) : 0;

    /// <summary>
    /// Attached hosts in attach order; the last one owns the view, and detaching it hands the view
    /// back to the one before.
    /// </summary>
    private readonly List<CallViewHost> _hosts = [];
    /// <summary>
    /// Mode last sent to the page, compared in ApplyView to avoid repeating Hidden.
    /// </summary>
    private CallViewMode _appliedMode = CallViewMode.Hidden;

    /// <summary>Prijungia vaizdą prie nurodyto lango; vaizdas rodomas paskutiniame
    /// prijungtame lange, o be jų grąžinamas į paslėptą langą.</summary>
    public CallViewHost AttachView(IntPtr parent, Rectangle bounds, CallViewMode mode)
    {
        // A new host immediately takes the view from any earlier host.
        var host = new CallViewHost(this, parent, bounds, mode);
        _hosts.Add(host);
        ApplyView();
        return host;
    }

    internal void MoveView(CallViewHost host)
    {
        // Only the active host moves the controller; other hosts keep their own Bounds, which
        // ApplyView uses once they are the last host again.
        if (_hosts.Count > 0 && ReferenceEquals(_hosts[^1], host) && _controller != null)
            _controller.Bounds = host.Bounds;
    }

    internal void DetachView(CallViewHost host)
    {
        // Detaching an unknown or already removed host changes nothing.
        if (_hosts.Remove(host))
            ApplyView();
    }

    /// <summary>
    /// Moves the controller under the last host, or back into the parking window, and then tells
    /// the page which mode to show.
    /// </summary>
    private void ApplyView()
    {
        // Before startup there is no controller; StartAsync calls this again once the page is
        // ready.
        if (_controller == null || _window == null) return;
        var host = _hosts.Count > 0 ? _hosts[^1] : null;
        try
        {
            if (host != null)
            {
                _controller.ParentWindow = host.Parent;
                _controller.Bounds = host.Bounds;
            }
            else
            {
                // Back in the parking window, the controller uses the same 16x16 size it was
                // created with.
                _controller.ParentWindow = _window.Handle;
                _controller.Bounds = new Rectangle(0, 0, 16, 16);
            }
            // Lets WebView2 update its screen position after a reparent or resize.
            _controller.NotifyParentWindowPositionChanged();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException) { }

        var mode = host?.Mode ?? CallViewMode.Hidden;
        // The mode is resent whenever a host is active, even if unchanged, but Hidden is sent only
        // once until another mode is applied.
        if (mode != _appliedMode || host != null)
        {
            _appliedMode = mode;
            // Not awaited, so ApplyView stays synchronous; ViewModeAsync swallows the expected
            // failures.
            _ = ViewModeAsync(mode);
        }
    }

    private async Task ViewModeAsync(CallViewMode mode)
    {
        // Timeouts and stopped-engine errors are ignored because no caller waits for this task.
        try { await SetViewAsync(mode); }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException) { }
    }

    /// <summary>
    /// Only the first call does anything; everything happens synchronously and a completed
    /// ValueTask is returned.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposed) return ValueTask.CompletedTask;
        _disposed = true;
        // Hosts are dropped before Teardown so nothing re-applies the view during disposal.
        _hosts.Clear();
        Teardown();
        // The parking window is released only here, because Teardown keeps it for a later restart.
        _window?.Dispose();
        _window = null;
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Carries the page's error name, such as a DOMException name, next to the localized message; since
/// it derives from InvalidOperationException, handlers catching that type also catch it, while
/// StartScreenShareAsync inspects Name directly.
/// </summary>
public sealed class CallEngineException(string name, string message) : InvalidOperationException(message)
{
    public string Name { get; } = name;
}
