using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>
/// Монитор (ТЗ v6.2, §7.2): «кто сейчас подключён».
/// 4 плитки → список «Кто» с режимом и временем →
/// таблица, сгруппированная по клиентам → выделенная строка.
/// Сессии перечитываются каждые 10 секунд и кнопкой; кроме активных,
/// можно взять сессии за 24 ч, 7 дн или 30 дн.
/// </summary>
public sealed class MonitorViewModel : WindowViewModel
{
    /// <summary>Диапазоны: null = сейчас активные; иначе — сессии, начатые не раньше этого срока назад.</summary>
    private static readonly (string Key, TimeSpan? Span)[] Ranges =
    [
        ("reports.monitor.rangeActive", null),
        ("reports.monitor.range24h", TimeSpan.FromHours(24)),
        ("reports.monitor.range7d", TimeSpan.FromDays(7)),
        ("reports.monitor.range30d", TimeSpan.FromDays(30))
    ];

    private readonly IMainHost _host;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(10) };
    private List<SessionInfo> _sessions = [];
    private bool _loading, _ready, _closed;
    private Choice _selectedClient;
    private int _rangeIndex;
    private ICollectionView? _rowsView;
    private Row? _selectedRow;
    private bool _isBusy, _isEmpty;
    private string _emptyTitle = L.T("reports.monitor.nobody");
    private bool _isLive = true;
    private string _updatedText = "";
    private string _activeCount = "0";
    private string _peopleCount = "0";
    private IReadOnlyList<Person> _people = [];
    private string _clientCount = "0";
    private string _longestText = "—";
    private string _longestDetail = "";

    public InfoBarState Info { get; } = new();

    /// <param name="clientId">клиент, выбранный при открытии (null = все)</param>
    public MonitorViewModel(IMainHost host, string? clientId = null)
    {
        _host = host;
        Clients = ReportCommon.ClientChoices(ReportCommon.VisibleClients(host));
        RangeOptions = [.. Ranges.Select(r => L.T(r.Key))];
        // Render is skipped until the window has loaded, so this only stores the client choice. An
        // unknown or null id falls back to the first item, the "all clients" choice.
        SelectClient(clientId);

        _timer.Tick += (_, _) => RefreshData();
        RefreshCommand = new RelayCommand(RefreshData);
        ShowInTreeCommand = new RelayCommand<Row>(ShowInTree);
        // Sharing is offered only when the API is available and the selected row is an active
        // session in tab mode that is not the user's own. The command's execute action relies on
        // this check for a non-null selection.
        RequestShareCommand = new RelayCommand(
            () => _host.RequestShare(_selectedRow!.Session),
            () => _host.Api is { } && _selectedRow is { Status: > 0, IsMine: false } s
                  && string.Equals(s.Session.Mode, "tab", StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<Choice> Clients { get; }
    public IReadOnlyList<string> RangeOptions { get; }

    /// <summary>«Все клиенты» или конкретный.</summary>
    public Choice SelectedClient
    {
        get => _selectedClient;
        set
        {
            if (Set(ref _selectedClient, value) && _ready) Render();
        }
    }

    /// <summary>0 — активные; 1..3 — за 24 ч / 7 дн / 30 дн (берётся из базы).</summary>
    public int RangeIndex
    {
        get => _rangeIndex;
        set { if (Set(ref _rangeIndex, value)) RefreshData(); }
    }

    /// <summary>Строки, сгруппированные по клиенту.</summary>
    public ICollectionView? RowsView
    {
        get => _rowsView;
        private set => Set(ref _rowsView, value);
    }

    public Row? SelectedRow
    {
        get => _selectedRow;
        set => Set(ref _selectedRow, value);
    }

    /// <summary>Идёт чтение сессий с сервера (вместо плиток и списка — индикатор).</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => Set(ref _isEmpty, value);
    }

    public string EmptyTitle
    {
        get => _emptyTitle;
        private set => Set(ref _emptyTitle, value);
    }

    /// <summary>Точка «в реальном времени»; false — хранилище не на связи или чтение не удалось.</summary>
    public bool IsLive
    {
        get => _isLive;
        private set => Set(ref _isLive, value);
    }

    public string UpdatedText
    {
        get => _updatedText;
        private set => Set(ref _updatedText, value);
    }

    public string ActiveCount
    {
        get => _activeCount;
        private set => Set(ref _activeCount, value);
    }

    public string PeopleCount
    {
        get => _peopleCount;
        private set => Set(ref _peopleCount, value);
    }

    /// <summary>В плитке «Люди» и списке справа — одни и те же лица.</summary>
    public IReadOnlyList<Person> People
    {
        get => _people;
        private set => Set(ref _people, value);
    }

    public string ClientCount
    {
        get => _clientCount;
        private set => Set(ref _clientCount, value);
    }

    public string LongestText
    {
        get => _longestText;
        private set => Set(ref _longestText, value);
    }

    public string LongestDetail
    {
        get => _longestDetail;
        private set => Set(ref _longestDetail, value);
    }

    public ICommand RefreshCommand { get; }
    public ICommand ShowInTreeCommand { get; }
    public ICommand RequestShareCommand { get; }

    /// <summary>Клиент с данным id, иначе первый пункт списка.</summary>
    public void SelectClient(string? clientId) =>
        SelectedClient = Clients.FirstOrDefault(c => c.Id == clientId) ?? Clients[0];

    public override void OnLoaded()
    {
        _ready = true;
        RefreshData();
        _timer.Start();
    }

    public override void OnClosed()
    {
        // Чтение может быть в полёте — его итог не показываем: окно уже закрыто
        _closed = true;
        _timer.Stop();
    }

    /// <summary>Сессии читаются с сервера (§11): панель ошибки при сбое.</summary>
    private async void RefreshData()
    {
        // A tick, a button press or a range change that arrives while a read is in flight is
        // dropped, not queued. So at most one read runs at a time, and the next tick picks the
        // data up again.
        if (!_ready || _loading) return;
        _loading = true;
        IsBusy = true;
        // Math.Max protects against a negative index, for example -1 when a bound list has lost
        // its selection.
        var span = Ranges[Math.Max(0, _rangeIndex)].Span;
        var store = _host.Db.Store;
        List<SessionInfo> sessions;
        try
        {
            // Чтение — в фоне: главное окно не стынет при слабой сети или перегрузе
            // сервера; store — только захваченное снаружи хранилище
            sessions = await Task.Run(() =>
            {
                // Without a range this reads only the active sessions, and with a range it reads
                // sessions started since that moment in UTC. The span is taken from the range
                // chosen before the read began, so a range change during the read waits for the
                // next refresh.
                var data = span is null
                    ? store.GetActiveSessions()
                    : store.GetSessionsSince(DateTime.UtcNow - span.Value);
                if (span is not null)
                {
                    // За диапазон мог не успеть лечь снимок начала, пересланный клиентом (§7.4),
                    // а сессия уже идёт — её ровно сейчас и ищут. Активные — гарантированно.
                    var known = data.Select(s => s.Id).ToHashSet();
                    // Active sessions missing from the ranged result are appended by Id, so a
                    // session already in the result is never listed twice. A session whose start
                    // snapshot has not been stored yet still appears as long as it is active.
                    data.AddRange(store.GetActiveSessions().Where(s => !known.Contains(s.Id)));
                }
                return data;
            });
        }
        catch (Exception ex)
        {
            _loading = false;
            IsBusy = false;
            if (_closed) return;
            Info.Show(InfoBarSeverity.Error, L.T("reports.monitor.readError"), ex.GetBaseException().Message);
            IsLive = false;
            return;
        }
        _loading = false;
        IsBusy = false;
        // The window may have closed while the read was running, and then the result is thrown
        // away. Until the window has loaded, _ready is false and no read starts at all.
        if (_closed) return;                     // чтение начали до закрытия окна

        // A successful read clears only an error bar. A warning bar is left for Render to decide
        // on, from whether the store is online.
        if (Info.IsOpen && Info.Severity == InfoBarSeverity.Error) Info.IsOpen = false;
        // Sessions the host does not let this user see are dropped once, here. The tiles, the
        // groups and the rows then all count the same set.
        _sessions = [.. sessions.Where(s => ReportCommon.CanSeeSession(_host, s))];
        Render();
    }

    /// <summary>Плитки, список и таблица — из уже полученных сессий (§7.2).</summary>
    private void Render()
    {
        var clientId = _selectedClient?.Id;
        var mine = _host.MySessionIds;

        // Только выбранный клиент (или все)
        var source = _sessions.Where(s => clientId is null || s.ClientId == clientId);

        // По клиенту; внутри клиента активные — сверху, затем по времени начала (§7.2)
        var ordered = source
            .OrderBy(s => s.ClientName ?? "~", StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(s => s.IsActive)
            .ThenByDescending(s => s.StartedLocal).ToList();

        // Итог под заголовком группы: из самих строк — диапазон не понадобится запрашивать
        var groups = ordered
            .GroupBy(s => s.ClientName ?? L.T("reports.billing.noClient"))
            .ToDictionary(g => g.Key, g =>
            {
                var active = g.Count(s => s.IsActive);
                var ended = g.Count() - active;
                return new GroupKey(
                    g.Key,
                    active > 0 ? L.N("reports.monitor.activeCount", active) : L.T("reports.monitor.noneActive"),
                    active > 0,
                    ended > 0 ? L.N("reports.monitor.endedCount", ended) : "");
            });

        var rows = ordered.Select(s =>
        {
            var mineRow = mine.Contains(s.Id);
            var who = s.ClientName ?? L.T("reports.billing.noClient");
            // An active session not seen for more than 90 seconds is shown as "no signal", status
            // 2. For example, a session last seen at 12:00:00 and checked at 12:01:31 is stale.
            // This uses local time on both sides.
            var stale = s.IsActive && DateTime.Now - s.LastSeenLocal > TimeSpan.FromSeconds(90);
            // Завершённая сессия — не «Подключён» и не «Нет сигнала»: дата + время,
            // чтобы за неделю записей было видно, какая именно завершилась.
            var state = s.IsActive ? stale ? L.T("reports.monitor.noSignal") : L.T("reports.monitor.connected")
                      : L.F("reports.monitor.endedAt", ("time", (s.EndedLocal ?? s.LastSeenLocal).ToString("HH:mm")));
            // 0 — завершена, 1 — подключён, 2 — нет сигнала
            var status = s.IsActive ? stale ? 2 : 1 : 0;
            var startedTime = s.StartedLocal.ToString(
                s.StartedLocal.Date == DateTime.Today ? "HH:mm" : "yyyy-MM-dd HH:mm");

            // This lookup cannot miss, because the key uses the same null fallback to the "no
            // client" text as the grouping does. If that fallback is changed in one place, it must
            // be changed in the other as well.
            var group = groups[who];
            // Подробности наведением — для узкого окна (строка одна, без переносов, §7.2)
            var tip = L.F("reports.monitor.tip",
                ("user", s.UserLabel),
                ("you", mineRow ? " " + L.T("reports.monitor.youMark") : ""),
                ("node", s.NodeName),
                ("host", s.Host),
                ("machine", s.Machine),
                ("rdpUser", s.RdpUser),
                ("lastSeen", s.LastSeenLocal.ToString("HH:mm:ss")));
            return new Row(
                s, s.NodeName, s.Host ?? "",
                PersonName: s.UserName ?? s.UserLogin, s.UserLogin,
                PersonDetail: string.Join(" · ", new[] { s.Machine, s.RdpUser }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Mode: s.Mode == "mstsc" ? "mstsc" : L.T("reports.monitor.modeTab"),
                StartedText: L.F("reports.monitor.since", ("time", startedTime)),
                Duration: SessionInfo.FormatDuration(s.Duration),
                State: state, Status: status, IsMine: mineRow, Group: group, ToolTip: tip);

        }).ToList();

        // The view is rebuilt on every render, so the selection is found again by session Id. It
        // becomes null when that session has left the filtered set.
        var selectedId = _selectedRow?.Session.Id;

        var view = new ListCollectionView(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Row.Group)));
        RowsView = view;
        if (selectedId is not null)
            SelectedRow = rows.FirstOrDefault(r => r.Session.Id == selectedId);

        IsEmpty = rows.Count == 0;
        EmptyTitle = Ranges[Math.Max(0, _rangeIndex)].Span is null ? L.T("reports.monitor.nobody") : L.T("reports.monitor.noSessionsInRange");

        // Плитки — по активным сессиям (§7.2)
        var active = ordered.Where(s => s.IsActive).ToList();
        // People are counted by login without regard to case. The name shown for each person comes
        // from the first session in sort order, and falls back to the login. Only five people are
        // listed, but the count on the tile covers everyone.
        var people = active.GroupBy(s => s.UserLogin, StringComparer.OrdinalIgnoreCase)
            .Select(g => new Person(g.Key, g.First().UserName ?? g.Key)).ToList();
        ActiveCount = active.Count.ToString();
        PeopleCount = people.Count.ToString();
        People = [.. people.Take(5)];
        // The client count is taken over active sessions only, so a null ClientId counts as one
        // client of its own.
        ClientCount = active.Select(s => s.ClientId).Distinct().Count().ToString();
        // MaxBy returns null when there is no active session, and then the tile falls back to a
        // dash with no detail line.
        var longest = active.MaxBy(s => s.Duration);
        if (longest is not null)
        {
            LongestText = SessionInfo.FormatDuration(longest.Duration);
            LongestDetail = (longest.UserName ?? longest.UserLogin) + " · " + longest.NodeName;
        }
        else
        {
            LongestText = "—";
            LongestDetail = "";
        }

        // Online status is read again on each render, so a change of client alone also updates the
        // live dot and the warning bar.
        var online = _host.Db.Store.IsOnline;
        IsLive = online;                  // хранилище не на связи → «на паузе»
        UpdatedText = L.F("reports.monitor.updated", ("time", DateTime.Now.ToString("HH:mm:ss")));
        if (!online)
            Info.Show(InfoBarSeverity.Warning, L.T("reports.monitor.offlineTitle"), L.T("reports.monitor.offlineText"));
        else if (Info.IsOpen && Info.Severity == InfoBarSeverity.Warning)
            Info.IsOpen = false;
    }

    /// <summary>Показать узел в дереве (§7.2) и активировать главное окно.</summary>
    private void ShowInTree(Row row)
    {
        _host.SelectInTree(row.Session.NodeId);
        _host.Owner.Activate();
    }

    /// <summary>Итог группы (record: группы сравниваются по значениям).</summary>
    public sealed record GroupKey(string Name, string ActiveText, bool HasActive, string TotalText);

    /// <summary>В плитке «Люди» и справа — одни и те же лица.</summary>
    public sealed record Person(string Login, string Name);

    /// <summary>Строка списка «Кто сейчас в RDP» (§7.2).</summary>
    public sealed record Row(SessionInfo Session, string Node, string Host,
        string PersonName, string Login, string PersonDetail,
        string Mode, string StartedText, string Duration,
        string State, int Status, bool IsMine, GroupKey Group, string ToolTip);
}
