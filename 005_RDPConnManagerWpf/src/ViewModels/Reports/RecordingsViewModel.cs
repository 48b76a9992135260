/*
 * Lists the sessions in a date range that have recorded video, and opens them for playback,
 * deletion or transcript search. OnLoaded sets _ready and calls LoadData. LoadData queries the
 * store on a background task, then on the UI thread keeps only visible sessions, rebuilds the user
 * choices and calls Render. Render filters the cached _rows by the selected client and user
 * without a new query. _loadVersion discards results from superseded loads, and _ready stops
 * selection setters from rendering during setup. Search runs separately against an
 * ApiConnectionStore, and its hits open playback with the hit's At and AtMs values.
 */
using System.Globalization;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>Отчёт: какие сессии записаны на видео, и их воспроизведение.</summary>
public sealed class RecordingsViewModel : WindowViewModel
{
  private readonly IMainHost _host;
  private readonly bool _isAdmin;
  /// <summary>
  /// Null for admins. Otherwise it holds the DB login, or the OS user name, and LoadData applies it
  /// inside the query so non-admins only receive their own sessions.
  /// </summary>
  private readonly string? _userFilter;
  /// <summary>
  /// Gates Render from the client and user setters. It is false until OnLoaded and is briefly
  /// cleared while LoadData swaps the Users list.
  /// </summary>
  private bool _ready;
  private bool _closed;
  /// <summary>
  /// Incremented by every LoadData call. A load whose captured number no longer matches returns
  /// without touching state, so only the newest request updates the view.
  /// </summary>
  private int _loadVersion;

  private static string WindowTitle => L.T("reports.recordings.title");
  private List<SessionInfo> _rows = [];
  /// <summary>
  /// Maps a session Id to its recorded length in seconds, read through TimeSpan.FromSeconds in
  /// Render.
  /// </summary>
  private Dictionary<string, int> _recorded = [];
  private Choice _selectedClient;
  private DateTime? _fromDate = DateTime.Today.AddDays(-30);
  private DateTime? _toDate = DateTime.Today;

  public RecordingsViewModel(IMainHost host)
  {
    _host = host;
    _isAdmin = host.Access.IsAdmin;
    _userFilter = _isAdmin ? null : (host.Db.UserLogin ?? Environment.UserName);
    Clients = ReportCommon.ClientChoices(ReportCommon.VisibleClients(host));
    _selectedClient = Clients[0];
    // Starts with only the null-Id "all people"/"me" entry; LoadData appends real logins.
    _users = [new Choice(null, _isAdmin ? L.T("reports.work.allPeople") : L.T("reports.work.me"))];
    _selectedUser = _users[0];
    ShowCommand = new RelayCommand(LoadData);
    PlayCommand = new RelayCommand(Play, () => _selectedRow != null);
    // CanExecute is re-evaluated when RelayCommand.Refresh is called, for example after Render
    // clears the selection.
    DeleteCommand = new RelayCommand(Delete, () => _isAdmin && _selectedRow != null);
    RetentionCommand = new RelayCommand(EditRetention);
    SearchCommand = new RelayCommand(Search);
    ClearSearchCommand = new RelayCommand(() =>
    {
      SearchText = "";
      Hits = [];
    });
    PlayHitCommand = new RelayCommand(PlayHit, () => _selectedHit != null);
  }

  public InfoBarState Info { get; } = new();

  public string SearchText
  {
    get => _searchText;
    set => Set(ref _searchText, value ?? "");
  }

  private string _countText = "";
  private IReadOnlyList<Row> _items = [];
  private string _statusText = "";
  private string _searchText = "";
  private IReadOnlyList<HitRow> _hits = [];

  public IReadOnlyList<HitRow> Hits
  {
    get => _hits;
    private set
    {
      if (Set(ref _hits, value))
        OnPropertyChanged(nameof(HasHits));
    }
  }

  public bool HasHits => _hits.Count > 0;

  private HitRow? _selectedHit;

  public HitRow? SelectedHit
  {
    get => _selectedHit;
    set
    {
      if (Set(ref _selectedHit, value))
        RelayCommand.Refresh();
    }
  }

  public ICommand SearchCommand { get; }
  public ICommand ClearSearchCommand { get; }
  public ICommand PlayHitCommand { get; }

  private async void Search()
  {
    string text = _searchText.Trim();
    // Search requires at least two non-blank characters and an API-backed store; both failures
    // show the same minimum-length message.
    if (text.Length < 2 || _host.Db.Store is not Data.Api.ApiConnectionStore api)
    {
      Info.Show(InfoBarSeverity.Informational, L.T("reports.recordings.searchTitle"), L.T("reports.recordings.searchMin"));
      return;
    }
    IsBusy = true;
    try
    {
      var found = await Task.Run(() => api.SearchRecordings(text));
      Hits = [.. found.Select(h =>
      {
        // Uses At and falls back to StartedAt. RoundtripKind keeps any UTC or offset marker before
        // converting to local time. An unparsable value becomes MinValue, which the next line
        // turns into an empty string.
        DateTime when = DateTime.TryParse(h.At ?? h.StartedAt, null,
          DateTimeStyles.RoundtripKind, out var a) ? a.ToLocalTime() : DateTime.MinValue;
        // The location reads "client / node", or just the node when the client name is empty.
        return new HitRow(h, when == DateTime.MinValue ? "" : when.ToString("yyyy-MM-dd HH:mm:ss"),
          string.IsNullOrEmpty(h.ClientName) ? h.NodeName : $"{h.ClientName} / {h.NodeName}",
          h.UserLogin, h.Kind, h.Text);
      })];
      if (Hits.Count == 0)
        Info.Show(InfoBarSeverity.Informational, L.T("reports.recordings.nothingFound"),
          L.F("reports.recordings.nothingFoundText", ("text", text)));
      else
        Info.Close();
    }
    catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                 or IOException or HttpRequestException)
    {
      Info.Show(InfoBarSeverity.Error, L.T("reports.recordings.searchFailed"), ex.Message);
    }
    finally
    {
      IsBusy = false;
    }
  }

  private void PlayHit()
  {
    if (_selectedHit?.Hit is not { } hit) return;
    // Reuses the loaded session when it is present. Otherwise it builds a minimal SessionInfo from
    // the hit, so hits outside the current date range still play.
    SessionInfo s = _rows.FirstOrDefault(r => r.Id == hit.SessionId)
      ?? new SessionInfo
      {
        Id = hit.SessionId,
        NodeName = hit.NodeName,
        ClientName = hit.ClientName,
        UserLogin = hit.UserLogin,
        StartedAt = hit.StartedAt,
      };
    var window = new RecordingWindow(_host.Db, s, _isAdmin, hit.At, hit.AtMs);
    Dialogs.ShowDialog(window);
    // A deletion made inside the player invalidates the list, so it is reloaded.
    if (window.RecordingDeleted) LoadData();
  }

  public record Row(
    SessionInfo Session,
    string Client,
    string Node,
    string Who,
    string Day,
    string Span,
    string Duration,
    string Video,
    string Machine,
    string Note,
    string? ToolTip);

  public record HitRow(RecordingSearchHit Hit, string When, string Where, string Who, string Kind, string Text);

  public bool IsAdmin => _isAdmin;

  public DateTime? FromDate
  {
    get => _fromDate;
    set => Set(ref _fromDate, value);
  }

  public DateTime? ToDate
  {
    get => _toDate;
    set => Set(ref _toDate, value);
  }

  public IReadOnlyList<Choice> Clients { get; }

  public Choice SelectedClient
  {
    get => _selectedClient;
    // Re-filters the cached rows only; the date range takes effect only through ShowCommand.
    set { if (Set(ref _selectedClient, value) && _ready) Render(); }
  }

  private IReadOnlyList<Choice> _users;

  public IReadOnlyList<Choice> Users
  {
    get => _users;
    private set => Set(ref _users, value);
  }

  private Choice _selectedUser;

  public Choice SelectedUser
  {
    get => _selectedUser;
    set { if (Set(ref _selectedUser, value) && _ready) Render(); }
  }

  public IReadOnlyList<Row> Items
  {
    get => _items;
    private set => Set(ref _items, value);
  }

  private Row? _selectedRow;

  public Row? SelectedRow
  {
    get => _selectedRow;
    set => Set(ref _selectedRow, value);
  }

  private bool _isBusy;

  public bool IsBusy
  {
    get => _isBusy;
    private set => Set(ref _isBusy, value);
  }

  private bool _isEmpty;

  public bool IsEmpty
  {
    get => _isEmpty;
    private set => Set(ref _isEmpty, value);
  }

  public string CountText
  {
    get => _countText;
    private set => Set(ref _countText, value);
  }

  public string StatusText
  {
    get => _statusText;
    private set => Set(ref _statusText, value);
  }

  public ICommand ShowCommand { get; }
  public ICommand PlayCommand { get; }
  public ICommand DeleteCommand { get; }
  public ICommand RetentionCommand { get; }

  public override void OnLoaded()
  {
    _ready = true;
    LoadData();
  }

  public override void OnClosed() => _closed = true;

  private async void LoadData()
  {
    // The lower bound is local midnight of From, converted to UTC for the store queries. The upper
    // bound is local midnight after To, compared with StartedLocal. So a To of day D keeps
    // sessions starting up to 23:59 on D.
    DateTime from = (_fromDate ?? DateTime.Today.AddDays(-30)).Date.ToUniversalTime();
    DateTime to = (_toDate ?? DateTime.Today).Date.AddDays(1);
    // The store and filter are copied to locals so the background lambda does not read fields.
    var store = _host.Db.Store;
    string? userFilter = _userFilter;
    var version = ++_loadVersion;
    IsBusy = true;
    (List<SessionInfo> sessions, Dictionary<string, int> recorded) data;
    try
    {
      data = await Task.Run(() =>
      {
        // A session is kept only if it appears in the recorded map and starts before the upper
        // bound, since GetSessionsSince has no end limit.
        var rec = store.GetRecordedSessions(from);
        List<SessionInfo> all = store.GetSessionsSince(from)
          .Where(s => rec.ContainsKey(s.Id) && s.StartedLocal < to)
          .Where(s => userFilter == null || string.Equals(s.UserLogin, userFilter, StringComparison.OrdinalIgnoreCase))
          .ToList();
        return (all, rec);
      });
    }
    catch (Exception ex)
    {
      // A failure from a stale load is ignored; the newer load owns IsBusy and the info bar.
      if (version != _loadVersion) return;
      IsBusy = false;
      if (!_closed) Info.Show(InfoBarSeverity.Error, L.T("reports.recordings.loadFailed"), ex.GetBaseException().Message);
      return;
    }
    if (version != _loadVersion) return;
    IsBusy = false;
    if (_closed) return;
    // A successful load closes a leftover error bar but leaves other messages open.
    if (Info.IsOpen && Info.Severity == InfoBarSeverity.Error) Info.IsOpen = false;
    _recorded = data.recorded;
    _rows = data.sessions.Where(s => ReportCommon.CanSeeSession(_host, s)).ToList();

    // The chosen user is restored by Id after the rebuild and falls back to the first entry when
    // that login is gone.
    string? selectedUser = _selectedUser?.Id;
    var users = new List<Choice> { new(null, _userFilter == null ? L.T("reports.work.allPeople") : L.T("reports.work.me")) };
    // Logins are de-duplicated case-insensitively, then sorted.
    users.AddRange(_rows.Select(r => r.UserLogin).Distinct(StringComparer.OrdinalIgnoreCase)
      .Order()
      .Select(l => new Choice(l, l)));
    // With _ready false, assigning SelectedUser does not render, so Render runs exactly once
    // below.
    _ready = false;
    Users = users;
    SelectedUser = users.FirstOrDefault(c => c.Id == selectedUser) ?? users[0];
    _ready = true;
    Render();
  }

  private void Render()
  {
    string? clientId = _selectedClient?.Id;
    string? user = _selectedUser?.Id;
    // A null client or user Id means no filter; rows are shown newest first.
    List<SessionInfo> shown = _rows
      .Where(r => (clientId == null || r.ClientId == clientId)
        && (user == null || string.Equals(r.UserLogin, user, StringComparison.OrdinalIgnoreCase)))
      .OrderByDescending(r => r.StartedLocal)
      .ToList();
    Items = [.. shown.Select(r => new Row(
      r,
      r.ClientName ?? "",
      r.NodeName,
      r.UserLabel,
      r.StartedLocal.ToString("yyyy-MM-dd"),
      $"{r.StartedLocal:HH:mm}–{(r.IsActive ? "…" : (r.EndedLocal ?? r.LastSeenLocal).ToString("HH:mm"))}",
      SessionInfo.FormatDuration(r.Duration),
      SessionInfo.FormatDuration(TimeSpan.FromSeconds(_recorded.GetValueOrDefault(r.Id))),
      r.Machine ?? "",
      (r.WorkNote ?? "").Replace('\n', ' '),
      string.IsNullOrEmpty(r.WorkNote) ? null : r.WorkNote))];
    // Items were replaced, so the selection is cleared and the command states are refreshed.
    SelectedRow = null;
    RelayCommand.Refresh();
    // Seconds are summed as long so that many long recordings cannot overflow int.
    TimeSpan video = TimeSpan.FromSeconds(shown.Sum(r => (long)_recorded.GetValueOrDefault(r.Id)));
    IsEmpty = shown.Count == 0;
    CountText = shown.Count == 0
      ? ""
      : L.F("reports.recordings.countText",
        ("recordings", L.N("reports.work.recordings", (double)shown.Count)),
        ("duration", SessionInfo.FormatDuration(video)));
    StatusText = (_isAdmin ? L.T("reports.recordings.statusAdmin") : L.T("reports.recordings.statusUser")) + " " + L.T("reports.recordings.statusTail");
  }

  private void Play()
  {
    if (_selectedRow?.Session is not { } s) return;
    var window = new RecordingWindow(_host.Db, s, _isAdmin);
    Dialogs.ShowDialog(window);
    if (window.RecordingDeleted) LoadData();
  }

  private void Delete()
  {
    if (_selectedRow?.Session is not { } s) return;
    // Declining the confirmation leaves everything untouched.
    if (!Dialogs.Ask(
        L.F("reports.recordings.deleteAsk", ("node", s.NodeName), ("user", s.UserLabel), ("date", s.StartedLocal.ToString("yyyy-MM-dd HH:mm"))),
        WindowTitle, destructive: true, kind: DialogKind.Warning))
      return;
    try
    {
      // Runs synchronously. On failure an error dialog is shown and the list is not reloaded.
      _host.Db.Store.DeleteRecording(s.Id);
      LoadData();
    }
    catch (Exception ex)
    {
      Dialogs.Error(L.F("reports.recording.deleteFailed", ("message", ex.Message)), WindowTitle);
    }
  }

  private void EditRetention()
  {
    // A non-null result is shown as a success message; null shows nothing.
    string? saved = ReportCommon.EditRetention(Dialogs, WindowTitle, _host.Db);
    if (saved != null)
      Info.Show(InfoBarSeverity.Success, L.T("reports.work.saved"), saved);
  }
}
