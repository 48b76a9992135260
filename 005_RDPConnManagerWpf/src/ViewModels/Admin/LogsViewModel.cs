/*
 * Shows log lines from server log files and gateways, fetched through ApiConnectionStore, and
 * parses each line into time, level, module and message for display. PageActivated loads the
 * source list once, and selecting that list's first entry triggers the first Reload. Changing the
 * source, level or line count reloads too: Reload runs the API call on a worker thread and hands
 * the chunk to Fill, which builds the rows and the status line. While IsLive is on, a 5-second
 * timer repeats quiet reloads, and the _loading flag drops any reload that overlaps one in flight.
 * Copy and Save export the raw lines of the last chunk.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

public sealed class LogsViewModel : WindowViewModel, IManagerPage
{
    private readonly ApiConnectionStore _api;
    /// <summary>
    /// True while a fetch is in flight, so a timer tick or property change during it is ignored
    /// rather than queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set before the fetch so repeated activations don't reload sources; LoadSources clears it on
    /// failure so the next activation retries.
    /// </summary>
    private bool _sourcesLoaded;
    private Source? _selectedSource;
    /// <summary>
    /// Index into LevelOptions: Reload maps 1 to "WRN", 2 to "ERR" and anything else to no level
    /// filter.
    /// </summary>
    private int _levelIndex;
    private bool _isLive;
    private bool _isBusy;
    private bool _showEmpty;
    /// <summary>
    /// Internal level codes returned by ParseCode; Fill uses them to pick Tone and LevelTone, and
    /// LevelLabel turns them into display text.
    /// </summary>
    private const string LevelError = "error";
    private const string LevelWarning = "warning";
    private const string LevelInfo = "info";
    private const string LevelDebug = "debug";
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so its Reload may set bound properties directly;
    /// it is switched on and off through IsLive.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Raw lines of the last chunk, kept apart from Rows for Copy and Save.
    /// </summary>
    private List<string> _raw = [];
    private IReadOnlyList<Source> _sources = [];
    /// <summary>
    /// Default 1 selects the "500" entry of LinesOptions.
    /// </summary>
    private int _linesIndex = 1;
    private string _filterText = "";
    private IReadOnlyList<LogRow> _rows = [];
    private string _detailText = "";
    private string _statusText = "";
    private string _emptyTitle = L.T("admin.logs.empty.title");
    private string _emptyDescription = L.T("admin.logs.empty.description");

    public InfoBarState Info { get; } = new();
    public IReadOnlyList<string> LevelOptions { get; } = new[] { L.T("admin.logs.levels.all"), L.T("admin.logs.levels.warnings"), L.T("admin.logs.levels.errors") };
    /// <summary>
    /// Reload parses the selected entry with int.Parse, so every entry must stay a plain integer.
    /// </summary>
    public IReadOnlyList<string> LinesOptions { get; } = new[] { "200", "500", "2000", "5000" };
    public ObservableCollection<object> SelectedRows { get; } = [];

    public LogsViewModel(ApiConnectionStore api)
    {
        _api = api;
        // Quiet reloads leave StatusText and IsBusy untouched, so live refresh does not flash the
        // loading state.
        _timer.Tick += (_, _) => Reload(quiet: true);
        RefreshCommand = new RelayCommand(() => Reload());
        CopyCommand = new RelayCommand(Copy);
        SaveCommand = new RelayCommand(Save);
    }

    public IReadOnlyList<Source> Sources
    {
        get => _sources;
        private set => Set(ref _sources, value);
    }

    public Source? SelectedSource
    {
        get => _selectedSource;
        set
        {
            if (Set(ref _selectedSource, value))
                Reload();
        }
    }

    public int LevelIndex
    {
        get => _levelIndex;
        set
        {
            if (Set(ref _levelIndex, value))
                Reload();
        }
    }

    public int LinesIndex
    {
        get => _linesIndex;
        set
        {
            if (Set(ref _linesIndex, value))
                Reload();
        }
    }

    /// <summary>
    /// Changing the filter does not reload; Reload reads it on the next refresh, timer tick or
    /// other property change.
    /// </summary>
    public string FilterText
    {
        get => _filterText;
        set => Set(ref _filterText, value);
    }

    public bool IsLive
    {
        get => _isLive;
        set
        {
            // The timer is enabled only when the value actually changes; the first live refresh
            // comes one interval (5 s) later.
            if (Set(ref _isLive, value))
                _timer.IsEnabled = value;
        }
    }

    public IReadOnlyList<LogRow> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public string DetailText
    {
        get => _detailText;
        private set => Set(ref _detailText, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public bool ShowEmpty
    {
        get => _showEmpty;
        private set => Set(ref _showEmpty, value);
    }

    public string EmptyTitle
    {
        get => _emptyTitle;
        private set => Set(ref _emptyTitle, value);
    }

    public string EmptyDescription
    {
        get => _emptyDescription;
        private set => Set(ref _emptyDescription, value);
    }

    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand CopyCommand { get; }
    public System.Windows.Input.ICommand SaveCommand { get; }

    /// <summary>
    /// Raised at the start of Fill, before _raw and Rows are replaced.
    /// </summary>
    public event Action? RowsReplacing;

    public void PageActivated()
    {
        if (!_sourcesLoaded)
            LoadSources();
    }

    public void PageClosed() => _timer.Stop();
    public override void OnClosed() => _timer.Stop();

    public void SelectionChanged()
    {
        // Detail updates only when exactly one row is selected; otherwise the previous text stays.
        if (SelectedRows.Count == 1 && SelectedRows[0] is LogRow row)
            DetailText = row.Raw.ReplaceLineEndings("\r\n");
    }

    private async void LoadSources()
    {
        _sourcesLoaded = true;
        List<Models.LogFileInfo> files;
        List<Models.GatewayStatus> gateways;
        try
        {
            var (f, g) = await Task.Run(() =>
            {
                var f = _api.GetLogFiles();
                List<Models.GatewayStatus> g;
                // An InvalidOperationException from the gateway query yields an empty gateway list
                // so server files still show; any other exception fails the whole load.
                try { g = _api.GetGateways(); }
                catch (InvalidOperationException) { g = []; }
                return (f, g);
            });
            files = f;
            gateways = g;
        }
        catch (Exception ex)
        {
            _sourcesLoaded = false;
            Info.Show(InfoBarSeverity.Error, L.T("admin.logs.loadSourcesFailed"), ex.Message);
            return;
        }

        // Server files come first, then gateways; file sources carry File and gateway sources
        // carry GatewayId, which Reload uses to choose the endpoint. Size is shown in KB to whole
        // numbers, e.g. 10240 bytes gives "10".
        var sources = files.Select(f => new Source(
            L.F("admin.logs.source.server", ("name", f.Name), ("size", (f.Size / 1024d).ToString("0"))),
            f.Name, null))
            .Concat(gateways.Select(g => new Source(L.F("admin.logs.source.gateway", ("name", g.Gateway.Name), ("host", g.Gateway.Host)), null, g.Gateway.Id)))
            .ToList();
        Sources = sources;
        // Setting SelectedSource triggers the first Reload through its setter.
        if (sources.Count > 0)
            SelectedSource = sources[0];
        else
        {
            StatusText = L.T("admin.logs.noLogs.status");
            EmptyTitle = L.T("admin.logs.noLogs.title");
            EmptyDescription = L.T("admin.logs.noLogs.description");
            ShowEmpty = true;
        }
    }

    private async void Reload(bool quiet = false)
    {
        // A call made while loading returns at once, so the request is dropped, not deferred.
        if (_loading || SelectedSource is null)
            return;
        _loading = true;
        if (!quiet)
        {
            StatusText = L.T("admin.logs.loading");
            IsBusy = true;
        }
        var level = LevelIndex switch { 1 => "WRN", 2 => "ERR", _ => (string?)null };
        // The clamp keeps a bad index from throwing, e.g. LinesIndex 7 becomes 3 and requests 5000
        // lines.
        var lines = int.Parse(LinesOptions[Math.Clamp(LinesIndex, 0, LinesOptions.Count - 1)]);
        var filter = string.IsNullOrWhiteSpace(FilterText) ? null : FilterText.Trim();
        // Captured locally so the worker uses the source chosen when the reload started, even if
        // the selection changes meanwhile.
        var source = SelectedSource;
        Models.LogChunk chunk;
        try
        {
            chunk = await Task.Run(() => source.GatewayId is not null
                ? _api.GetGatewayLog(source.GatewayId, lines, level, filter)
                : _api.ReadLog(source.File!, lines, level, filter));
        }
        catch (Exception ex)
        {
            // On failure the previous rows stay; the finally block still clears _loading and
            // IsBusy.
            StatusText = "";
            Info.Show(InfoBarSeverity.Error, L.T("admin.logs.loadFailed"), ex.Message);
            return;
        }
        finally
        {
            _loading = false;
            IsBusy = false;
        }
        Info.IsOpen = false;
        Fill(chunk);
    }

    /// <summary>
    /// Rebuilds all rows from the chunk.
    /// </summary>
    public void Fill(Models.LogChunk chunk)
    {
        RowsReplacing?.Invoke();
        _raw = chunk.Lines;
        Info.IsOpen = false;
        // Tone colours the whole row (errors, muted debug); LevelTone colours only the level cell
        // and also marks warnings and info.
        Rows = chunk.Lines.Select(raw =>
        {
            var (time, level, module, message) = ParseCode(raw);
            return new LogRow
            {
                Raw = raw,
                Time = time,
                Level = LevelLabel(level),
                Module = module,
                Message = message,
                Tone = level switch { LevelError => Tone.Error, LevelDebug => Tone.Muted, _ => Tone.Normal },
                LevelTone = level switch { LevelError => Tone.Error, LevelWarning => Tone.Warning, LevelInfo => Tone.Info, _ => Tone.Normal }
            };
        }).ToList();
        // Restores the generic empty texts, which LoadSources may have replaced with the no-logs
        // texts.
        EmptyTitle = L.T("admin.logs.empty.title");
        EmptyDescription = L.T("admin.logs.empty.description");
        ShowEmpty = Rows.Count == 0;
        // Status is the entry count (the entriesLast variant when the chunk is truncated), the
        // refresh time, and a live marker when IsLive is on.
        StatusText = L.N(chunk.Truncated ? "admin.logs.status.entriesLast" : "admin.logs.status.entries", chunk.Lines.Count, ("source", chunk.Source))
            + " · " + L.F("admin.logs.status.refreshed", ("time", DateTime.Now))
            + (IsLive ? " · " + L.T("admin.logs.status.live") : "");
    }

    /// <summary>
    /// Unknown codes pass through unchanged, so the empty level of an unparsed line stays empty.
    /// </summary>
    private static string LevelLabel(string level) => level switch
    {
        LevelError => L.T("admin.logs.level.error"),
        LevelWarning => L.T("admin.logs.level.warning"),
        LevelInfo => L.T("admin.logs.level.info"),
        LevelDebug => L.T("admin.logs.level.debug"),
        _ => level
    };

    /// <summary>
    /// Same as ParseCode but with the level converted to its display label.
    /// </summary>
    public static (string Time, string Level, string Module, string Message) Parse(string raw)
    {
        var (time, code, module, message) = ParseCode(raw);
        return (time, LevelLabel(code), module, message);
    }

    private static (string Time, string Level, string Module, string Message) ParseCode(string raw)
    {
        // Only the first line is parsed; continuation lines stay in Raw and are shown through
        // DetailText.
        var head = raw.Split('\n')[0];
        // Fixed-width form: a timestamp with '-' at 4, ' ' at 10 and ' ' at 23, a three-letter
        // level code at 24–26, one skipped character, then the rest from 28; length above 28 keeps
        // the rest non-empty.
        if (head.Length > 28 && head[4] == '-' && head[10] == ' ' && head[23] == ' ')
        {
            // CRT counts as error and TRC as debug; any other code falls back to info.
            var level = head.Substring(24, 3) switch { "ERR" or "CRT" => LevelError, "WRN" => LevelWarning, "DBG" or "TRC" => LevelDebug, _ => LevelInfo };
            var rest = head[28..];
            var end = rest.IndexOf("] ", StringComparison.Ordinal);
            // A module needs a leading '[' and a later "] ", e.g. "[Auth] signed in" gives module
            // "Auth" and message "signed in"; otherwise the whole rest is the message.
            var module = rest.StartsWith('[') && end > 0 ? rest.Substring(1, end - 1) : "";
            var message = end > 0 ? rest[(end + 2)..] : rest;
            // Time is the first 19 characters; multi-line entries get a more-details marker
            // appended.
            return (head[..19], level, module, message + (raw.Contains('\n') ? "  " + L.T("admin.logs.moreDetails") : ""));
        }

        // Second form: a timestamp token up to the first space, then text, then "]: " followed by
        // a tag whose " fail:", " crit:", " warn:" or " dbug:" marker sets the level.
        var space = head.IndexOf(' ');
        var bracket = head.IndexOf("]: ", StringComparison.Ordinal);
        if (space > 0 && bracket > space)
        {
            // The token is reformatted when DateTime.TryParse accepts it, otherwise shown as is.
            var time = DateTime.TryParse(head[..space], out var t) ? t.ToString("yyyy-MM-dd HH:mm:ss") : head[..space];
            var tag = head[(bracket + 3)..];
            var level = tag.Contains(" fail:", StringComparison.Ordinal) || tag.Contains(" crit:", StringComparison.Ordinal) ? LevelError
                : tag.Contains(" warn:", StringComparison.Ordinal) ? LevelWarning
                : tag.Contains(" dbug:", StringComparison.Ordinal) ? LevelDebug
                : LevelInfo;
            var mod = head.IndexOf(' ', space + 1);
            var cat = head.IndexOf('[', space);
            // The module is the text between the second space and the first '[' after the first
            // space.
            var module = mod > 0 && cat > mod ? head[(mod + 1)..cat] : "";
            var tagEnd = tag.IndexOf("] ", StringComparison.Ordinal);
            // Text after the tag's first "] " becomes the message only if that bracket lies within
            // the first 60 characters; otherwise the whole tag is kept.
            return (time, level, module, tagEnd > 0 && tagEnd < 60 ? tag[(tagEnd + 2)..] : tag);
        }
        // Unrecognised lines get no time, level or module; the whole first line becomes the
        // message.
        return ("", "", "", head);
    }

    private void Copy()
    {
        // The set is used only for membership, so copied lines follow Rows order, not selection
        // order.
        var selected = SelectedRows.OfType<LogRow>().ToHashSet();
        var text = selected.Count > 0
            ? string.Join(Environment.NewLine, Rows.Where(selected.Contains).Select(r => r.Raw))
            : string.Join(Environment.NewLine, _raw);
        // With nothing loaded, Copy does nothing and shows no message.
        if (text.Length == 0)
            return;
        try
        {
            // Clipboard access can fail with a COM error (an ExternalException) when another
            // process holds the clipboard; that case is reported instead of thrown.
            System.Windows.Clipboard.SetText(text);
            Info.Show(InfoBarSeverity.Success, L.T("admin.logs.copied"), L.N("admin.logs.entryCount", selected.Count > 0 ? selected.Count : _raw.Count));
        }
        catch (ExternalException ex)
        {
            Info.Show(InfoBarSeverity.Error, L.T("admin.logs.copyFailed"), ex.Message);
        }
    }

    private void Save()
    {
        var dialog = new SaveFileDialog { FileName = L.F("admin.logs.save.fileName", ("time", DateTime.Now.ToString("yyyyMMdd-HHmm"))), Filter = L.T("admin.logs.save.filter") };
        // Uses Dialogs.Owner as the dialog owner when set; cancelling returns without writing.
        if (Dialogs.Owner is { } owner ? dialog.ShowDialog(owner) != true : dialog.ShowDialog() != true)
            return;
        try
        {
            // Always writes every raw line of the last chunk, ignoring the row selection.
            File.WriteAllLines(dialog.FileName, _raw);
            Info.Show(InfoBarSeverity.Success, L.T("admin.logs.save.done"), Path.GetFileName(dialog.FileName));
        }
        catch (IOException ex) { Info.Show(InfoBarSeverity.Error, L.T("admin.logs.save.failed"), ex.Message); }
        catch (UnauthorizedAccessException ex) { Info.Show(InfoBarSeverity.Error, L.T("admin.logs.save.failed"), ex.Message); }
    }

    /// <summary>
    /// LoadSources sets exactly one of File and GatewayId per source.
    /// </summary>
    public sealed record Source(string Label, string? File, string? GatewayId);

    public sealed class LogRow : ToneRow
    {
        public required string Raw { get; init; }
        public string Time { get; init; } = "";
        public string Level { get; init; } = "";
        public string Module { get; init; } = "";
        public string Message { get; init; } = "";
        public Tone LevelTone { get; init; }
    }
}
