using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Input;
using Vortice.MediaFoundation;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Reports;
using Microsoft.Win32;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>Widok nagrania – odtwarza nagranie sesji zdalnego pulpitu wewnątrz programu. ViewModel tylko
/// organizuje i koordynuje: segmenty pobiera z bazy (lazy, do lokalnego katalogu tymczasowego – plik
/// segmentu leży tam, dopóki widok jest otwarty), a samo odtwarzanie – ekran, dźwięk, synchronizacja –
/// należy do widoku.</summary>
public sealed class RecordingViewModel : WindowViewModel
{
    private readonly DatabaseSession _db;
    private readonly SessionInfo _session;
    private readonly string _cacheDir;
    private RecordingInfo? _recording;
    private int _current;                // indeks bieżącego segmentu
    private bool _closed;
    private string? _captionToolTip;

    /// <summary>Moment startu podany z zewnątrz – z listy zdarzeń (<c>SessionEventsViewModel.ShowRecording</c>):
    /// „odtwórz przy tym zdarzeniu – np. wylogowanie". Albo jako pozycja na osi w milisekundach (jedyna
    /// jednoznaczna miara, gdy sesje się nakładają), albo jako znacznik czasu zdarzenia – wtedy widok sam
    /// przelicza go na oś; jedna i druga po załadowaniu indeksu.</summary>
    private readonly string? _startAt;
    private readonly long? _startAtMs;

    public RecordingViewModel(DatabaseSession db, SessionInfo session, bool isAdmin,
                              string? startAt = null, long? startAtMs = null)
    {
        _db = db;
        _session = session;
        _startAt = startAt;
        _startAtMs = startAtMs;
        // One cache directory per session id, so two playback windows for different sessions do
        // not share segment files.
        _cacheDir = Path.Combine(Path.GetTempPath(), "RDPConnManager", "playback", session.Id);
        IsAdmin = isAdmin;

        WindowTitle = L.F("reports.recording.windowTitle", ("node", session.NodeName),
                          ("user", session.UserLabel), ("date", session.StartedLocal.ToString("yyyy-MM-dd HH:mm")));
        TitleText = session.NodeName;
        MetaText = string.Join("  ·  ",
            new[] { session.ClientName, session.UserLabel,
                    session.StartedLocal.ToString("yyyy-MM-dd HH:mm"), session.Host }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
        SpeedOptions = Speeds.Select(s => s.ToString("0.#", L.Culture) + "×").ToList();

        ExportCommand = new RelayCommand(Export);
        ExternalCommand = new RelayCommand(OpenExternal);
        DeleteCommand = new RelayCommand(Delete);
        VerifyCommand = new RelayCommand(Verify, () => CanVerify && !_verifying);
    }

    // ---- weryfikacja integralności (porządkowanie 6.2 § 4.3) ----

    /// <summary>Weryfikacja integralności działa tylko przy pracy z bazą przez API, a serwer musi ją
    /// umieć (porządkowanie 6.2 § 4.3).</summary>
    public bool CanVerify => _db.Store is ApiConnectionStore { Supports62: true };
    public ICommand VerifyCommand { get; }
    private bool _verifying;

    /// <summary>Zleca serwerowi sprawdzenie integralności nagrania i pokazuje wynik
    /// (porządkowanie 6.2 § 4.3). To operacja ręczna, jawna decyzja sprawdzającego, nie rutyna.</summary>
    private async void Verify()
    {
        if (_db.Store is not ApiConnectionStore api) return;
        // While verification runs, the command's CanExecute turns false, so a second request
        // cannot start. The finally block always turns it back on.
        _verifying = true;
        RelayCommand.Refresh();
        try
        {
            // The request runs off the UI thread. Only the listed exception types become an error
            // dialog.
            var result = await Task.Run(() => api.VerifyRecording(_session.Id));

            if (result.Ok) Dialogs.Info(result.Message, L.T("audit62.ui.recordingVerifyTitle"));
            else Dialogs.Warning(result.Message, L.T("audit62.ui.recordingVerifyTitle"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or IOException or HttpRequestException)
        {
            Dialogs.Error(L.F("audit62.ui.verifyFailed", ("error", ex.Message)), WindowTitle);
        }
        finally
        {
            _verifying = false;
            RelayCommand.Refresh();
        }
    }

    /// <summary>Nagranie zostało usunięte („Usuń nagranie") i widok się zamknął.</summary>
    public bool RecordingDeleted { get; private set; }

    // ---- zdarzenia nagrania – zdarzenia-1.0 3.1 ----

    /// <summary>Wiersz listy zdarzeń: czas, rodzaj, tekst, pozycja na osi czasu (ms) i podpowiedź.</summary>
    public sealed record EventRow(string Time, string Kind, string Text, double TimelineMs, string ToolTip);

    private IReadOnlyList<EventRow> _events = Array.Empty<EventRow>();
    private string _eventsText = "";

    public IReadOnlyList<EventRow> Events
    {
        get => _events;
        private set => Set(ref _events, value);
    }
    public string EventsText
    {
        get => _eventsText;
        private set => Set(ref _eventsText, value);
    }

    /// <summary>Filtr listy zdarzeń (zdarzenia-1.0 3.1: „filtr po fragmencie słowa") – po tekście
    /// zdarzenia i rodzaju. Wielkość liter bez znaczenia.</summary>
    private string _eventFilter = "";

    public string EventFilter
    {
        get => _eventFilter;
        // A null value from the binding becomes an empty filter.
        set { if (Set(ref _eventFilter, value ?? "")) FilterEvents(); }
    }

    /// <summary>Wszystkie pobrane zdarzenia – <see cref="Events"/> to ich przefiltrowany widok, żeby
    /// zmiana filtra nie wymagała ponownego pytania o serwer.</summary>
    private IReadOnlyList<EventRow> _allEvents = Array.Empty<EventRow>();

    /// <summary>Pozycja na osi czasu (ms), od której ma ruszyć odtwarzanie – podana z listy zdarzeń
    /// („odtwórz z chwili zdarzenia") i ustalana po załadowaniu indeksu.</summary>
    public double? InitialSeekMs { get; private set; }

    /// <summary>Widok ma przeskoczyć na podaną pozycję osi czasu (ms).</summary>
    public event Action<double>? SeekRequested;

    public event Action? IndexReady;

    public void SeekToEvent(EventRow row)
    {
        if (row is not null) SeekRequested?.Invoke(row.TimelineMs);
    }

    /// <summary>Pozycja na osi czasu (ms) dla chwili bezwzględnej – przez indeks segmentów, kolejno.
    /// Chwila spoza zakresu nagrania → 0 / najdłuższa pozycja.</summary>
    public double TimelineOf(System.DateTime atUtc)
    {
        var recording = _recording;
        if (recording is null) return 0;
        // Segment times are local, so the UTC moment is converted before comparing.
        var local = atUtc.ToLocalTime();
        long offset = 0;
        foreach (var segment in recording.Segments)
        {
            // A moment that falls in a gap before a segment maps to that segment's start on the
            // axis. The axis has no room for gaps because it is the sum of segment durations.
            if (local < segment.AtLocal) return offset;
            if (local <= segment.EndLocal) return offset + (local - segment.AtLocal).TotalMilliseconds;
            offset += segment.DurationMs;
        }
        // A moment after the last segment maps to one millisecond before the end, so a seek there
        // still lands inside the last segment. For example, durations 60000 and 30000 give 89999.
        // With no segments the result is 0.
        return Math.Max(0, offset - 1);
    }

    /// <summary>Pobiera znaczniki zdarzeń nagrania i przelicza ich czas na oś.</summary>
    private async void LoadEvents()
    {
        if (_db.Store is not ApiConnectionStore api || _recording is null) return;
        try
        {
            var loaded = await Task.Run(() => api.GetRecordingEvents(_session.Id));
            // The window may have closed while the request was running. In that case the result is
            // discarded.
            if (_closed) return;

            _allEvents = loaded
                .Select(e =>
                {
                    double timeline;
                    string at;
                    if (e.AtMs is long ms)
                    {
                        timeline = ms;
                        // Example: AtMs 3725000 is shown as 1:02:05.
                        at = TimeSpan.FromMilliseconds(ms).ToString(@"h\:mm\:ss");
                    }
                    else
                    {
                        // An event time that does not parse falls back to the current time.
                        // TimelineOf then places it at the end of the axis.
                        var when = DateTime.TryParse(e.At, null,
                            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                            ? parsed.ToUniversalTime() : DateTime.UtcNow;
                        timeline = TimelineOf(when);
                        at = when.ToLocalTime().ToString("HH:mm:ss");
                    }
                    return new EventRow(at, e.Kind, e.Text, timeline,
                        $"{e.Kind} – {at}\n{e.Text}\n\n{L.T("reports.recording.eventTip")}");
                })
                .OrderBy(r => r.TimelineMs)
                .ToList();
            FilterEvents();
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or IOException or HttpRequestException)
        {
            EventsText = L.F("reports.recording.eventsFailed", ("message", ex.Message));
        }
    }

    private void FilterEvents()
    {
        // A blank or whitespace-only filter shows all events. The match is on text or kind,
        // ignoring case in the current culture.
        var filter = _eventFilter.Trim();
        Events = filter.Length == 0
            ? _allEvents
            : _allEvents.Where(e => e.Text.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                || e.Kind.Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // With no events at all, the "no events" text wins over any filter count.
        EventsText = _allEvents.Count == 0
            ? L.T("reports.recording.noEvents")
            : filter.Length == 0
                ? L.N("reports.recording.eventCount", _allEvents.Count)
                : L.F("reports.recording.filtered", ("shown", Events.Count), ("total", _allEvents.Count));
    }

    public event Action? ReleasePlayerRequested;

    public string WindowTitle { get; }
    public string TitleText { get; }
    public string MetaText { get; }
    public bool IsAdmin { get; }
    public IReadOnlyList<string> SpeedOptions { get; }

    // Stan odtwarzania – pokazywany na pasku u dołu widoku.
    private int _speedIndex = 1;
    /// <summary>Indeks szybkości w <see cref="Speeds"/> (odtwarzacz-1.0 2.3) – bindowany do listy pod
    /// suwakiem; widok czyta <see cref="Speed"/>. Indeks zamiast samej liczby, bo teksty listy
    /// (<see cref="SpeedOptions"/>) zależą od kultury.</summary>
    public int SpeedIndex
    {
        get => _speedIndex;
        set
        {
            if (Set(ref _speedIndex, value))
                OnPropertyChanged(nameof(Speed));
        }
    }
    /// <summary>
    /// Clamped because a list control with no selection reports -1.
    /// </summary>
    public double Speed => Speeds[Math.Max(0, _speedIndex)];
    private static readonly double[] Speeds = { 0.5, 1, 2, 4, 8 };

    private bool _hasPlayer = true;
    /// <summary>Czy odtwarzacz jest dostępny – widok ustawia false, gdy nie udało się go utworzyć.</summary>
    public bool HasPlayer { get => _hasPlayer; set => Set(ref _hasPlayer, value); }

    private bool _isIdle = true;
    public bool IsIdle { get => _isIdle; private set => Set(ref _isIdle, value); }

    private string _statusText = "";
    public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

    private string _positionText = "0:00:00 / 0:00:00";
    public string PositionText { get => _positionText; private set => Set(ref _positionText, value); }

    private string _captionText = "";
    public string CaptionText { get => _captionText; private set => Set(ref _captionText, value); }

    public string? CaptionToolTip
    {
        get => _captionToolTip;
        private set => Set(ref _captionToolTip, value);
    }

    /// <summary>Długość osi czasu (ms) – łączna długość nagrania, co najmniej 1.</summary>
    private double _timelineMaximum = 1;
    public double TimelineMaximum { get => _timelineMaximum; private set => Set(ref _timelineMaximum, value); }

    /// <summary>Poziome paski segmentów (style-1.0 1.8): indeks, długość trwania w ms, podpowiedź
    /// z zakresem czasu i rozdzielczością segmentu.</summary>
    public sealed record SegmentItem(int Index, int DurationMs, string ToolTip);

    private IReadOnlyList<SegmentItem> _segments = Array.Empty<SegmentItem>();
    public IReadOnlyList<SegmentItem> Segments { get => _segments; private set => Set(ref _segments, value); }

    public RecordingInfo? Recording => _recording;

    /// <summary>Indeks bieżącego segmentu przy odtwarzaniu – ustawiany przez widok.</summary>
    public int CurrentSegment
    {
        get => _current;
        set => Set(ref _current, value);
    }

    public ICommand ExportCommand { get; }
    public ICommand ExternalCommand { get; }
    public ICommand DeleteCommand { get; }

    public override void OnLoaded() => LoadIndex();

    public override void OnClosed()
    {
        _closed = true;
        // The whole per-session cache is removed recursively. IO and access failures are swallowed
        // so closing the window never throws.
        try { if (Directory.Exists(_cacheDir)) Directory.Delete(_cacheDir, true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private async void LoadIndex()
    {
        StatusText = L.T("reports.recording.loadingIndex");
        RecordingInfo? recording;
        try { recording = await Task.Run(() => _db.Store.GetRecording(_session.Id)); }
        catch (Exception ex)
        {
            if (!_closed)
                StatusText = L.F("reports.recording.downloadFailed", ("message", ex.GetBaseException().Message));
            return;
        }
        if (_closed) return;
        _recording = recording;
        OnPropertyChanged(nameof(Recording));
        // A recording without segments stops here. ApplyIndex reads Segments[0] and needs at least
        // one segment.
        if (_recording is null || _recording.SegmentCount == 0)
        {
            StatusText = L.T("reports.recording.none");
            return;
        }

        ApplyIndex(_recording);
        Directory.CreateDirectory(_cacheDir);
        // Start od danego zdarzenia: pozycja na osi albo znacznik czasu zdarzenia przeliczony na oś.
        if (_startAtMs is { } startMs) InitialSeekMs = startMs;
        else if (DateTime.TryParse(_startAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var startUtc))
            InitialSeekMs = TimelineOf(startUtc.ToUniversalTime());
        // IndexReady fires only after InitialSeekMs is set, so the view can read it straight away.
        // Events load afterwards, because they need _recording for TimelineOf.
        IndexReady?.Invoke();
        LoadEvents();
    }

    private void ApplyIndex(RecordingInfo recording)
    {
        // Kept at least 1 so the timeline slider never has a zero-length range.
        TimelineMaximum = Math.Max(1, recording.TotalDuration.TotalMilliseconds);
        var firstSegment = recording.Segments[0];
        StatusText = L.F("reports.recording.indexStatus",
            ("duration", SessionInfo.FormatDuration(recording.TotalDuration)),
            ("segments", recording.SegmentCount),
            ("size", SessionRecording.FormatSize(recording.TotalSize)),
            ("from", $"{recording.FirstAt:HH:mm:ss}"),
            ("to", $"{recording.LastAt:HH:mm:ss}"),
            ("width", firstSegment.Width),
            ("height", firstSegment.Height),
            ("fps", firstSegment.Fps));
        // Paski segmentów pod osią czasu, każdy z podpowiedzią.
        Segments = recording.Segments
            .Select((segment, i) => new SegmentItem(i, segment.DurationMs,
                L.F("reports.recording.segmentTip", ("number", i + 1), ("from", segment.AtLocal.ToString("HH:mm:ss")),
                    ("to", segment.EndLocal.ToString("HH:mm:ss")), ("width", segment.Width),
                    ("height", segment.Height), ("size", SessionRecording.FormatSize(segment.Size)))))
            .ToList();
    }

    /// <summary>Przesunięcie segmentu <paramref name="index"/> na osi czasu – suma długości
    /// poprzednich.</summary>
    public long SegmentOffsetMs(int index)
    {
        var recording = _recording;
        if (recording is null) return 0;
        // Example: with durations 60000, 30000 and 45000, index 2 gives 90000. Index 0, or no
        // index, gives 0. The durations are summed as long, so long recordings cannot overflow
        // int.
        return recording.Segments.Take(index).Sum(s => (long)s.DurationMs);
    }

    private string SegmentPath(int index) =>
        Path.Combine(_cacheDir, SessionRecording.SegmentFileName(_recording!.Segments[index].Seq));

    private readonly HashSet<int> _loading = new();
    /// <summary>Akcje czekające na segment, który właśnie się pobiera.</summary>
    private readonly Dictionary<int, Action<string>> _waiting = new();
    private readonly object _sync = new();

    /// <summary>Segment leży w katalogu tymczasowym (jawna decyzja 1.0: nie cache trwały) – pobiera
    /// go dopiero gdy odtwarzanie tam dojdzie. <paramref name="then"/> wykonywana na wątku interfejsu
    /// po pobraniu.</summary>
    public async void EnsureSegment(int index, Action<string>? then)
    {
        // Out-of-range indexes and a missing index are ignored silently. Callers may pass the
        // current segment before the index has loaded.
        if (_recording is null || index < 0 || index >= _recording.SegmentCount) return;
        var path = SegmentPath(index);
        if (File.Exists(path))
        { then?.Invoke(path); return; }
        lock (_sync)
        {
            // Only one download runs per segment index. A second caller for the same index parks
            // its callback in _waiting instead of starting a parallel download. Each index keeps
            // only the most recently parked callback, so earlier ones are replaced.
            if (!_loading.Add(index))
            {
                if (then is not null) _waiting[index] = then;
                return;
            }
        }
        var seq = _recording.Segments[index].Seq;
        StatusText = L.F("reports.recording.loadingSegment", ("number", index + 1), ("total", _recording.SegmentCount));
        Exception? error = null;
        try
        {
            await Task.Run(() =>
            {
                var bytes = _db.Store.GetRecordingSegment(_session.Id, seq)
                    ?? throw new InvalidOperationException(L.T("reports.recording.segmentGone"));
                // The segment is written under a ".part" name and then moved into place, so the
                // File.Exists check above only ever sees a complete file. A download that fails
                // halfway leaves just the ".part" file, which the next attempt overwrites.
                File.WriteAllBytes(path + ".part", bytes); File.Move(path + ".part", path, true);
            });
        }
        catch (Exception ex) { error = ex; }
        // The loading flag and the parked callback are taken out under the same lock, so a caller
        // arriving now either sees the file on disk or starts a fresh download.
        Action<string>? later;
        lock (_sync)
        {
            _loading.Remove(index);
            _waiting.Remove(index, out later);
        }
        // Once the window has closed, the cache directory is being removed and nothing is shown
        // any more, so callbacks and status updates are dropped.
        if (_closed) return;
        if (error is not null)
            StatusText = L.F("reports.recording.segmentFailed", ("number", index + 1), ("message", error.GetBaseException().Message));
        else
        {
            StatusText = ""; then?.Invoke(path);
            // The parked callback may be the very same delegate as then, so it is skipped in that
            // case to avoid running the action twice for one download.
            if (later != then) later?.Invoke(path);
        }
    }

    /// <summary>Podpis pod monitorem: dzień i godzina (aktualna o przesunięciu, podsumowanie 1.1 2),
    /// numer segmentu (style-1.0 1.8), wymiary, wielkość.</summary>
    public void UpdateCaption(int positionMs)
    {
        if (_recording is null) return;
        var segment = _recording.Segments[_current];
        // Clamped at 0 so a position that is still ahead of the current segment's offset cannot
        // show a time before the segment start.
        var at = segment.AtLocal.AddMilliseconds(Math.Max(0, positionMs - SegmentOffsetMs(_current)));
        PositionText = $"{TimeSpan.FromMilliseconds(positionMs):h\\:mm\\:ss} / {_recording.TotalDuration:h\\:mm\\:ss}";
        CaptionText = $"{at:yyyy-MM-dd HH:mm:ss}  ·  " +
            L.F("reports.recording.segmentOf", ("number", _current + 1), ("total", _recording.SegmentCount)) + $"  ·  " +
            $"{segment.Width}×{segment.Height}  ·  {SessionRecording.FormatSize(segment.Size)}";
        CaptionToolTip = L.F("reports.recording.segmentShort", ("number", _current + 1),
            ("from", segment.AtLocal.ToString("HH:mm:ss")), ("to", segment.EndLocal.ToString("HH:mm:ss")));
    }

    /// <summary>„Odtwórz zewnętrznie": bieżący segment pobrany do katalogu tymczasowego i otwarty
    /// programem skojarzonym w systemie.</summary>
    private void OpenExternal()
    {
        if (_recording is null) return;
        EnsureSegment(_current, path =>
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { StatusText = L.F("reports.recording.playerOpenFailed", ("message", ex.Message)); }
        });
    }

    /// <summary>Eksport: pojedynczy segment → gotowy .mp4; wiele segmentów → .zip z segmentami
    /// i stroną z odtwarzaczem.</summary>
    private async void Export()
    {
        if (_recording is null) return;
        // A single segment is exported as the raw .mp4 bytes. Only multi-segment recordings get
        // the zip and player page.
        var single = _recording.SegmentCount == 1;

        var dialog = new SaveFileDialog
        {
            Filter = single ? L.T("reports.recording.mp4Filter") : L.T("reports.recording.zipFilter"),
            FileName = $"{L.T("reports.recording.fileName")}-{ReportCommon.SafeName(_session.ClientName ?? "")}-{ReportCommon.SafeName(_session.NodeName)}-{_session.StartedLocal:yyyy-MM-dd-HHmm}"
                       + (single ? ".mp4" : ".zip"),
        };
        if (!FileDialogs.Show(dialog, Dialogs)) return;
        var target = dialog.FileName;

        // The segment list is copied before the background work starts, so the task does not read
        // _recording from another thread.
        var segments = _recording.Segments.ToList();
        StatusText = L.T("reports.recording.exporting");
        IsIdle = false;
        Exception? error = null;
        try
        {
            await Task.Run(() =>
            {
                if (single)
                {
                    File.WriteAllBytes(target,
                        _db.Store.GetRecordingSegment(_session.Id, segments[0].Seq)
                        ?? throw new InvalidOperationException(L.T("reports.recording.segmentGone")));
                    return;
                }
                using var zip = new ZipArchive(File.Create(target), ZipArchiveMode.Create);
                var packed = new List<(string Name, RecordingSegment Segment)>();
                foreach (var segment in segments)
                {
                    var data = _db.Store.GetRecordingSegment(_session.Id, segment.Seq);
                    // A segment the store no longer returns is left out of the archive and out of
                    // the player page.
                    if (data is null) continue;
                    // The sequence number is zero-padded to four digits so file names sort in
                    // recording order.
                    var name = $"wideo/{segment.Seq:0000}_{segment.AtLocal:HH-mm-ss}.mp4";
                    // The video is stored without compression, because mp4 data is already
                    // compressed.
                    using (var fileEntry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open())
                        fileEntry.Write(data);
                    packed.Add((name, segment));
                }
                using var indexEntry = zip.CreateEntry("index.html").Open();
                // UTF-8 without a byte order mark, matching the charset declared in the page.
                using var index = new StreamWriter(indexEntry, new UTF8Encoding(false));
                index.Write(PlayerHtml(packed));
            });
        }
        catch (Exception ex) { error = ex; }
        if (_closed) return;
        IsIdle = true;
        StatusText = error is not null
            ? L.F("reports.recording.exportFailed", ("message", error.GetBaseException().Message))
            : single ? L.F("reports.recording.savedSingle", ("target", target)) : L.N("reports.recording.savedZip", segments.Count, ("target", target));
    }

    /// <summary>Strona odtwarzacza dołączana do zbiorczego archiwum – segmenty odtwarzane po kolei
    /// wbudowanym odtwarzaczem przeglądarki.</summary>
    private string PlayerHtml(List<(string File, RecordingSegment Segment)> segments)
    {
        var sb = new StringBuilder();
        // The title comes from session data and is HTML-encoded before going into the page.
        var title = WebUtility.HtmlEncode(
            $"{_session.ClientName} / {_session.NodeName} – {_session.UserLabel}, {_session.StartedLocal:yyyy-MM-dd HH:mm}");
        sb.Append("<!doctype html><html lang=\"").Append(L.Language).Append("\"><head><meta charset=\"utf-8\"><title>")
          .Append(WebUtility.HtmlEncode(L.T("reports.features.recordingTitle"))).Append("</title>");
        sb.Append("<style>body{margin:0;background:#1e1e1e;color:#ddd;font:14px Segoe UI,Arial}" +
                  "header{padding:8px 12px;background:#2b2b2b}" +
                  "video{display:block;width:100vw;height:calc(100vh - 92px);background:#000}" +
                  "footer{padding:8px 12px;background:#2b2b2b;display:flex;gap:10px;align-items:center}" +
                  "select{background:#333;color:#ddd;border:1px solid #555}</style></head><body>");
        sb.Append("<header>").Append(title).Append(" · ")
          .Append(WebUtility.HtmlEncode(L.F("reports.recording.htmlSegments", ("count", segments.Count)))).Append("</header>");
        sb.Append("<video id=\"v\" controls autoplay></video>");
        sb.Append("<footer><button onclick=\"go(i-1)\">⏮</button><button onclick=\"go(i+1)\">⏭</button>")
          .Append("<select id=\"s\" onchange=\"go(+this.value)\"></select><span id=\"c\"></span></footer><script>");
        sb.Append("const F=[");
        foreach (var segment in segments)
        {
            var item = segment.Segment;
            sb.Append("[\"").Append(segment.File).Append("\",\"").Append(item.AtLocal.ToString("HH:mm:ss"))
              .Append('–').Append(item.EndLocal.ToString("HH:mm:ss")).Append("\"],");
        }
        // go() clamps the index to 0..n-1, so the previous and next buttons stop at the ends. The
        // 'ended' handler advances only while a next segment exists.
        sb.Append("];const n=F.length;let i=0;const v=document.getElementById('v'),s=document.getElementById('s');");
        sb.Append("F.forEach((f,k)=>{const o=document.createElement('option');o.value=k;o.textContent=(k+1)+'. '+f[1];s.appendChild(o);});");
        // The localized word is placed inside a JavaScript string literal, so it is encoded for
        // JavaScript rather than HTML.
        sb.Append("function go(k){i=Math.max(0,Math.min(n-1,k));v.src=F[i][0];s.value=i;document.getElementById('c').textContent='")
          .Append(JavaScriptEncoder.Default.Encode(L.T("reports.recording.htmlSegmentWord"))).Append(" '+(i+1)+' / '+n+'  '+F[i][1];v.play();}");
        sb.Append("v.addEventListener('ended',()=>{if(i<n-1)go(i+1);});go(0);</script></body></html>");
        return sb.ToString();
    }

    private void Delete()
    {
        if (!Dialogs.Ask(L.T("reports.recording.deleteAsk"),
                         WindowTitle, destructive: true, kind: DialogKind.Warning)) return;
        try
        {
            // The view is asked to let go of the player before the recording is removed from the
            // store.
            ReleasePlayerRequested?.Invoke();
            _db.Store.DeleteRecording(_session.Id);
            // RecordingDeleted is set only after the store call returns, so a failed delete leaves
            // it false and the window open.
            RecordingDeleted = true;
            RequestClose();
        }
        catch (Exception ex)
        {
            Dialogs.Error(L.F("reports.recording.deleteFailed", ("message", ex.Message)), WindowTitle);
        }
    }
}
