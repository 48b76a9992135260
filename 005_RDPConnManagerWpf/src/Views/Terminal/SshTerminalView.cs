/*
 * Embeds an SSH terminal: the xterm.js page runs in WebView2 and the SSH process runs behind a
 * PseudoConsole. On Loaded, InitializeAsync attaches a shared WebView2 environment, serves
 * embedded resources under a fixed virtual origin and navigates to terminal.html. The page's
 * "ready" message supplies the size, and Start then creates the process from StartFactory. Process
 * output is buffered under a lock and sent to the page in batched "out" messages on the
 * dispatcher, while keystrokes return as "in" messages. Close disposes the console and the
 * WebView, and turns later posts and starts into no-ops.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Drawing = System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Terminal;

/// <summary>
/// Terminal SSH osadzony w aplikacji: xterm.js w WebView2, proces po ConPty.
/// </summary>
public sealed class SshTerminalView : Grid
{
    /// <summary>
    /// Requests under this origin are answered from embedded resources, and navigation anywhere
    /// else is cancelled.
    /// </summary>
    private const string Origin = "https://rcm-terminal.local/";
    /// <summary>
    /// Static so that every terminal view shares one environment and one user data folder.
    /// </summary>
    private static Task<CoreWebView2Environment>? _environment;

    private readonly WebView2 _web;
    private readonly TextBlock _status;
    private readonly StringBuilder _pending = new();
    private readonly object _lock = new();
    private PseudoConsole? _console;
    /// <summary>
    /// _ready means the page has reported ready, so output can be delivered; _flushQueued means a
    /// flush is already scheduled; _exited means the process ended or failed to start; _closed is
    /// set by Close.
    /// </summary>
    private bool _ready, _flushQueued, _exited, _closed;
    /// <summary>
    /// Default size, used until the page reports its own.
    /// </summary>
    private int _cols = 120, _rows = 30;

    /// <summary>Proces powstaje dopiero tu, gdy rozmiar terminala jest znany.</summary>
    public Func<ProcessStartInfo>? StartFactory { get; set; }
    public event Action? Started;
    public event Action<int>? Ended;
    public event Action<string>? Failed;
    public event Action<List<string>>? FilesDropped;

    public static bool RuntimeAvailable
    {
        get
        {
            // Returns false when no runtime version is reported or when the runtime or its native
            // loader cannot be found.
            try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
            catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or DllNotFoundException or BadImageFormatException) { return false; }
        }
    }

    private static Task<CoreWebView2Environment> Environment()
    {
        var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "RDPConnManager", "WebView2");
        // The environment is created on the first call; later calls await the same task.
        return _environment ??= CoreWebView2Environment.CreateAsync(null, folder);
    }

    public SshTerminalView()
    {
        _web = new WebView2 { DefaultBackgroundColor = Drawing.Color.FromArgb(15, 17, 21) };
        _status = new TextBlock { Margin = new Thickness(16), TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
        // In a Grid, later children draw on top, so the status text shows until it is collapsed on
        // ready or the WebView is collapsed on failure.
        Children.Add(_status);
        Children.Add(_web);
        _status.Text = L.T("remote.terminal.starting");

        // Loaded can fire more than once; InitializeAsync skips the work once CoreWebView2 exists.
        Loaded += async (_, _) => await InitializeAsync();
        ThemeService.Changed += SendTheme;
        Unloaded += (_, _) => ThemeService.Changed -= SendTheme;
    }

    private async Task InitializeAsync()
    {
        if (_web.CoreWebView2 is not null || _closed) return;
        try
        {
            await _web.EnsureCoreWebView2Async(await Environment());
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or
            InvalidOperationException or System.Runtime.InteropServices.COMException
            or IOException or UnauthorizedAccessException)
        {
            _status.Text = L.F("remote.terminal.webViewFailed", ("error", ex.Message));
            _web.Visibility = Visibility.Collapsed;
            // Failed lets the owner fall back, for example to an external terminal.
            Failed?.Invoke(ex.Message);
            return;
        }
        catch (ObjectDisposedException) when (_closed)
        {
            return; // karta zamknięta w trakcie startu WebView2
        }
        // Close may run while the await is pending, so the closed flag is checked again.
        if (_closed) return;

        var core = _web.CoreWebView2;
        var settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreDefaultContextMenusEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) => e.Response = Resource(core.Environment, e.Request.Uri);
        // Navigation outside the origin is cancelled, and popup windows are suppressed by marking
        // them handled.
        core.NavigationStarting += (_, e) => e.Cancel = !e.Uri.StartsWith(Origin, StringComparison.Ordinal);
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += OnMessage;
        core.Navigate(Origin + "terminal.html");
    }

    private static CoreWebView2WebResourceResponse Resource(CoreWebView2Environment environment, string uri)
    {
        var name = uri[Origin.Length..].Split('?', '#')[0];
        var stream = name.IndexOfAny(['/', '\\']) < 0
            ? typeof(SshTerminalView).Assembly.GetManifestResourceStream("terminal/" + name)
            : null;
        if (stream is null) return environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        var type = Path.GetExtension(name) switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            _ => "text/plain; charset=utf-8",
        };
        // no-store — nasza wersja xterm.js nigdy nie trafia do cache'u przeglądarki.
        return environment.CreateWebResourceResponse(stream, 200, "OK", $"Content-Type: {type}\r\nCache-Control: no-store");
    }

    /// <summary>
    /// Messages are JSON objects whose "t" field picks the action; unparsable messages and unknown
    /// types are ignored.
    /// </summary>
    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonElement message;
        try { message = JsonDocument.Parse(e.WebMessageAsJson).RootElement; }
        catch (JsonException) { return; }
        switch (message.TryGetProperty("t", out var type) ? type.GetString() : null)
        {
            case "ready":
                // The size is read before Start so the process gets the page's dimensions, and
                // _ready is set before Flush so output queued earlier is delivered.
                _ready = true;
                ReadSize(message);
                _status.Visibility = Visibility.Collapsed;
                SendTheme();
                Start();
                Flush();
                break;
            case "size":
                ReadSize(message);
                // Without a console, the new size is only stored for the next Start.
                _console?.Resize(_cols, _rows);
                break;
            case "in":
                var data = message.GetProperty("d").GetString() ?? "";
                // After exit, input is discarded unless it contains Enter, which restarts the
                // process.
                if (_exited)
                {
                    // Po zakończonej sesji Enter uruchamia ją ponownie.
                    if (data.Contains('\r')) Start();
                }
                else _console?.Write(data);
                break;
            case "copy":
                // Zaznaczenie z terminala trafia do schowka.
                if (message.GetProperty("d").GetString() is { Length: > 0 } selection) TrySetClipboard(selection);
                break;
            case "paste":
                // Host czyta schowek; brak tekstu — nic nie jest wysyłane.
                if (!_exited && TryGetClipboard() is { Length: > 0 } clip) Post(new { t = "input", d = clip });
                break;
            case "drop":
                // Dropped files arrive as CoreWebView2File objects; entries with empty paths are
                // dropped.
                var files = e.AdditionalObjects?.OfType<CoreWebView2File>().Select(f => f.Path).Where(p => !string.IsNullOrEmpty(p)).ToList() ?? [];
                if (files.Count > 0) FilesDropped?.Invoke(files);
                break;
        }
    }

    private void ReadSize(JsonElement message)
    {
        if (message.TryGetProperty("cols", out var c) && message.TryGetProperty("rows", out var r))
        {
            // Values are clamped to at least 2, so a reported 0 columns becomes 2.
            _cols = Math.Max(2, c.GetInt32());
            _rows = Math.Max(2, r.GetInt32());
        }
    }

    private void Start()
    {
        if (_closed) return;
        // Any previous console is disposed before a new process starts.
        _console?.Dispose();
        _console = null;
        ProcessStartInfo? start;
        try { start = StartFactory?.Invoke(); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        {
            // Factory errors are printed in red inside the terminal instead of being raised.
            Write("\r\n\x1b[31m" + ex.Message + "\x1b[0m\r\n");
            return;
        }
        if (start is null) return;
        try
        {
            var console = new PseudoConsole(start, (short)_cols, (short)_rows);
            console.Output += Enqueue;
            // Exit is reported from another thread, so it is marshalled to the dispatcher together
            // with the console that produced it.
            console.Exited += code => Dispatcher.BeginInvoke(() => OnExited(console, code));
            // Exit watching begins only after both handlers are attached.
            console.WatchExit();
            _console = console;
            _exited = false;
            Started?.Invoke();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            // Marking the session exited lets the next Enter retry Start.
            _exited = true;
            Write("\r\n\x1b[31m" + L.F("remote.terminal.sshFailed", ("error", ex.Message)) + "\x1b[0m"
                + "\r\n\x1b[90m" + L.T("remote.terminal.retryHint") + "\x1b[0m\r\n");
        }
    }

    private void OnExited(PseudoConsole console, int code)
    {
        // Exits from a console that has since been replaced, or that arrive after Close, are
        // ignored.
        if (!ReferenceEquals(console, _console) || _closed) return;
        _exited = true;
        Write("\r\n\x1b[90m" + (code is 0 or -1
            ? L.T("remote.terminal.sessionEnded")
            : L.F("remote.terminal.sessionEndedCode", ("code", code))) + "\x1b[0m\r\n");
        Ended?.Invoke(code);
    }

    /// <summary>Wyjście procesu przychodzi z wątku czytania — flushujemy paczki jedną na obieg pompy.</summary>
    public void Write(string text) => Enqueue(text);

    private void Enqueue(string text)
    {
        lock (_lock)
        {
            _pending.Append(text);
            // Only the first append after a flush schedules a dispatch; for example, three output
            // pieces arriving before the dispatcher runs go out as one "out" message.
            if (_flushQueued) return;
            _flushQueued = true;
        }
        Dispatcher.BeginInvoke(Flush, System.Windows.Threading.DispatcherPriority.Render);
    }

    private void Flush()
    {
        string chunk;
        lock (_lock)
        {
            _flushQueued = false;
            // Before ready, the text stays in _pending and the flag is reset; the "ready" handler
            // calls Flush itself.
            if (!_ready || _pending.Length == 0) return;
            chunk = _pending.ToString();
            _pending.Clear();
        }
        Post(new { t = "out", d = chunk });
    }

    private void Post(object message)
    {
        // Posting does nothing after Close or before the WebView core exists.
        if (_closed || _web.CoreWebView2 is not { } web) return;
        web.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    private void SendTheme() => Post(new { t = "theme", dark = ThemeService.IsDark });

    /// <summary>Wstawia tekst do wejścia terminala (upload plików przez SCP) — bez wysyłania
    /// Enter, więc przed wciśnięciem go można odpowiedzieć hasłem.</summary>
    public void Insert(string text)
    {
        // Inserted text goes to the page as input without Enter, and is dropped when no session is
        // running.
        if (_exited || _closed) return;
        Post(new { t = "input", d = text });
        FocusTerminal();
    }

    public void FocusTerminal()
    {
        if (_closed) return;
        // Both the WPF control and the page inside it receive focus.
        _web.Focus();
        Post(new { t = "focus" });
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        // The console is disposed before the WebView; the theme handler is detached here as well
        // as on Unloaded.
        _console?.Dispose();
        _console = null;
        ThemeService.Changed -= SendTheme;
        _web.Dispose();
    }

    public bool Running => _console is not null && !_exited;

    /// <summary>Schowek bywa chwilowo zajęty — krótkie ponowienie zamiast wyjątku.</summary>
    private static void TrySetClipboard(string text)
    {
        // The clipboard gets up to three attempts 30 ms apart, and the text is silently dropped if
        // all three fail.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try { Clipboard.SetText(text); return; }
            catch (COMException) { System.Threading.Thread.Sleep(30); }
        }
    }

    private static string? TryGetClipboard()
    {
        // Returns null when the clipboard holds no text or cannot be opened.
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch (COMException) { return null; }
    }
}
