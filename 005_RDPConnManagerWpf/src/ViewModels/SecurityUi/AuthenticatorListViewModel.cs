/*
 * Loads authenticator entries off the UI thread through the API store, filters them by the search
 * text and groups them into header and row items for binding. Revealed one-time codes are cached
 * by entry id, and a 250 ms dispatcher timer advances their countdowns. When a code expires within
 * three minutes of its reveal, the timer asks for a new one; otherwise it drops the code. Row
 * callbacks select the row first and then reveal, copy, edit or delete it, and a successful add,
 * edit or delete reloads the list. A second small view model supplies the detail window's title.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.SecurityUi;

namespace RDPConnManager.Wpf.ViewModels.SecurityUi;

/// <summary>The grouped list (§10.2). It keeps its own refresh timer — but ticks only while the
/// view is the active one, and is switched off the moment the window hides.</summary>
public sealed class AuthenticatorListViewModel : WindowViewModel
{
  /// <summary>
  /// A property rather than a field, so the localized sentence is looked up again each time the
  /// status line is built.
  /// </summary>
  private static string SafetyNote => L.T("security.authenticator.status.safety");

  private readonly ApiConnectionStore _api;
  /// <summary>
  /// Called at add and edit time rather than once, so the dialog gets the current list of places.
  /// Add relies on its count and on its first item.
  /// </summary>
  private readonly Func<IReadOnlyList<(string Id, string Name)>> _places;
  private readonly bool _isAdmin;
  /// <summary>
  /// Null means the unscoped page. A value scopes the fetch, the default for new entries and which
  /// group headers appear.
  /// </summary>
  private readonly string? _scopeNodeId;
  /// <summary>
  /// The constructor only wires the tick; nothing here starts the timer, so the owner must call
  /// StartTimer and StopTimer.
  /// </summary>
  private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
  /// <summary>
  /// An entry id being present means its row holds a live code. Activate and RevealFromMenu use
  /// that to choose between copying and revealing.
  /// </summary>
  private readonly Dictionary<string, CodeState> _codes = [];

  /// <summary>How long a revealed code stays on screen when nobody asked for the next one.</summary>
  private static readonly TimeSpan LiveFor = TimeSpan.FromMinutes(3);

  private List<AuthenticatorEntry> _entries = [];
  private IReadOnlyList<object> _items = [];
  private AuthenticatorEntryItem? _selected;
  /// <summary>
  /// Stays false until the first Build, so search text set before entries arrive is stored but does
  /// not build against an empty list.
  /// </summary>
  private bool _built;

  private bool _showSkeleton = true;
  private bool _isEmpty;
  private string _emptyGlyph = "";
  private string _emptyTitle = "";
  private string _emptyDescription = "";
  private bool _emptyAddVisible;
  private bool _emptyClientVisible;
  private bool _emptyClearVisible;
  private string _statusText = L.T("security.authenticator.status.loading");
  private string? _statusToolTip;
  private string _searchText = "";
  private bool _focusSearch;

  public InfoBarState Info { get; } = new();

  /// <summary>Set by the window from its menu selection — hidden views tick nothing.</summary>
  public bool IsViewVisible { get; set; } = true;

  public AuthenticatorListViewModel(ApiConnectionStore api,
                                     Func<IReadOnlyList<(string Id, string Name)>> places,
                                     bool isAdmin, string? scopeNodeId)
  {
    _api = api; _places = places; _isAdmin = isAdmin; _scopeNodeId = scopeNodeId;
    AddCommand = new RelayCommand(AddFromButton);
    // Null asks Add for a personal entry, and an empty string asks for a client entry, which Add
    // preselects as the first place.
    AddPersonalCommand = new RelayCommand(() => Add(null));
    AddClientCommand = new RelayCommand(() => Add(""));
    EmptyAddCommand = new RelayCommand(() => Add(_scopeNodeId));
    // Enabled only while there is search text to clear.
    ClearSearchCommand = new RelayCommand(() => SearchText = "", () => _searchText.Length > 0);
    // FocusSearch is set to false and then true so a change notification fires even when it was
    // already true.
    EmptyClearCommand = new RelayCommand(() => { SearchText = ""; FocusSearch = false; FocusSearch = true; });
    // Edit and Delete follow the selected entry's CanEdit; Select and Build call
    // RelayCommand.Refresh so these are re-evaluated.
    EditCommand = new RelayCommand(EditSelected, () => _selected?.Entry.CanEdit == true);
    DeleteCommand = new RelayCommand(DeleteSelected, () => _selected?.Entry.CanEdit == true);
    RefreshCommand = new RelayCommand(Reload);
    _timer.Tick += (_, _) => Tick();
  }

  public override void OnLoaded() => Reload();
  public void StartTimer() => _timer.Start();
  public void StopTimer() => _timer.Stop();

  /// <summary>Whether the page is scoped to one client — decides the add buttons' label.</summary>
  public bool IsScoped => _scopeNodeId is not null;
  public string AddLabel => IsScoped ? L.T("security.authenticator.add.qr") : L.T("common.add");

  /// <summary>Group header + entry rows. Headers are plain data models bound through templates.</summary>
  public IReadOnlyList<object> Items { get => _items; private set => Set(ref _items, value); }

  /// <summary>True until the first reload resolves.</summary>
  public bool ShowSkeleton { get => _showSkeleton; private set => Set(ref _showSkeleton, value); }

  public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }
  public string EmptyGlyph { get => _emptyGlyph; private set => Set(ref _emptyGlyph, value); }
  public string EmptyTitle { get => _emptyTitle; private set => Set(ref _emptyTitle, value); }
  public string EmptyDescription { get => _emptyDescription; private set => Set(ref _emptyDescription, value); }
  public bool EmptyAddVisible { get => _emptyAddVisible; private set => Set(ref _emptyAddVisible, value); }
  public bool EmptyClientVisible { get => _emptyClientVisible; private set => Set(ref _emptyClientVisible, value); }
  public bool EmptyClearVisible { get => _emptyClearVisible; private set => Set(ref _emptyClearVisible, value); }

  public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

  /// <summary>The full safety sentence, shown when the footer can't breathe.</summary>
  public string? StatusToolTip { get => _statusToolTip; private set => Set(ref _statusToolTip, value); }

  public string SearchText
  {
    get => _searchText;
    set { if (Set(ref _searchText, value ?? "") && _built) Build(); }
  }

  /// <summary>Ctrl+F moves focus to the search box.</summary>
  public bool FocusSearch { get => _focusSearch; private set => Set(ref _focusSearch, value); }

  public AuthenticatorEntryItem? Selected => _selected;

  public ICommand AddCommand { get; }
  public ICommand AddPersonalCommand { get; }
  public ICommand AddClientCommand { get; }
  public ICommand EmptyAddCommand { get; }
  public ICommand ClearSearchCommand { get; }
  public ICommand EmptyClearCommand { get; }
  public ICommand EditCommand { get; }
  public ICommand DeleteCommand { get; }
  public ICommand RefreshCommand { get; }

  /// <summary>Asked by the + button on the unscoped list, which has two kinds of entry to add.</summary>
  public event Action? AddMenuRequested;

  /// <summary>Fired when a filter empties the list — the window drops keyboard focus to the empty
  /// state, so nothing blind-types.</summary>
  public event Action? EmptyShown;

  /// <summary>
  /// Replaces both the entries and the whole code cache. Each expiry is made absolute from
  /// SecondsLeft; for example, 20 seconds left gives now plus 20 s. RevealedAt restarts the
  /// three-minute live window.
  /// </summary>
  public void ShowEntries(List<AuthenticatorEntry> entries,
                           Dictionary<string, AuthenticatorCode>? codes = null)
  {
    _entries = entries;
    _codes.Clear();
    foreach (var (id, code) in codes ?? [])
      _codes[id] = new CodeState
      {
        Code = code,
        Expires = DateTime.UtcNow.AddSeconds(code.SecondsLeft),
        RevealedAt = DateTime.UtcNow,
      };
    Build();
  }

  public void PreviewCopied(string entryId)
  {
    // Looks only in the current filtered rows, so an entry hidden by the search is silently
    // skipped.
    var row = Rows().FirstOrDefault(r => r.Entry.Id == entryId);
    if (row is null) return;
    row.Flash = DateTime.UtcNow.AddSeconds(30);
    Update(row);
  }

  /// <summary>
  /// Skips group headers, which share the Items list with the rows.
  /// </summary>
  public IEnumerable<AuthenticatorEntryItem> Rows() => _items.OfType<AuthenticatorEntryItem>();

  public async void Reload()
  {
    try
    {
      // Copied to a local before the background call so the lambda reads a fixed value.
      var scope = _scopeNodeId;
      var fetched = await Task.Run(() => _api.GetAuthenticator(scope));
      _entries = fetched;
      Info.Close();
      Build();
    }
    catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                  or HttpRequestException or IOException or TaskCanceledException)
    {
      Info.Show(InfoBarSeverity.Error, L.T("security.authenticator.loadFailed"), ex.Message);
      // When rows are already on screen, the stale list stays and only the error bar appears. A
      // first load that fails drops the skeleton and shows the unavailable status instead.
      if (Rows().Any()) return;
      Items = []; ShowSkeleton = false;
      StatusText = L.T("security.authenticator.status.unavailable");
    }
  }

  private void Build()
  {
    _built = true;
      var query = _searchText.Trim();
      var shown = _entries.Where(e => query.Length == 0 || Matches(e, query)).ToList();
      // Rows are rebuilt as new objects, so the selection is carried over by entry id. If the
      // selected entry is filtered out, _selected stays null.
      var selectedId = _selected?.Entry.Id;
      var rows = new List<object>();
      _selected = null;

      // Personal first, then the clients (A-Z). Unscoped page only — a scoped one has a single group.
      foreach (var group in shown.GroupBy(e => e.IsPersonal ? "" : e.NodeName ?? "")
                                 .OrderBy(g => g.Key.Length == 0 ? 0 : 1)
                                 .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
      {
        // On a scoped page only the personal group gets a header. The first header gets a top
        // margin of 4 and later ones 18.
        if (_scopeNodeId is null || group.Key.Length == 0)
          rows.Add(new AuthenticatorGroupHeader(
              group.Key.Length == 0 ? "\uE77B" : "\uE731",
              group.Key.Length == 0 ? L.T("security.authenticator.group.personal") : group.Key,
              group.Count().ToString(),
              new Thickness(4, rows.Count == 0 ? 4 : 18, 0, 8)));
        foreach (var entry in group)
        {
          // Rows show their client name only on the scoped page, where client headers are omitted.
          var row = new AuthenticatorEntryItem(this, entry, showClient: _scopeNodeId is not null);
          rows.Add(row);
          if (entry.Id == selectedId) { _selected = row; row.IsSelected = true; }
        }
      }

      ShowSkeleton = false;
      // Code state is applied to each row before Items is replaced, so new rows appear with their
      // countdowns already set.
      foreach (var row in rows.OfType<AuthenticatorEntryItem>()) Update(row);
      Items = rows;
      IsEmpty = shown.Count == 0;
      if (shown.Count == 0)
      {
        // Tells "no entries at all" apart from "search matched nothing". For example, with 5
        // entries and a query matching none, the no-match title and the clear button appear and
        // the add button is hidden.
        var noneAtAll = _entries.Count == 0;
        EmptyGlyph = noneAtAll ? "\uE72E" : "\uE721";
        EmptyTitle = noneAtAll
            ? (_scopeNodeId is null ? L.T("security.authenticator.empty.none") : L.T("security.authenticator.empty.noneClient"))
            : L.F("security.authenticator.empty.noMatch", ("query", query));
        EmptyDescription = noneAtAll ? L.T("security.authenticator.empty.noneDescription")
                                     : L.T("security.authenticator.empty.noMatchDescription");
        EmptyAddVisible = noneAtAll;
        EmptyClientVisible = noneAtAll && _scopeNodeId is null;
        EmptyClearVisible = !noneAtAll;
        EmptyShown?.Invoke();
      }
      // Build may have cleared _selected, so command availability is checked again.
      RelayCommand.Refresh();
      // Count + calm line (verbatim §10.2); the safety sentence trails it.
      StatusText = (_entries.Count == 0
                        ? L.T("security.authenticator.status.none")
                        : shown.Count != _entries.Count
                            ? L.N("security.authenticator.status.countOf", shown.Count, ("total", _entries.Count))
                            : L.N("security.authenticator.status.count", shown.Count))
                   + " · " + SafetyNote;
      StatusToolTip = StatusText;
  }

  /// <summary>
  /// Matches when any of the five fields contains the query, ignoring case. Null fields never
  /// match.
  /// </summary>
  private static bool Matches(AuthenticatorEntry e, string query) =>
      new[] { e.Name, e.Issuer, e.Account, e.NodeName, e.Notes }
        .Any(t => t?.Contains(query, StringComparison.CurrentCultureIgnoreCase) == true);

  private void Update(AuthenticatorEntryItem row)
  {
    // Rows without a cached code are reset to no code with a default expiry.
    if (_codes.TryGetValue(row.Entry.Id, out var state)) row.Update(state.Code, state.Expires);
    else row.Update(null, default);
  }

  public void Select(AuthenticatorEntryItem row)
  {
    var previous = _selected;
    _selected = row;
    // The previous row is cleared only when it is a different object, so reselecting the same row
    // leaves it selected.
    if (previous is not null && !ReferenceEquals(previous, row)) previous.IsSelected = false;
    row.IsSelected = true;
    OnPropertyChanged(nameof(Selected));
    RelayCommand.Refresh();
  }

  /// <summary>Enter / Space: copies a live code; without one it reveals the code first, which
  /// copies it once it arrives. A fresh (needs-password/passkey) reveal falls to the password prompt.</summary>
  public bool Activate(AuthenticatorEntryItem row)
  {
    if (!row.Entry.CanGenerate) return false;
    if (_codes.ContainsKey(row.Entry.Id)) Copy(row);
    else if (!row.Busy) Reveal(row);
    return true;
  }

  // Row callbacks — select first so the footer's verbs follow the row that was acted on.
  internal void ShowCode(AuthenticatorEntryItem row) { Select(row); if (!row.Busy) Reveal(row); }
  internal void CopyFromRow(AuthenticatorEntryItem row) { Select(row); Copy(row); }
  // A row's context menu acts on THAT row, not the keyboard selection (a context menu can sit on
  // an unselected row).
  internal void RevealFromMenu(AuthenticatorEntryItem row)
  {
    Select(row);
    // Makes the same copy-or-reveal choice as Activate, but without the CanGenerate check.
    if (_codes.ContainsKey(row.Entry.Id)) Copy(row); else if (!row.Busy) Reveal(row);
  }
  internal void EditRow(AuthenticatorEntryItem row) { Select(row); EditSelected(); }
  internal void DeleteRow(AuthenticatorEntryItem row) { Select(row); DeleteSelected(); }

  private async void Reveal(AuthenticatorEntryItem row, bool refresh = false)
  {
    var entry = row.Entry;
    // A refresh already in flight for this entry ends here, so there is only one request per
    // entry.
    if (_codes.TryGetValue(entry.Id, out var pending) && pending.Refreshing) return;
    // A refresh keeps the original reveal time, so the three-minute window counts from the user's
    // reveal. A user-started reveal resets it.
    var revealed = refresh && pending is not null ? pending.RevealedAt : DateTime.UtcNow;
    // Marks the old state so Tick does not start another refresh while this one awaits.
    if (pending is not null) pending.Refreshing = true;
    row.Busy = true;
    Update(row);
    var api = _api;
    // Failures are reported through the callback into the info bar, and a null result means no
    // code.
    var code = await OtpUi.GenerateAsync(Dialogs.Owner, api,
        () => api.GenerateOtp(entry.Id), entry.NodeId,
        L.F("security.authenticator.code.what", ("name", entry.Name)),
        msg => Info.Show(InfoBarSeverity.Error,
            L.F("security.authenticator.code.failed", ("name", entry.Name)), msg));
    row.Busy = false;
    // With no code the cache entry goes, which closes the row's code display.
    if (code is null) _codes.Remove(entry.Id);
    else
    {
      // The new state replaces the old one, leaving Refreshing false.
      _codes[entry.Id] = new CodeState
      {
        Code = code,
        Expires = DateTime.UtcNow.AddSeconds(code.SecondsLeft),
        RevealedAt = revealed,
      };
      // Enter shows, then copies (§10) — but a refresh happens on its own.
      if (!refresh) Copy(row);
    }
    Update(row);
  }

  private void Copy(AuthenticatorEntryItem row)
  {
    if (!_codes.TryGetValue(row.Entry.Id, out var state)) return;
    // When the clipboard copy fails, a warning is shown and the status line and flash are left
    // unchanged.
    if (!OtpUi.Copy(state.Code.Code))
    {
      Info.Show(InfoBarSeverity.Warning, L.T("security.authenticator.code.notCopied"), L.T("security.totp.key.clipboardBusy"));
      return;
    }
    // The pill is the toast — a row flash, never a popup (a copy is not an event to interrupt).
    StatusText = L.F("security.authenticator.code.copied", ("name", row.Entry.Name));
    // A short 1.4 s flash, compared with the 30 s flash PreviewCopied sets.
    row.Flash = DateTime.UtcNow.AddSeconds(1.4);
    Update(row);
  }

  /// <summary>Timer-driven only: advances countdowns and expires codes past their reach period.</summary>
  private void Tick()
  {
    var now = DateTime.UtcNow;
    // Works on a snapshot of the rows.
    foreach (var row in Rows().ToList())
    {
      if (!_codes.TryGetValue(row.Entry.Id, out var state))
      {
        // A row still showing a code after its cache entry was removed is updated once so it
        // closes.
        if (row.Showing) Update(row);
        continue;
      }
      if (state.Expires <= now && !state.Refreshing)
      {
        // For example, a code revealed at 0:00 that expires at 2:50 is refreshed, but one expiring
        // at 3:10 is dropped. A hidden view also drops expired codes instead of refreshing them.
        if (now - state.RevealedAt < LiveFor && IsViewVisible) Reveal(row, refresh: true);
        else _codes.Remove(row.Entry.Id);   // card closes
      }
      Update(row);
    }
  }

  private void AddFromButton()
  {
    // The scoped page adds straight to its client; the unscoped page raises AddMenuRequested so
    // the window can offer personal or client.
    if (_scopeNodeId is not null) { Add(_scopeNodeId); return; }
    AddMenuRequested?.Invoke();
  }

  private void Add(string? nodeId)
  {
    var places = _places();
    // A client entry needs at least one place; this check makes places[0] on the next lines valid.
    if (nodeId == "" && places.Count == 0)
    {
      Info.Show(InfoBarSeverity.Informational, L.T("security.authenticator.add.noPlaces"), L.T("security.authenticator.add.noPlacesHint"));
      return;
    }
    var window = new AuthenticatorEntryWindow(_api, null, _isAdmin, places,
        nodeId == "" ? places[0].Id : nodeId);
    // Reloads only when the dialog returned true and produced a saved entry.
    if (Dialogs.ShowDialog(window) == true && window.Saved is { } saved)
    {
      Info.Show(InfoBarSeverity.Success, L.F("security.authenticator.added.title", ("name", saved.Name)), L.T("security.authenticator.added.text"));
      Reload();
    }
  }

  public void EditSelected()
  {
    // Does nothing unless an entry is selected and it allows editing.
    if (_selected?.Entry is not { CanEdit: true } entry) return;
    var window = new AuthenticatorEntryWindow(_api, entry, _isAdmin, _places(), entry.NodeId);
    if (Dialogs.ShowDialog(window) == true && window.Saved is { } saved)
    {
      Info.Show(InfoBarSeverity.Success, L.F("security.authenticator.saved", ("name", saved.Name)), null);
      Reload();
    }
  }

  public async void DeleteSelected()
  {
    if (_selected?.Entry is not { CanEdit: true } entry) return;
    // Nothing is deleted unless the user confirms.
    if (!Dialogs.Ask(L.F("security.authenticator.delete.question", ("name", entry.Name)), "Authenticator", true, DialogKind.Warning)) return;
    try
    {
      var api = _api;
      await Task.Run(() => api.DeleteAuthenticatorEntry(entry.Id));
      // Drops any cached code so the reload does not carry a code for a deleted id.
      _codes.Remove(entry.Id);
      Info.Show(InfoBarSeverity.Success, L.F("security.authenticator.delete.done", ("name", entry.Name)), null);
      Reload();
    }
    catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                  or HttpRequestException or IOException)
    {
      Info.Show(InfoBarSeverity.Error, L.F("security.authenticator.delete.failed", ("name", entry.Name)), ex.Message);
    }
  }

  /// <summary>A revealed code and the instant it stops being true.</summary>
  private sealed class CodeState
  {
    /// <summary>
    /// Expires is an absolute UTC instant, and Refreshing stays true from the start of a refresh
    /// until a successful result replaces this object.
    /// </summary>
    public required AuthenticatorCode Code { get; set; }
    public DateTime Expires { get; set; }
    public DateTime RevealedAt { get; init; }
    public bool Refreshing { get; set; }
  }
}

/// <summary>The detail window's page (§10.2): the same card reused for one entry, without the
/// middle list.</summary>
public sealed class AuthenticatorViewModel : WindowViewModel
{
  /// <summary>
  /// The title uses the client's name when one is given, and Heading mirrors it.
  /// </summary>
  public AuthenticatorViewModel(string? clientName)
  {
    Title = clientName is null ? "Authenticator"
        : L.F("security.authenticator.titleClient", ("client", clientName));
  }

  public string Title { get; }
  public string Heading => Title;
}
