/*
 * Loads a tunnel's log through the API store on a background task, then splits it into host and
 * gateway lines, each tagged with a level and filtered by text and an errors-only switch. Reload
 * fetches the log and calls ShowLog, which rebuilds both line lists, the empty-state placeholders,
 * the error badges and the summary text. Text filter edits rerun ShowLog through a 300 ms timer,
 * while the errors-only switch reruns it at once. Preview supplies a log directly and turns every
 * later Reload into a no-op. The copy commands join visible or selected lines and pass them to
 * SecretClipboard. A static helper checks whether a gateway suits a gateway-located tunnel.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

/// <summary>Nakładka „Log" karty tunelu w panelu Tunele — host + bramy, z filtrem, kolorowaniem,
/// zaznaczaniem i kopiowaniem.</summary>
internal sealed class TunnelLogViewModel : WindowViewModel
{
  /// <summary>
  /// These phrases are matched anywhere in a line, ignoring case. A hit in the error list makes
  /// LevelOf return ERR, and a hit in the warning list gives only WRN.
  /// </summary>
  static readonly string[] ServerLogErrorWords = ["nie udało", "błąd"];
  static readonly string[] ServerLogWarningWords = ["zerwane"];

  /// <summary>
  /// Level is "ERR", "WRN", "INF" or empty, and Text has its carriage returns removed.
  /// </summary>
  public sealed record LogLine(string Level, string Text);

  /// <summary>
  /// Placeholder data for an empty tab. Each property raises a change notification through Set, so
  /// the view follows edits made by Reload and Fill.
  /// </summary>
  public sealed class EmptyInfo : ObservableObject
  {
    bool _visible;
    string _glyph;
    string _title;
    string? _description;

    public EmptyInfo(string glyph, string title)
    {
      _glyph = glyph;
      _title = title;
    }

    public bool Visible { get => _visible; set => Set(ref _visible, value); }
    public string Glyph { get => _glyph; set => Set(ref _glyph, value); }
    public string Title { get => _title; set => Set(ref _title, value); }
    public string? Description { get => _description; set => Set(ref _description, value); }
  }

  readonly ApiConnectionStore _api;
  readonly TunnelDefinition _tunnel;
  /// <summary>
  /// Each FilterText change restarts this timer, so ShowLog runs once, 300 ms after the last
  /// change. The Tick handler stops the timer so it fires only once.
  /// </summary>
  readonly DispatcherTimer _filterTimer = new() { Interval = TimeSpan.FromMilliseconds(300) };
  /// <summary>
  /// Holds the last loaded or previewed log. It is kept when a later Reload fails, so the previous
  /// lines stay on screen.
  /// </summary>
  TunnelLog? _log;
  bool _preview;
  /// <summary>
  /// Set on close, so a fetch that finishes afterwards doesn't touch the view model.
  /// </summary>
  bool _closed;
  bool _loading;
  bool _errorsOnly;
  string _filterText = "";
  int _selectedTab;
  string _infoText = "";
  string? _serverBadge;
  string? _gatewayBadge;
  bool _gatewayNoticeOpen;
  string? _gatewayNotice;
  List<LogLine> _serverLines = [];
  List<LogLine> _gatewayLines = [];

  public TunnelLogViewModel(ApiConnectionStore api, TunnelDefinition tunnel)
  {
    _api = api;
    _tunnel = tunnel;
    Title = L.F("tunnels.log.title", ("name", tunnel.Name));
    SubText = L.F("tunnels.log.subText", ("kind", TunnelPresets.DisplayName(tunnel)));
    HasGateway = tunnel.Location == TunnelLocation.Gateway;
    _filterTimer.Tick += (_, _) =>
    {
      _filterTimer.Stop();
      ShowLog();
    };
    // Refresh is disabled while a load runs. The IsLoading setter calls RelayCommand.Refresh so
    // that CanExecute is checked again.
    RefreshCommand = new RelayCommand(Reload, () => !_loading);
    CopyCommand = new RelayCommand(CopyVisible);
    CopyServerSelectedCommand = new RelayCommand(() => CopySelected(ServerLines, ServerSelected));
    CopyGatewaySelectedCommand = new RelayCommand(() => CopySelected(GatewayLines, GatewaySelected));
  }

  public string Title { get; }
  public string SubText { get; }
  public bool HasGateway { get; }

  /// <summary>Filtr obu kart — przeliczany po krótkiej przerwie w pisaniu.</summary>
  public string FilterText
  {
    get => _filterText;
    set
    {
      // Set returns false for an unchanged value, so retyping the same text doesn't restart the
      // timer.
      if (!Set(ref _filterText, value)) return;
      _filterTimer.Stop();
      _filterTimer.Start();
    }
  }

  public bool ErrorsOnly
  {
    get => _errorsOnly;
    set
    {
      if (Set(ref _errorsOnly, value)) ShowLog();
    }
  }

  public int SelectedTab
  {
    get => _selectedTab;
    set => Set(ref _selectedTab, value);
  }

  public bool IsLoading
  {
    get => _loading;
    private set
    {
      if (Set(ref _loading, value)) RelayCommand.Refresh();
    }
  }

  public string? InfoText
  {
    get => _infoText;
    private set => Set(ref _infoText, value);
  }

  public List<LogLine> ServerLines
  {
    get => _serverLines;
    private set => Set(ref _serverLines, value);
  }

  public List<LogLine> GatewayLines
  {
    get => _gatewayLines;
    private set => Set(ref _gatewayLines, value);
  }

  public string? ServerBadge
  {
    get => _serverBadge;
    private set => Set(ref _serverBadge, value);
  }

  public string? GatewayBadge
  {
    get => _gatewayBadge;
    private set => Set(ref _gatewayBadge, value);
  }

  public bool GatewayNoticeOpen
  {
    get => _gatewayNoticeOpen;
    set => Set(ref _gatewayNoticeOpen, value);
  }

  public string? GatewayNotice
  {
    get => _gatewayNotice;
    private set => Set(ref _gatewayNotice, value);
  }

  public InfoBarState Info { get; } = new();

  public EmptyInfo ServerEmpty { get; } = new("\uE8A5", L.T("tunnels.log.noEntries"));
  public EmptyInfo GatewayEmpty { get; } = new("\uEDA3", L.T("tunnels.log.noGatewayEntries"));

  /// <summary>Stan ListView'u hosta (zaznaczenie do kopiowania) — widok synchronizuje przez binding.</summary>
  public System.Collections.ObjectModel.ObservableCollection<object?> ServerSelected { get; } = [];
  public System.Collections.ObjectModel.ObservableCollection<object?> GatewaySelected { get; } = [];

  public ICommand RefreshCommand { get; }
  public ICommand CopyCommand { get; }
  public ICommand CopyServerSelectedCommand { get; }
  public ICommand CopyGatewaySelectedCommand { get; }

  public override void OnLoaded() => Reload();

  public override void OnClosed()
  {
    _closed = true;
    _filterTimer.Stop();
  }

  /// <summary>Podgląd bez sieci — log jest już podany, nie trzeba jechać po niego do hosta.</summary>
  public void Preview(TunnelLog log)
  {
    _preview = true;
    Info.Close();
    _log = log;
    ShowLog();
  }

  /// <summary>
  /// Runs from OnLoaded and the refresh command. Only the listed exception types are caught, and
  /// any other exception leaves this async void method.
  /// </summary>
  async void Reload()
  {
    if (_preview) return;
    InfoText = L.T("tunnels.log.loading");
    IsLoading = true;
    try
    {
      // The id is read before the background task starts, so the worker uses only this value.
      var id = _tunnel.Id;
      _log = await Task.Run(() => _api.GetTunnelLog(id));
      Info.Close();
    }
    catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                  or HttpRequestException or IOException or TaskCanceledException)
    {
      // If the window closed or a preview began during the fetch, the failure is dropped. The
      // finally block still clears IsLoading.
      if (_closed || _preview) return;
      InfoText = L.T("tunnels.log.notLoaded");
      Info.Show(InfoBarSeverity.Error, L.T("tunnels.log.loadFailed"), ex.Message);
      // The unavailable placeholder appears only when no earlier log exists. Otherwise the old
      // lines stay, with the error bar above them.
      if (_log == null)
      {
        ServerEmpty.Glyph = "\uEA39";
        ServerEmpty.Title = L.T("tunnels.log.unavailable");
        ServerEmpty.Description = L.T("tunnels.log.unavailableDetail");
        ServerEmpty.Visible = true;
      }
      return;
    }
    finally
    {
      IsLoading = false;
    }

    // The success path makes the same check, so a late result can't overwrite a preview or a
    // closed window.
    if (_closed || _preview) return;
    ShowLog();
  }

  static bool HasWord(string line, string[] words) =>
    words.Any(w => line.Contains(w, StringComparison.OrdinalIgnoreCase));

  /// Wpis z błędem lub ostrzeżeniem — znacznik poziomu w logu albo słowo z list serwera tuneli.
  static bool IsError(string line) =>
    line.Contains("[WRN]", StringComparison.Ordinal) || line.Contains("[ERR]", StringComparison.Ordinal) ||
    line.Contains(" warn:", StringComparison.Ordinal) || line.Contains(" fail:", StringComparison.Ordinal) ||
    HasWord(line, ServerLogErrorWords) || HasWord(line, ServerLogWarningWords);

  /// Poziom wpisu — `[ERR]`/`[WRN]`/`[INF]` w formacie Serilog, ` fail:`/` warn:`/` info:` albo słowo z list.
  static string LevelOf(string line)
  {
    // Order matters here. Error markers are tested first, and because IsError also accepts them,
    // any line that reaches the IsError test and passes it is a warning. For example, "[WRN] link
    // down" gives WRN, while a line holding both "[INF]" and an error word gives ERR.
    if (line.Contains("[ERR]", StringComparison.Ordinal) || line.Contains(" fail:", StringComparison.Ordinal) ||
        HasWord(line, ServerLogErrorWords)) return "ERR";
    if (IsError(line)) return "WRN";
    if (line.Contains("[INF]", StringComparison.Ordinal) || line.Contains(" info:", StringComparison.Ordinal))
      return "INF";
    return "";
  }

  void ShowLog()
  {
    // Nothing has been loaded or previewed yet, so there is nothing to show.
    if (_log == null) return;
    var filter = FilterText.Trim();
    var errorsOnly = ErrorsOnly;
    // The errors-only switch keeps every line IsError accepts, warnings included. The trimmed
    // filter then matches case-insensitively in the current culture, so " Timeout " finds
    // "TIMEOUT". The level is read from the raw line before \r is stripped.
    List<LogLine> Lines(IEnumerable<string> lines) => lines
      .Where(l => !errorsOnly || IsError(l))
      .Where(l => filter.Length == 0 || l.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
      .Select(l => new LogLine(LevelOf(l), l.Replace("\r", "")))
      .ToList();

    var server = Lines(_log.Server);
    // Fill gets the unfiltered count so it can tell an empty log apart from a filter that hides
    // every line.
    Fill(ServerEmpty, server, _log.Server.Count, L.T("tunnels.log.noServerEntries"));
    ServerLines = server;
    // The badge counts errors across the whole host log, not the filtered list. A count of zero
    // yields null, which shows no badge.
    var serverErrors = _log.Server.Count(IsError);
    ServerBadge = serverErrors > 0 ? serverErrors.ToString() : null;

    int gatewayErrors = 0;
    // Gateway lines are rebuilt only for gateway tunnels, and a null gateway list is treated as
    // empty.
    if (HasGateway)
    {
      GatewayNoticeOpen = _log.GatewayError != null;
      GatewayNotice = _log.GatewayError;
      var gateway = Lines(_log.Gateway ?? []);
      Fill(GatewayEmpty, gateway, _log.Gateway?.Count ?? 0, L.T("tunnels.log.noGatewayEntriesDetail"));
      GatewayLines = gateway;
      gatewayErrors = _log.Gateway?.Count(IsError) ?? 0;
      GatewayBadge = gatewayErrors > 0 ? gatewayErrors.ToString() : null;
    }

    // The summary counts gateway errors whenever the log has a gateway list, whatever HasGateway
    // says. With 3 host and 2 gateway errors, it reports 5.
    var errors = serverErrors + (_log.Gateway?.Count(IsError) ?? 0);
    var info = new List<string> { L.F("tunnels.log.infoServer", ("entries", L.N("tunnels.log.entriesCount", _log.Server.Count))) };
    if (_log.Gateway != null) info.Add(L.F("tunnels.log.infoGateway", ("entries", L.N("tunnels.log.entriesCount", _log.Gateway.Count))));
    if (errors > 0) info.Add(L.F("tunnels.log.infoErrors", ("count", errors)));
    info.Add(L.F("tunnels.log.infoLoaded", ("time", DateTime.Now)));
    // Joins the parts in this order: host entry count, gateway entry count if present, error count
    // if above zero, and load time.
    InfoText = string.Join(" · ", info);
  }

  /// Wylicza komunikat pustego stanu: zapis istnieje, ale filtr nic nie puszcza, albo zapisu brak.
  void Fill(EmptyInfo empty, List<LogLine> lines, int total, string noEntries)
  {
    // With a total of 40, the filter "abc" and errors-only on, the result is the filter glyph, the
    // no-match title and the errors-only "contains" message naming "abc". With a total of 0, it
    // shows the no-entries title and the caller's message.
    empty.Visible = lines.Count == 0;
    if (lines.Count > 0) return;
    var filtered = total > 0;
    // Brak wpisów to inna informacja niż filtr wycinający wszystko.
    empty.Glyph = filtered ? "\uE721" : "\uE8A5";
    empty.Title = L.T(filtered ? "tunnels.log.filterNoMatch" : "tunnels.log.noEntries");
    var filter = FilterText.Trim();
    empty.Description = !filtered
      ? noEntries
      : filter.Length > 0
        ? L.F(ErrorsOnly ? "tunnels.log.noLineContainsErrorsOnly" : "tunnels.log.noLineContains", ("text", filter))
        : L.T(ErrorsOnly ? "tunnels.log.noErrorsErrorsOnly" : "tunnels.log.noErrors");
  }

  /// Wpisy wielowierszowe dostają wcięcie kontynuacji, żeby w schowku było widać, gdzie zaczyna się wpis.
  static string Join(IEnumerable<LogLine> lines) =>
    string.Join("\r\n", lines.Select(l => l.Text.Replace("\n", "\r\n    ")));

  void CopyVisible()
  {
    // Gateway lines are used only when tab index 1 is selected on a gateway tunnel; every other
    // case copies the host lines. The copied lines are the filtered ones.
    var lines = SelectedTab == 1 && HasGateway ? GatewayLines : ServerLines;
    // The status text changes only when SetText reports success, and an empty list copies nothing.
    if (lines.Count > 0 && SecretClipboard.SetText(Join(lines))) InfoText = L.N("tunnels.log.copied", lines.Count);
  }

  /// Kolejność jak na liście, nie kolejność zaznaczania; bez zaznaczenia nic nie kopiuje.
  static void CopySelected(List<LogLine> lines, System.Collections.Generic.IEnumerable<object?> selection)
  {
    // OfType drops any selected objects that aren't LogLine. Sorting by each line's index in the
    // current list restores display order.
    var copied = selection.OfType<LogLine>().OrderBy(lines.IndexOf).ToList();
    if (copied.Count > 0) SecretClipboard.SetText(Join(copied));
  }
}

/// Dopasowanie bramy do tunelu: brama obsługuje taki typ i wychodzi właściwym adresem.
/// Tunel spoza bramy albo brak bramy daje null.
public static class TunnelGatewayFit
{
  /// Null = brama nadaje się do tunelu; w przeciwnym razie komunikat dialogu braku bramy.
  public static string? Problem(TunnelPreset? preset, GatewayStatus? gateway, string? requiredEgress)
  {
    // A null preset, a preset outside the gateway, or a missing gateway status counts as no
    // problem.
    if (preset is not { Location: TunnelLocation.Gateway } || gateway == null) return null;
    var problems = new List<string>();
    var unsupported = gateway.UnsupportedReason(preset.Type, preset.Protocol);
    if (unsupported != null)
      problems.Add(L.F("tunnels.gatewayFit.unsupported", ("gateway", gateway.Gateway.Name), ("reason", unsupported)));
    // Matches returns a nullable result, and only an explicit false adds a message. That is the
    // only branch that dereferences requiredEgress.
    if (RDPConnManager.Link.EgressAddress.Matches(requiredEgress, gateway.PublicIp) == false)
      problems.Add(L.F("tunnels.gatewayFit.wrongEgress", ("gateway", gateway.Gateway.Name),
        ("ip", gateway.PublicIp), ("required", requiredEgress!.Trim())));
    // Both problems, when present, are joined with a space into one message.
    return problems.Count > 0 ? string.Join(" ", problems) : null;
  }
}
