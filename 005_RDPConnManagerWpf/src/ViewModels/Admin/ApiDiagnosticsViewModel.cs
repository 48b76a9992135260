/*
 * Drives an admin window that fetches API usage diagnostics from the connection store and turns
 * them into display-ready rows for methods, users and recent requests. Reload builds a filter from
 * the current filter text and toggles, runs the store call on a thread-pool task, and hands the
 * result to Show. Show formats every figure into strings and re-evaluates command states. A
 * dispatcher timer repeats Reload every five seconds while auto-refresh is on. Preview switches to
 * a static mode that stops the timer and blocks further reloads. OnClosed sets a flag so a fetch
 * still running at close neither renders nor reports an error.
 */
namespace RDPConnManager.Wpf.ViewModels.Admin;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;

/// <summary>
/// Live API diagnostics window (admin only).
/// Shows requests/min, per-method percentiles, byte flow, per-user breakdown
/// and the recent request tail; auto-refreshes while open.
/// </summary>
public sealed class ApiDiagnosticsViewModel : WindowViewModel {

    /// <summary>
    /// A method row is marked slow when its p95 reaches this value, and a request row when its own
    /// duration does.
    /// </summary>
    private const double SlowThresholdMs = 500;

    private readonly ApiConnectionStore _api;

    /// <summary>
    /// Ticks arrive on the dispatcher thread, so Reload starts there and its await resumes there
    /// before touching bound properties.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Doubles as the reentrancy guard: ticks or filter changes that arrive during a fetch are
    /// dropped, not queued.
    /// </summary>
    private bool _loading;
    private bool _closed;

    // True when a snapshot was injected via Preview (no timer, no server call).
    private bool _preview;
    private bool _autoRefresh = true;
    private string _filter = "";
    private bool _errorsOnly;
    private bool _slowOnly;

    private string _summary = "";
    private string _infoText = "";
    private List<MethodRow> _methods = [];
    private List<UserRow> _users = [];
    private List<RequestRow> _requests = [];
    private ApiDiagnostics? _data;

    public InfoBarState Info { get; } = new();

    public ApiDiagnosticsViewModel(ApiConnectionStore api) {

        _api = api;

        _timer.Tick += (_, _) => this.Reload();

        // Refresh is disabled while a fetch runs, and Copy only becomes enabled once a snapshot
        // has been shown; RelayCommand.Refresh in Show re-evaluates both.
        this.RefreshCommand = new RelayCommand(this.Reload, () => !this._loading);
        this.CopyCommand = new RelayCommand(this.Copy, () => this._data is not null);
    }

    public List<MethodRow> Methods {
        get => this._methods;
        private set => this.Set(ref this._methods, value);
    }

    public List<UserRow> Users {
        get => this._users;
        private set => this.Set(ref this._users, value);
    }

    public List<RequestRow> Requests {
        get => this._requests;
        private set => this.Set(ref this._requests, value);
    }

    public string Summary {
        get => this._summary;
        private set => this.Set(ref this._summary, value);
    }

    public string InfoText {
        get => this._infoText;
        private set => this.Set(ref this._infoText, value);
    }

    public bool IsLoading {
        get => this._loading;
        private set => this.Set(ref this._loading, value);
    }

    public bool AutoRefresh {
        get => this._autoRefresh;
        set {
            if (this.Set(ref this._autoRefresh, value)) {
                // In preview mode, turning auto-refresh on never starts the timer.
                this._timer.IsEnabled = value && !this._preview;
            }
        }
    }

    public string Filter {
        get => this._filter;
        set {
            // A reload fires on every text change; one made during a fetch is dropped, so the new
            // text takes effect on the next change or tick.
            if (this.Set(ref this._filter, value)) this.Reload();
        }
    }

    public bool ErrorsOnly {
        get => this._errorsOnly;
        set { if (this.Set(ref this._errorsOnly, value)) this.Reload(); }
    }

    public bool SlowOnly {
        get => this._slowOnly;
        set { if (this.Set(ref this._slowOnly, value)) this.Reload(); }
    }

    public ICommand RefreshCommand { get; }

    public ICommand CopyCommand { get; }

    public override void OnLoaded() {

        if (this._preview) return;     // snapshot injected; no poll

        this.Reload();
        // The timer is enabled after the first fetch starts, so the first tick comes five seconds
        // after the window loads.
        this._timer.IsEnabled = this.AutoRefresh;
    }

    public override void OnClosed() {
        this._closed = true;           // drop any in-flight refresh silently (no teardown toast)
        this._timer.Stop();
    }

    /// <summary>
    /// Renders a static snapshot without loading or polling.
    /// </summary>
    public void Preview(ApiDiagnostics data) {
        this._preview = true;
        this._timer.Stop();
        this.Show(data);
    }

    private async void Reload() {

        // Preview and closed windows never fetch, and at most one fetch runs at a time.
        if (this._loading || this._preview || this._closed) return;

        this.IsLoading = true;
        try {
            // Blank or whitespace-only text is sent as null rather than an empty string; SlowOnly
            // maps to a minimum of 500 ms, otherwise 0.
            var filter = new ApiRequestFilter(
                this.Filter.Trim().Length > 0 ? this.Filter.Trim() : null,
                this.ErrorsOnly,
                this.SlowOnly ? 500 : 0,
                500);

            var data = await Task.Run(() => this._api.GetApiDiagnostics(filter));
            // The window may have closed during the await, so the result is discarded in that
            // case.
            if (this._closed) return;

            // A successful load clears any error bar left by an earlier failure.
            this.Info.Close();
            this.Show(data);
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException
                                       or System.Net.Http.HttpRequestException
                                       or System.IO.IOException or TaskCanceledException) {
            // Only the listed exception types are caught and shown; none is shown once the window
            // has closed.
            if (!this._closed) this.Info.Show(InfoBarSeverity.Error,
                L.T("admin.apiDiagnostics.loadFailed"), e.Message);
        }
        finally { this.IsLoading = false; }
    }

    public void Show(ApiDiagnostics data) {

        this._data = data;

        // Since is read as a round-trip timestamp and converted to local time; if it does not
        // parse, the current local time is shown instead.
        var since = DateTime.TryParse(data.Since, null, System.Globalization.DateTimeStyles.RoundtripKind,
            out var dt) ? dt.ToLocalTime() : DateTime.Now;

        this.Summary = L.N("admin.apiDiagnostics.summary", data.Total,
            ("since", since), ("perMinute", data.PerMinute), ("avg", data.AvgMs), ("errors", data.Errors));

        // Counts use N0 digit grouping, and a zero error count is left as an empty cell.
        this.Methods = data.Methods.Select(m => new MethodRow(
            m.Method,
            $"{m.Count:N0}",
            FormatMs(m.AvgMs), FormatMs(m.P95Ms), FormatMs(m.MaxMs),
            m.Errors > 0 ? $"{m.Errors:N0}" : "",
            TunnelStats.FormatBytes(m.Bytes),
            m.P95Ms >= SlowThresholdMs)).ToList();

        this.Users = data.Users.Select(u => new UserRow(
            u.Login,
            $"{u.Count:N0}",
            L.F("admin.apiDiagnostics.seconds", ("value", u.TotalMs / 1000d)),
            u.Errors > 0 ? $"{u.Errors:N0}" : "",
            u.Channels, u.LastIp,
            Local(u.LastAt, "HH:mm:ss"))).ToList();

        this.Requests = data.Recent.Select(r => new RequestRow(
            Local(r.At, "HH:mm:ss.fff"), r.Login, r.Method, r.Channel, r.Ip,
            FormatMs(r.Ms), r.Bytes > 0 ? TunnelStats.FormatBytes(r.Bytes) : "",
            r.Error ?? "",
            r.Ms >= SlowThresholdMs,
            r.Error is not null)).ToList();

        // The auto-refresh wording is used only when the timer can actually be running, i.e.
        // auto-refresh is on and this is not a preview.
        this.InfoText = L.N(this.AutoRefresh && !this._preview
                ? "admin.apiDiagnostics.infoAuto" : "admin.apiDiagnostics.info",
            this.Requests.Count, ("time", DateTime.Now));

        RelayCommand.Refresh();
    }

    /// <summary>
    /// The negated comparison sends NaN to the millisecond branch. For example, 850 is formatted as
    /// milliseconds, while 1250 becomes 1.25 seconds.
    /// </summary>
    private static string FormatMs(double ms) => !(ms >= 1000)
        ? L.F("admin.apiDiagnostics.milliseconds", ("value", ms))
        : L.F("admin.apiDiagnostics.secondsPrecise", ("value", ms / 1000));

    /// <summary>
    /// A timestamp that does not parse is returned unchanged, so a null input stays null.
    /// </summary>
    private static string Local(string? iso, string format) => DateTime.TryParse(iso,
        null, System.Globalization.DateTimeStyles.RoundtripKind,
        out var dt) ? dt.ToLocalTime().ToString(format) : iso!;

    private void Copy() {

        if (this._data is null) return;

        // Paste-friendly text dump.
        var text = this.Summary + "\n\n" + L.T("admin.apiDiagnostics.copy.methodsHeader") + "\n"
            + string.Join("\n", this.Methods.Select(m =>
                $"{m.Method}\t{m.Count}\t{m.Avg}\t{m.P95}\t{m.Max}\t{m.Errors}\t{m.Data}")) + "\n\n"
            + L.T("admin.apiDiagnostics.copy.requestsHeader") + "\n"
            + string.Join("\n", this.Requests.Select(r =>
                $"{r.At}\t{r.Login}\t{r.Method}\t{r.Channel}\t{r.Ip}\t{r.Ms}\t{r.Size}\t{r.Error}"));

        Services.SecretClipboard.SetText(text);
    }

    /// <summary>
    /// Rows carry preformatted strings; only the bool flags keep raw state.
    /// </summary>
    public sealed record MethodRow(string Method, string Count,
        string Avg, string P95, string Max, string Errors, string Data, bool Slow);

    public sealed record UserRow(string Login, string Count, string Total,
        string Errors, string Channels, string Ip, string Last);

    public sealed record RequestRow(string At, string Login, string Method, string Channel,
        string Ip, string Ms, string Size, string Error, bool Slow, bool Failed);
}
