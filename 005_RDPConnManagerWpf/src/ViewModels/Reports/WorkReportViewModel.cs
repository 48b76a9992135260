using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Reports;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>
/// Raport pracy — ViewModel okna raportu (okres, filtry klienta i osoby, szukanie, grupowanie,
/// lista sesji, panel sum, wykres, rozkład godzin i eksport).
/// </summary>
public sealed class WorkReportViewModel : WindowViewModel
{
    /// <summary>Grupowanie listy sesji.</summary>
    public enum Grouping
    {
        /// <summary>Wg klienta.</summary>
        Client,
        /// <summary>Wg dnia.</summary>
        Day,
        /// <summary>Wg osoby.</summary>
        Person,
    }

    /// <summary>Wysokość wykresu słupkowego w pikselach.</summary>
    public const double ChartHeight = 150;

    private readonly IMainHost _host;
    private readonly bool _isAdmin;

    /// <summary>Ograniczenie do własnego loginu (dla nie-admina); <see langword="null"/> dla admina.</summary>
    private readonly string? _userFilter;

    /// <summary>Pierwszy dzień miesiąca bieżącego — domyślny zakres i „Bieżący miesiąc".</summary>
    private readonly DateTime _firstOfMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    // Wczytane sesje i nagrania (Id sesji → sekundy nagrania).
    private List<SessionInfo> _rows = [];
    private Dictionary<string, int> _recorded = new();
    private bool _ready;
    private bool _closed;
    private int _loadVersion;

    // Okres: null, gdy pole nie ma wartości (wtedy używany jest bieżący miesiąc).
    private DateTime? _fromDate;
    private DateTime? _toDate;
    private Choice _selectedClient = null!;
    private IReadOnlyList<Choice> _users = null!;
    private Choice _selectedUser = null!;
    private string _search = "";
    private Grouping _groupBy = Grouping.Client;
    private ICollectionView? _rowsView;
    private bool _isBusy;
    private bool _isEmpty;
    private string _countText = "";

    // Sumy — kafelki w panelu.
    private string _totalValue = "—";
    private string _totalDetail = "";
    private string _sessionsValue = "—";
    private string _sessionsDetail = "";
    private string _daysValue = "—";
    private string _daysDetail = "";
    private string _billableValue = "—";
    private string _billableDetail = "";

    // Dni: wykres słupkowy i lista dni.
    private IReadOnlyList<DayBar> _dayBars = [];
    private string _chartMax = "";
    private string _chartMid = "";
    private string _chartCaption = "";
    private IReadOnlyList<DayRow> _dayRows = [];

    // Rozkład godzin: wg klienta i wg osoby.
    private IReadOnlyList<ShareRow> _clientRows = [];
    private IReadOnlyList<ShareRow> _personRows = [];

    /// <summary>
    /// Wiersz listy sesji z gotowymi tekstami kolumn, grupą i podpowiedzią.
    /// </summary>
    public sealed record Row(
        SessionInfo Session, string Title,
        string Client, string Node, string Who, string DayText, string Span, string Duration,
        string Reason, string Note, bool HasNote, string Recording, bool IsActive, GroupKey Group, string ToolTip);

    /// <summary>Grupa listy; wszystkie wiersze o tym samym kluczu dostają tę samą instancję.</summary>
    public sealed record GroupKey(string Name, string TotalText, string Detail);

    /// <summary>
    /// Słupek wykresu — Height w pikselach przy wykresie o wysokości <see cref="ChartHeight"/>.
    /// </summary>
    public sealed record DayBar(string Label, string SubLabel, double Height, bool HasWork, bool IsWeekend, bool IsToday, string ToolTip);

    /// <summary>
    /// Wiersz listy dni: data, liczba sesji, klienci, czas, godziny, względna długość paska i osoby.
    /// </summary>
    public sealed record DayRow(string Day, string Sessions, string Clients, string Duration, string Hours, double Bar, string People);

    /// <summary>
    /// Wiersz procentowego rozkładu godzin — wg klienta albo wg osoby.
    /// </summary>
    public sealed record ShareRow(
        string Name, string Sessions, string Duration, string Hours, double Bar, string Percent,
        string Billable, string Amount, string Detail);

    private static string WindowTitle => L.T("reports.work.title");

    /// <summary>
    /// Kultura formatowania liczb i dat (kultura aplikacji).
    /// </summary>
    private static CultureInfo Pl => L.Culture;

    public WorkReportViewModel(IMainHost host)
    {
        _host = host;
        _isAdmin = host.Access.IsAdmin;
        // A non-admin sees only sessions of their database login, or of the Windows user name when
        // the database has none. The comparison ignores case.
        _userFilter = _isAdmin ? null : host.Db.UserLogin ?? Environment.UserName;

        // The default period is the current month up to today.
        _fromDate = _firstOfMonth;
        _toDate = DateTime.Today;

        // Pierwsza pozycja (Id = null) — wszyscy klienci; reszta to klienci widoczni dla użytkownika.
        Clients = ReportCommon.ClientChoices(ReportCommon.VisibleClients(host));
        // The first client entry has Id null and stands for all clients.
        _selectedClient = Clients[0];

        // Pierwsza pozycja (Id = null) — wszyscy/ja; osoby z danych dochodzą po wczytaniu raportu.
        _users = [new Choice(null, _isAdmin ? L.T("reports.work.allPeople") : L.T("reports.work.me"))];
        _selectedUser = _users[0];
        Subtitle = _isAdmin ? L.T("reports.work.subtitleAdmin") : L.T("reports.work.subtitleUser");

        ShowCommand = new RelayCommand(LoadData);

        // Szybkie zakresy dat ustawiają oba pola i ładują raport.
        TodayCommand = Period(DateTime.Today, DateTime.Today);
        // Monday-based weekday index: (DayOfWeek + 6) % 7 gives Monday 0 and Sunday 6. On a
        // Sunday, (0 + 6) % 7 = 6, so the week starts six days earlier, on Monday.
        var weekStart = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        WeekCommand = Period(weekStart, DateTime.Today);
        // The previous week runs from the Monday seven days earlier to the Sunday just before this
        // week's Monday.
        PreviousWeekCommand = Period(weekStart.AddDays(-7), weekStart.AddDays(-1));
        CurrentMonthCommand = Period(_firstOfMonth, DateTime.Today);
        // The previous month runs from its first day to the day before the current month's first
        // day, so month length needs no special handling.
        PreviousMonthCommand = Period(_firstOfMonth.AddMonths(-1), _firstOfMonth.AddDays(-1));
        YearCommand = Period(new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today);

        GroupByCommand = new RelayCommand<string>(g =>
        {
            if (Enum.TryParse<Grouping>(g, out var v))
            {
                GroupBy = v;
            }
        });
        OpenRecordingCommand = new RelayCommand(OpenRecording, () => SelectedRecordedSession() != null);
        RetentionCommand = new RelayCommand(EditRetention);
        SummaryCommand = new RelayCommand(ShowSummary);
        ExportCommand = new RelayCommand(Export);
        BillingCommand = new RelayCommand(Billing);
    }

    /// <summary>Ustawia zakres dat na dany okres i od razu pokazuje raport (kafelki zakresów)</summary>
    private RelayCommand Period(DateTime from, DateTime to) => new(() =>
    {
        FromDate = from;
        ToDate = to;
        LoadData();
    });

    #region Powiadomienia okna

    /// <summary>Stan powiadomienia nad listą sesji</summary>
    public InfoBarState Info { get; } = new();
    #endregion

    /// <summary>Czy użytkownik jest administratorem</summary>
    public bool IsAdmin => _isAdmin;

    /// <summary>Linia podająca, kogo raport dotyczy (wszystkich albo tylko bieżącego użytkownika)</summary>
    public string Subtitle { get; }

    /// <summary>Początek okresu — <see langword="null"/>, gdy zakres nie ustawiony</summary>
    public DateTime? FromDate
    {
        get => _fromDate;
        set => Set(ref _fromDate, value);
    }

    /// <summary>Koniec okresu — <see langword="null"/>, gdy zakres nie ustawiony</summary>
    public DateTime? ToDate
    {
        get => _toDate;
        set => Set(ref _toDate, value);
    }

    /// <summary>Lista klientów do filtrowania, składająca się z klientów widocznych</summary>
    public IReadOnlyList<Choice> Clients { get; }

    /// <summary>Wybrany klient (Id = null oznacza wszystkich)</summary>
    public Choice SelectedClient
    {
        get => _selectedClient;
        set
        {
            // Setters only store the value until the window has loaded. Rendering starts after
            // OnLoaded, and only when the value actually changed.
            if (Set(ref _selectedClient, value) && _ready)
            {
                Render();
            }
        }
    }

    /// <summary>Dla administratora — osoby widoczne w danych raportu, dla pozostałych — jednoelementowa</summary>
    public IReadOnlyList<Choice> Users
    {
        get => _users;
        private set => Set(ref _users, value);
    }

    /// <summary>Wybrany użytkownik</summary>
    public Choice SelectedUser
    {
        get => _selectedUser;
        set
        {
            if (Set(ref _selectedUser, value) && _ready)
            {
                Render();
            }
        }
    }

    /// <summary>
    /// Szybkie szukanie po liście — w połączeniu, kliencie, użytkowniku, powodzie, notatce i hoście.
    /// </summary>
    public string Search
    {
        get => _search;
        set
        {
            if (Set(ref _search, value ?? "") && _ready)
            {
                Render();
            }
        }
    }

    /// <summary>Grupowanie listy sesji</summary>
    public Grouping GroupBy
    {
        get => _groupBy;
        set
        {
            if (Set(ref _groupBy, value))
            {
                OnPropertyChanged(nameof(GroupByText));
                if (_ready)
                {
                    Render();
                }
            }
        }
    }

    /// <summary>Opis bieżącego grupowania dla przycisku z rozwijanym menu</summary>
    public string GroupByText => _groupBy switch
    {
        Grouping.Day => L.F("reports.work.groupBy", ("group", L.T("reports.work.groupDay"))),
        Grouping.Person => L.F("reports.work.groupBy", ("group", L.T("reports.work.groupPerson"))),
        _ => L.F("reports.work.groupBy", ("group", L.T("reports.work.groupClient"))),
    };

    /// <summary>Widok grupowany list sesji</summary>
    public ICollectionView? RowsView
    {
        get => _rowsView;
        private set => Set(ref _rowsView, value);
    }

    /// <summary>Zaznaczone wiersze listy sesji</summary>
    public ObservableCollection<object> SelectedRows { get; } = [];

    /// <summary>Czy trwa wczytywanie danych raportu</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    /// <summary>Czy w okresie i przy bieżącym filtrze nie było żadnej sesji</summary>
    public bool IsEmpty
    {
        get => _isEmpty;
        private set => Set(ref _isEmpty, value);
    }

    /// <summary>Liczba widocznych sesji wraz z sumą czasu — wiersz pod listą</summary>
    public string CountText
    {
        get => _countText;
        private set => Set(ref _countText, value);
    }

    #region Sumy (panel po prawej)
    public string TotalValue
    {
        get => _totalValue;
        private set => Set(ref _totalValue, value);
    }

    public string TotalDetail
    {
        get => _totalDetail;
        private set => Set(ref _totalDetail, value);
    }

    public string SessionsValue
    {
        get => _sessionsValue;
        private set => Set(ref _sessionsValue, value);
    }

    public string SessionsDetail
    {
        get => _sessionsDetail;
        private set => Set(ref _sessionsDetail, value);
    }

    public string DaysValue
    {
        get => _daysValue;
        private set => Set(ref _daysValue, value);
    }

    public string DaysDetail
    {
        get => _daysDetail;
        private set => Set(ref _daysDetail, value);
    }

    public string BillableValue
    {
        get => _billableValue;
        private set => Set(ref _billableValue, value);
    }

    public string BillableDetail
    {
        get => _billableDetail;
        private set => Set(ref _billableDetail, value);
    }

    /// <summary>Słupki wykresu — od pierwszego dnia okresu, także dni bez pracy; przy okresie ponad 62 dni tygodnie</summary>
    public IReadOnlyList<DayBar> DayBars
    {
        get => _dayBars;
        private set => Set(ref _dayBars, value);
    }

    /// <summary>Podpis skali wykresu (godziny)</summary>
    public string ChartMax
    {
        get => _chartMax;
        private set => Set(ref _chartMax, value);
    }

    public string ChartMid
    {
        get => _chartMid;
        private set => Set(ref _chartMid, value);
    }

    public string ChartCaption
    {
        get => _chartCaption;
        private set => Set(ref _chartCaption, value);
    }

    /// <summary>Lista dni z pracą, od najnowszego: data, liczba sesji, klienci i osoby</summary>
    public IReadOnlyList<DayRow> DayRows
    {
        get => _dayRows;
        private set => Set(ref _dayRows, value);
    }

    /// <summary>Pasek „Klienci": procentowy rozkład godzin wg klienta</summary>
    public IReadOnlyList<ShareRow> ClientRows
    {
        get => _clientRows;
        private set => Set(ref _clientRows, value);
    }

    /// <summary>
    /// Procentowy rozkład godzin wg osoby.
    /// </summary>
    public IReadOnlyList<ShareRow> PersonRows
    {
        get => _personRows;
        private set => Set(ref _personRows, value);
    }
    #endregion

    #region Polecenia

    /// <summary>Wczytuje dane raportu dla bieżącego okresu</summary>
    public ICommand ShowCommand { get; }

    /// <summary>Ustawia oba pola zakresu na dziś</summary>
    public ICommand TodayCommand { get; }

    /// <summary>Ustawia zakres bieżącego tygodnia (od poniedziałku do dziś)</summary>
    public ICommand WeekCommand { get; }

    /// <summary>Ustawia zakres ubiegłego tygodnia, od poniedziałku do niedzieli poprzedzającej</summary>
    public ICommand PreviousWeekCommand { get; }

    /// <summary>Ustawia zakres bieżącego miesiąca (do dziś)</summary>
    public ICommand CurrentMonthCommand { get; }

    /// <summary>Ustawia oba pola zakresu na ubiegły miesiąc</summary>
    public ICommand PreviousMonthCommand { get; }

    /// <summary>Ustawia zakres bieżącego roku (do dziś)</summary>
    public ICommand YearCommand { get; }

    /// <summary>Ustawia wybrane grupowanie listy (parametr: <see cref="Grouping"/>)</summary>
    public ICommand GroupByCommand { get; }

    /// <summary>Otwiera nagranie zaznaczonej sesji — dostępne, gdy zaznaczono jedną nagraną sesję</summary>
    public ICommand OpenRecordingCommand { get; }

    /// <summary>Edytuje okres przechowywania danych</summary>
    public ICommand RetentionCommand { get; }

    /// <summary>Pokazuje tekstowe podsumowanie godzin wg klienta i osoby</summary>
    public ICommand SummaryCommand { get; }

    /// <summary>Zapisuje sesje do pliku CSV</summary>
    public ICommand ExportCommand { get; }

    /// <summary>Zapisuje zestawienie do rozliczenia (xlsx) z arkuszem podsumowania</summary>
    public ICommand BillingCommand { get; }
    #endregion

    /// <summary>Zakres okresu: od początku bieżącego miesiąca do dziś, gdy zakres nie ustawiony</summary>
    private DateTime From => (_fromDate ?? _firstOfMonth).Date;

    private DateTime To => (_toDate ?? DateTime.Today).Date;

    public override void OnLoaded()
    {
        // _ready is set before loading so that LoadData's final Render runs and later filter
        // changes re-render.
        _ready = true;
        LoadData();
    }

    public override void OnClosed()
    {
        _closed = true;
    }

    /// <summary>
    /// Pobiera sesje z okresu i listę nagrań przez
    /// <see cref="RDPConnManager.Data.IConnectionStore.GetSessionsSince"/> i
    /// <see cref="RDPConnManager.Data.IConnectionStore.GetRecordedSessions"/> — dla nie-admina tylko sesje jego loginu;
    /// filtr klienta, osoby i szukania stosuje <see cref="Render"/>.
    /// </summary>
    private async void LoadData()
    {
        // The start of the period is converted to UTC for the store query. The end bound is the
        // local midnight after To and is exclusive. For To = 15th, a session counts only if it
        // started before the 16th at 00:00 local time.
        var from = From.ToUniversalTime();
        var to = To.AddDays(1);
        var store = _host.Db.Store;
        var userFilter = _userFilter;
        var version = ++_loadVersion;
        IsBusy = true;
        (List<SessionInfo> rows, Dictionary<string, int> recorded) payload;
        try
        {
            payload = await Task.Run(() =>
            {
                // The store returns everything since the start. The upper bound and the per-login
                // filter for non-admins are applied here, on the worker thread.
                var rows = store.GetSessionsSince(from)
                    .Where(s => s.StartedLocal < to)
                    .Where(s => userFilter == null
                        || string.Equals(s.UserLogin, userFilter, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                Dictionary<string, int> recorded;
                try
                {
                    recorded = store.GetRecordedSessions(from);
                }
                catch (Exception)
                {
                    recorded = new Dictionary<string, int>(); // zapis nagrań niedostępny — raport działa bez nich
                }

                return (rows, recorded);
            });
        }
        catch (Exception ex)
        {
            if (version != _loadVersion)
            {
                return;
            }

            IsBusy = false;
            // If the window was closed during loading, no notification is shown.
            if (!_closed)
            {
                Info.Show(InfoBarSeverity.Error, L.T("reports.work.loadFailed"), ex.GetBaseException().Message);
            }

            return;
        }

        if (version != _loadVersion)
        {
            return;
        }

        IsBusy = false;
        if (_closed)
        {
            return;
        }

        // Only an error bar left by an earlier failed load is closed. Success messages from saving
        // or exporting stay visible.
        if (Info.IsOpen && Info.Severity == InfoBarSeverity.Error)
        {
            Info.IsOpen = false;
        }

        // Tylko sesje, które użytkownik może widzieć.
        _rows = payload.rows.Where(s => ReportCommon.CanSeeSession(_host, s)).ToList();
        _recorded = payload.recorded;

        // Lista osób: tylko te, które występują w wczytanych sesjach.
        var selectedUser = _selectedUser?.Id;
        var users = new List<Choice> { new(null, _userFilter == null ? L.T("reports.work.allPeople") : L.T("reports.work.me")) };
        // Logins that differ only in case become one entry. Its display name comes from the first
        // session of that login.
        users.AddRange(_rows
            .GroupBy(r => r.UserLogin, StringComparer.OrdinalIgnoreCase)
            .Select(g => new Choice(g.Key, PersonName(g.First())))
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase));

        _ready = false; // zmiana listy osób i wyboru nie odświeża raportu — jedno odświeżenie na końcu
        Users = users;
        SelectedUser = users.FirstOrDefault(c => c.Id == selectedUser) ?? users[0];
        _ready = true;
        Render();
    }

    /// <summary>
    /// Sesje po filtrze klienta i osoby, posortowane po kliencie i czasie startu</summary>
    private IEnumerable<SessionInfo> Filtered()
    {
        var clientId = _selectedClient?.Id;
        var user = _selectedUser?.Id;
        var rows = _rows.Where(r => (clientId == null || r.ClientId == clientId)
            && (user == null || string.Equals(r.UserLogin, user, StringComparison.OrdinalIgnoreCase)));
        return rows
            .OrderBy(r => r.ClientName ?? "~", StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(r => r.StartedLocal);
    }

    /// <summary>
    /// Sesje po filtrze klienta, osoby i słowach szukania — to, co wyświetla lista</summary>
    private List<SessionInfo> Visible()
    {
        // The search is split on spaces. Every word must appear in at least one field, so words
        // combine with AND and fields with OR. An empty search keeps all rows, because All over no
        // words is true.
        var words = _search.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return Filtered()
            .Where(r => words.All(w => new[]
            {
                r.NodeName, r.ClientName, r.UserLabel, r.Reason, r.WorkNote, r.Host,
            }.Any(f => f?.Contains(w, StringComparison.CurrentCultureIgnoreCase) == true)))
            .ToList();
    }

    /// <summary>Czas w godzinach — w liczbach</summary>
    private static string Hours(TimeSpan span) =>
        L.F("reports.work.hours", ("hours", span.TotalHours.ToString("0.00", Pl)));

    /// <summary>Nazwa klienta albo tekst „bez klienta" dla sesji bez klienta</summary>
    private static string ClientOf(SessionInfo r) => r.ClientName ?? L.T("reports.billing.noClient");

    private static string PersonName(SessionInfo r) =>
        string.IsNullOrWhiteSpace(r.UserName) ? r.UserLogin : r.UserName;

    /// <summary>Data dnia do listy sesji</summary>
    private static string DayText(DateTime day) => day.ToString("ddd dd.MM", Pl);

    /// <summary>Pole CSV (<see cref="CsvText.Quoted"/>)</summary>
    internal static string Csv(string? value) => CsvText.Quoted(value, true);

    /// <summary>
    /// Czas sesji do rozliczenia — wg reguł klienta (zaokrąglenie i minimum)</summary>
    private TimeSpan Billable(SessionInfo r)
    {
        // A session without a client, or whose node is not found in the tree, is billed at its
        // actual duration.
        var client = r.ClientId == null ? null : _host.Tree.Get(r.ClientId)?.Client;
        return client == null ? r.Duration : client.BillableDuration(r.Duration);
    }

    /// <summary>Kwoty per waluta dla podanych sesji (tylko klienci ze stawką)</summary>
    private Dictionary<string, decimal> Amounts(IEnumerable<SessionInfo> sessions)
    {
        var totals = new Dictionary<string, decimal>();
        foreach (var r in sessions)
        {
            // Sesje bez klienta albo klienta bez stawki są pomijane.
            var cl = r.ClientId == null ? null : _host.Tree.Get(r.ClientId)?.Client;
            if (cl?.HourlyRate is not { } rate)
            {
                continue;
            }

            // A client without a currency is counted as PLN.
            var currency = cl.Currency ?? "PLN";
            // Each session's amount is rounded to 2 decimals before adding. Example: 1.5 h
            // billable at a rate of 100 adds 150.00. A sum of rounded amounts can differ slightly
            // from rounding the total.
            totals[currency] = totals.GetValueOrDefault(currency) + Math.Round((decimal)Billable(r).TotalHours * rate, 2);
        }

        return totals;
    }

    /// <summary>Kwota „4393,81 PLN + 200.00 USD"</summary>
    private static string AmountText(Dictionary<string, decimal> totals) =>
        string.Join(" + ", totals.OrderBy(t => t.Key).Select(t => t.Value.ToString("N2", Pl) + " " + t.Key));

    /// <summary>Renders list, totals, chart, day rows and hour shares.</summary>
    private void Render()
    {
        // Tiles, chart, day list and hour shares use sessions filtered by client and person. Only
        // the session list also applies the search words.
        var sessions = Filtered().ToList();        // po filtrze klienta i osoby
        var visible = Visible();                    // + słowa szukania (lista)
        RenderSessions(visible);
        RenderTiles(sessions);
        RenderDays(sessions);

        // Rozkład godzin wg klienta i wg osoby — z sesji po filtrze, bez szukania.
        ClientRows = ShareRows(sessions, ClientOf, withBilling: true);
        PersonRows = ShareRows(sessions, PersonName, withBilling: false);

        RelayCommand.Refresh();
    }

    /// <summary>
    /// Lista sesji — grupowana wg klienta, dnia albo osoby, z nagłówkiem grupy (nazwa, suma czasu, liczba sesji);
    /// trwająca sesja ma zamiast końca „teraz".
    /// </summary>
    private void RenderSessions(List<SessionInfo> sessions)
    {
        // Name is the grouping key and Title the header text. Days use an invariant yyyy-MM-dd
        // key. People use the lower-cased login, so case variants of a login land in one group.
        Func<SessionInfo, (string Name, string Title)> groupOf = _groupBy switch
        {
            Grouping.Day => (SessionInfo r) => (Name: r.StartedLocal.ToString("yyyy-MM-dd"),
                Title: r.StartedLocal.ToString("dddd, d MMMM yyyy", Pl)),
            Grouping.Person => (SessionInfo r) => (Name: r.UserLogin.ToLowerInvariant(), Title: PersonName(r)),
            _ => (SessionInfo r) => (Name: ClientOf(r), Title: ClientOf(r)),
        };
        // Day grouping puts the newest day first but keeps sessions within a day in ascending
        // start order. The other groupings sort by name, then by start.
        var ordered = _groupBy switch
        {
            Grouping.Day => sessions.OrderByDescending(r => r.StartedLocal.Date).ThenBy(r => r.StartedLocal),
            Grouping.Person => sessions.OrderBy(PersonName, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.StartedLocal),
            _ => sessions.OrderBy(r => r.ClientName ?? "~", StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.StartedLocal),
        };

        // Jeden nagłówek dla każdej grupy, niezależnie od liczby wierszy; referencja wspólna.
        var groups = sessions
            .GroupBy(r => groupOf(r).Name)
            .ToDictionary(g => g.Key, g =>
            {
                // The group header total is the actual duration of all sessions in the group, not
                // billable time.
                var total = TimeSpan.FromTicks(g.Sum(r => r.Duration.Ticks));
                return new GroupKey(groupOf(g.First()).Title,
                    SessionInfo.FormatDuration(total) + " · " + Hours(total),
                    L.N("reports.work.sessionCount", g.Count()));
            });

        var rows = ordered.Select(r =>
        {
            // An active session shows "now" as its end. A finished one uses EndedLocal, or
            // LastSeenLocal when no end was recorded.
            var end = r.IsActive ? L.T("reports.work.now") : (r.EndedLocal ?? r.LastSeenLocal).ToString("HH:mm");
            var recording = _recorded.TryGetValue(r.Id, out var kb)
                ? SessionInfo.FormatDuration(TimeSpan.FromSeconds(kb)) // długość nagrania w sekundach
                : "";
            var note = (r.WorkNote ?? "").Trim();

            // Przy grupowaniu wg klienta klient jest w nagłówku grupy.
            var title = _groupBy == Grouping.Client ? r.NodeName : $"{ClientOf(r)} · {r.NodeName}";
            var tip = $"{ClientOf(r)} · {r.NodeName}{(string.IsNullOrEmpty(r.Host) ? "" : " (" + r.Host + ")")}\n"
                + $"{r.UserLabel}{(string.IsNullOrEmpty(r.RdpUser) ? "" : " " + L.F("reports.work.tipRdpUser", ("user", r.RdpUser)))}"
                + $"{(string.IsNullOrEmpty(r.Machine) ? "" : " " + L.F("reports.work.tipMachine", ("machine", r.Machine)))}"
                + $"\n{r.StartedLocal:dddd d MMMM yyyy, HH:mm}–{end} ({SessionInfo.FormatDuration(r.Duration)})";
            return new Row(r, title, ClientOf(r), r.NodeName, PersonName(r), DayText(r.StartedLocal),
                $"{r.StartedLocal:HH:mm}–{end}", SessionInfo.FormatDuration(r.Duration),
                r.Reason ?? "", note.Length > 0 ? note : L.T("reports.work.noNote"), note.Length > 0,
                recording, r.IsActive, groups[groupOf(r).Name], tip);
        }).ToList();

        // A new view is built on every render. The grouping is set on the Group property of the
        // rows.
        var view = new ListCollectionView(rows);
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Row.Group)));
        RowsView = view;

        IsEmpty = rows.Count == 0;
        // This total covers the sessions passed in, which here already have the search applied. It
        // therefore matches the visible list, not the tiles.
        var totalTime = TimeSpan.FromTicks(sessions.Sum(r => r.Duration.Ticks));

        // Przy pustej liście tekst zostaje pusty — brak sesji pokazuje IsEmpty.
        CountText = rows.Count == 0 ? ""
            : L.N("reports.work.sessionCount", rows.Count) + " · " + SessionInfo.FormatDuration(totalTime)
            + (_search.Trim().Length > 0 ? " " + L.T("reports.work.searchSuffix") : "");
    }

    /// <summary>Kafelki sum: czas, sesje, dni i czas do rozliczenia (sesje po filtrze klienta i osoby).</summary>
    private void RenderTiles(List<SessionInfo> sessions)
    {
        var total = TimeSpan.FromTicks(sessions.Sum(r => r.Duration.Ticks));
        var recorded = sessions.Count(r => _recorded.ContainsKey(r.Id));

        TotalValue = SessionInfo.FormatDuration(total);
        TotalDetail = $"{Hours(total)} · {From:dd.MM} – {To:dd.MM.yyyy}";

        SessionsValue = sessions.Count.ToString();
        // The average is computed only when there is at least one session, so the division never
        // sees zero.
        SessionsDetail = sessions.Count == 0 ? L.T("reports.work.inPeriod")
            : L.F("reports.work.avgPerSession", ("duration", SessionInfo.FormatDuration(TimeSpan.FromTicks(total.Ticks / sessions.Count))))
            + (recorded > 0 ? " · " + L.N("reports.work.recordings", recorded) : "");

        // A day is counted by the session's start date. A session crossing midnight counts only
        // toward the day it started.
        var days = sessions.Select(r => r.StartedLocal.Date).Distinct().Count();
        DaysValue = days.ToString();
        DaysDetail = days == 0 ? L.T("reports.work.inPeriod")
            : L.F("reports.work.avgPerDay", ("duration", SessionInfo.FormatDuration(TimeSpan.FromTicks(total.Ticks / days))));

        var billable = TimeSpan.FromTicks(sessions.Sum(r => Billable(r).Ticks));
        var amounts = Amounts(sessions);
        // With no sessions, the tile shows a dash instead of "0.00".
        BillableValue = sessions.Count == 0 ? "—" : Hours(billable);
        BillableDetail = sessions.Count == 0 ? L.T("reports.work.inPeriod")
            : amounts.Count > 0 ? L.F("reports.work.amountNet", ("amount", AmountText(amounts))) : L.T("reports.work.noRates");
    }
    /// <summary>Wykres słupkowy (dni albo tygodnie) i lista dni.</summary>
    private void RenderDays(List<SessionInfo> sessions)
    {
        var byDay = sessions
            .GroupBy(r => r.StartedLocal.Date)
            .ToDictionary(g => g.Key, g => g.ToList());
        // Bars switch to weeks when the period spans more than 62 days. Example: 1 Jan to 31 Mar
        // is 89 days, giving weekly bars.
        var weekly = (To - From).TotalDays > 62;
        var buckets = new List<(DateTime Start, DateTime End, List<SessionInfo> Rows)>();
        if (weekly)
        {
            // The first week starts on the Monday on or before From. Buckets are added while their
            // start is not after To, so the last week may extend past To. Work is still counted
            // only from loaded sessions.
            for (var w = From.AddDays(-(((int)From.DayOfWeek + 6) % 7)); w <= To; w = w.AddDays(7))
            {
                var start = w;
                buckets.Add((start, start.AddDays(6), byDay
                    .Where(d => d.Key >= start && d.Key <= start.AddDays(6)).SelectMany(d => d.Value).ToList()));
            }
        }
        else
        {
            for (var d = From; d <= To; d = d.AddDays(1))
            {
                // In daily mode every day of the period gets a bar, including days with no
                // sessions.
                buckets.Add((d, d, byDay.GetValueOrDefault(d) ?? []));
            }
        }

        // Scale is the tallest bucket's hours rounded up, and at least 1, so a period without work
        // never divides by zero. Example: a maximum of 7.2 h gives a scale of 8 and a middle label
        // of 4.
        var max = buckets.Count == 0 ? 0 : buckets.Max(b => TimeSpan.FromTicks(b.Rows.Sum(r => r.Duration.Ticks)).TotalHours);
        var scale = Math.Max(1, Math.Ceiling(max));
        ChartMax = L.F("reports.work.hours", ("hours", scale.ToString("0", Pl)));
        ChartMid = L.F("reports.work.hours", ("hours", (scale / 2).ToString("0.#", Pl)));
        ChartCaption = weekly ? L.T("reports.work.chartWeekly") : L.T("reports.work.chartDaily");
        DayBars = buckets.Select(b =>
        {
            var time = TimeSpan.FromTicks(b.Rows.Sum(r => r.Duration.Ticks));
            var label = weekly ? $"{b.Start:dd.MM}" : b.Start.Day.ToString();
            var dayName = b.Start.ToString("ddd", Pl);
            // The sub-label is the first two characters of the abbreviated day name in the
            // application culture.
            var sub = weekly ? "" : dayName.Length > 2 ? dayName[..2] : dayName;
            var what = weekly ? $"{b.Start:dd.MM} – {b.End:dd.MM.yyyy}" : b.Start.ToString("dddd, d MMMM yyyy", Pl);
            var tip = b.Rows.Count == 0
                ? $"{what}\n{L.T("reports.work.noWork")}"
                : $"{what}\n{SessionInfo.FormatDuration(time)} ({Hours(time)}) · {L.N("reports.work.sessionCount", b.Rows.Count)}\n" +
                  string.Join("\n", b.Rows.GroupBy(ClientOf).OrderByDescending(g => g.Sum(r => r.Duration.Ticks))
                      .Select(g => $"{g.Key}: {SessionInfo.FormatDuration(TimeSpan.FromTicks(g.Sum(r => r.Duration.Ticks)))}"));
            // A bar with any work is at least 3 px high, so short sessions stay visible. Example:
            // 2 h at scale 8 gives 2 / 8 × 150 = 37.5 px.
            return new DayBar(label, sub, time.TotalHours <= 0 ? 0 : Math.Max(3, time.TotalHours / scale * ChartHeight),
                b.Rows.Count > 0, weekly == false && b.Start.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday,
                !weekly && b.Start == DateTime.Today, tip);
        }).ToList();

        // The longest day in ticks sets the full bar length for the day list. It is 1 when there
        // are no days, and the division below is also clamped to at least 1.
        var longest = byDay.Count == 0 ? 1 : byDay.Values.Max(v => v.Sum(r => r.Duration.Ticks));
        DayRows = byDay.OrderByDescending(d => d.Key).Select(d =>
        {
            var time = TimeSpan.FromTicks(d.Value.Sum(r => r.Duration.Ticks));
            return new DayRow(d.Key.ToString("dddd, d MMMM", Pl), d.Value.Count.ToString(),
                string.Join(", ", d.Value.Select(ClientOf).Distinct()), SessionInfo.FormatDuration(time),
                Hours(time), (double)time.Ticks / Math.Max(1, longest), string.Join(", ", d.Value.Select(PersonName).Distinct()));
        }).ToList();
    }

    private List<ShareRow> ShareRows(List<SessionInfo> sessions, Func<SessionInfo, string> key, bool withBilling)
    {
        // The total is at least one tick, so percentages and bar fractions for an empty list
        // divide by 1, not by zero.
        var total = Math.Max(1L, sessions.Sum(r => r.Duration.Ticks));
        // The detail shows the other dimension. Client rows list hours per person, and person rows
        // list hours per client.
        Func<SessionInfo, string> detailKey = withBilling ? PersonName : ClientOf;
        return sessions.GroupBy(key)
            .Select(g => (Name: g.Key, Rows: g.ToList(), Time: g.Sum(r => r.Duration.Ticks)))
            .OrderByDescending(g => g.Time)
            .Select(g =>
            {
                var time = TimeSpan.FromTicks(g.Time);
                var billable = TimeSpan.FromTicks(g.Rows.Sum(r => Billable(r).Ticks));
                // Amounts are computed only for client rows. Person rows show a dash in the amount
                // column.
                var amounts = withBilling ? Amounts(g.Rows) : [];
                var detail = string.Join(" · ", g.Rows.GroupBy(detailKey)
                    .OrderByDescending(x => x.Sum(r => r.Duration.Ticks)).Select(x => $"{x.Key} {Hours(TimeSpan.FromTicks(x.Sum(r => r.Duration.Ticks)))}"));
                return new ShareRow(g.Name, g.Rows.Count.ToString(), SessionInfo.FormatDuration(time), Hours(time),
                    (double)g.Time / total, (g.Time * 100d / total).ToString("0", Pl) + " %",
                    withBilling ? Hours(billable) : "", amounts.Count > 0 ? AmountText(amounts) : "—", detail);
            }).ToList();
    }

    /// <summary>Zaznaczona sesja, gdy zaznaczono dokładnie jedną i ma nagranie; inaczej <see langword="null"/>.</summary>
    private SessionInfo? SelectedRecordedSession()
    {
        // Nagranie otwierać tylko od jednego wiersza i tylko od takiego, w którym nagranie istnieje.
        if (SelectedRows.Count != 1 || SelectedRows[0] is not Row { Session: var r } || !_recorded.ContainsKey(r.Id))
        {
            return null;
        }

        return r;
    }

    /// <summary>
    /// Otwiera okno nagrania zaznaczonej sesji; po usunięciu nagrania wczytuje raport ponownie.
    /// </summary>
    private void OpenRecording()
    {
        // The command can run even if the selection changed after CanExecute was evaluated, so the
        // selection is checked again here.
        if (SelectedRecordedSession() is not { } r)
        {
            return;
        }

        var form = new RecordingWindow(_host.Db, r, _isAdmin);
        Dialogs.ShowDialog(form);
        // The report is reloaded only when the recording was deleted, so its length disappears
        // from the list and tiles.
        if (form.RecordingDeleted)
        {
            LoadData(); // usunięte nagranie znika z listy
        }
    }

    /// <summary>Edycja okresu przechowywania danych; po zapisie pokazuje komunikat</summary>
    private void EditRetention()
    {
        var message = ReportCommon.EditRetention(Dialogs, WindowTitle, _host.Db, true);
        if (message != null)
        {
            Info.Show(InfoBarSeverity.Success, L.T("reports.work.saved"), message);
        }
    }

    /// <summary>
    /// Pokazuje tekstowe podsumowanie godzin wg klienta i osoby dla sesji po filtrze klienta i osoby
    /// (bez słów szukania).
    /// </summary>
    private void ShowSummary()
    {
        // The summary uses sessions filtered by client and person, without the search words, like
        // the tiles.
        var visible = Filtered().ToList();
        var text = new StringBuilder();
        text.AppendLine(L.F("reports.work.summaryHeading", ("from", From.ToString("yyyy-MM-dd")), ("to", To.ToString("yyyy-MM-dd"))));
        text.AppendLine();
        // Clients with the most hours come first. Inside a client, hours are split by UserLabel,
        // not by the person name used elsewhere in the report.
        foreach (var g in visible.GroupBy(r => r.ClientName ?? L.T("reports.billing.noClient")).OrderByDescending(g =>
            g.Sum(r => r.Duration.Ticks)))
        {
            var part = TimeSpan.FromTicks(g.Sum(r => r.Duration.Ticks));
            text.AppendLine($"{g.Key}: {Hours(part)}");
            foreach (var d in g.GroupBy(r => r.UserLabel))
            {
                text.AppendLine($"    {d.Key}: {Hours(TimeSpan.FromTicks(d.Sum(r => r.Duration.Ticks)))}");
            }
        }

        // Line endings are normalized to CRLF for the text box in the prompt.
        Dialogs.Prompt(L.T("reports.work.summaryTitle"), L.T("reports.work.summaryPrompt"), false, true, text.ToString().ReplaceLineEndings("\r\n"), L.T("common.close"));
    }

    /// <summary>
    /// Zapisuje zestawienie xlsx do rozliczenia: arkusz podsumowania per klient (godziny faktyczne i do rozliczenia
    /// wg reguł klienta, kwoty dla klientów ze stawką) i arkusz sesji; po zapisie otwiera plik.
    /// </summary>
    private void Billing()
    {
        var visible = Filtered().ToList();
        // With no sessions, a message is shown instead of the save dialog, so no empty workbook is
        // written.
        if (visible.Count == 0)
        {
            Dialogs.Info(L.T("reports.work.noSessions"), WindowTitle);
            return;
        }

        // Nazwa pliku z zakresem dat.
        var dialog = new SaveFileDialog
        {
            Filter = L.T("reports.work.xlsxFilter"),
            FileName = $"{L.T("reports.work.billingFile")}-{From:yyyy-MM-dd}-{To:yyyy-MM-dd}.xlsx",
        };
        if (!FileDialogs.Show(dialog, Dialogs))
        {
            return;
        }

        var book = new XlsxWriter();
        var summary = book.AddSheet(L.T("reports.work.summary")).Column(L.T("reports.work.client"), 32).Column(L.T("reports.work.sessions"), 8)
            .Column(L.T("reports.work.col.actualHours"), 18).Column(L.T("reports.work.col.billableHours"), 18)
            .Column(L.T("reports.work.col.rate"), 11).Column(L.T("reports.work.col.currency"), 8).Column(L.T("reports.work.col.amount"), 14)
            .Column(L.T("reports.work.col.rules"), 40);
        var sheet = book.AddSheet(L.T("reports.work.sessions")).Column(L.T("reports.work.client"), 26).Column(L.T("reports.work.col.connection"), 26).Column(L.T("reports.work.col.who"), 20)
            .Column(L.T("reports.work.col.start"), 17, XlsxWriter.Format.DateTime).Column(L.T("reports.work.col.end"), 17, XlsxWriter.Format.DateTime).Column(L.T("reports.work.col.hours"), 10, XlsxWriter.Format.Number2)
            .Column(L.T("reports.work.col.billableHours"), 16, XlsxWriter.Format.Number2).Column(L.T("reports.work.col.amount"), 12, XlsxWriter.Format.Number2)
            .Column(L.T("reports.work.col.reason"), 30).Column(L.T("reports.work.col.workDone"), 60);
        double workSum = 0, paidSum = 0;
        var totals = new Dictionary<string, decimal>();

        // Sessions are grouped by client Id, with an empty key for sessions without a client.
        // Groups are sorted by client name, and the group without a name goes under the key "~".
        foreach (var cg in visible.GroupBy(r => r.ClientId ?? "").OrderBy(g => g.First().ClientName ?? "~", StringComparer.CurrentCultureIgnoreCase))
        {
            // The client is looked up once per group. A missing node leaves it null, so hours are
            // billed as actual and no rate applies.
            var client = cg.Key.Length > 0 ? _host.Tree.Get(cg.Key)?.Client : null;
            var clientName = cg.First().ClientName ?? L.T("reports.billing.noClient");
            double work = 0, paid = 0;
            foreach (var r in cg.OrderBy(r => r.StartedLocal))
            {
                var hours = r.Duration.TotalHours;
                // Billable hours use the client's rounding and minimum rules per session. Without
                // a client they equal actual hours.
                var billable = (client?.BillableDuration(r.Duration) ?? r.Duration).TotalHours;
                work += hours;
                paid += billable;
                // The row amount is empty for clients without a rate. Hours are rounded to 2
                // decimals for display, but the sums use unrounded values.
                sheet.Rows.Add([clientName, r.NodeName, r.UserLabel, r.StartedLocal, r.EndedLocal ?? r.LastSeenLocal,
                    Math.Round(hours, 2), Math.Round(billable, 2), client?.HourlyRate is { } rate ? Math.Round((decimal)billable * rate, 2) : null,
                    r.Reason, r.WorkNote]);
            }

            var rules = client == null ? "" : string.Join(", ", new[]
            {
                client.BillingRoundMinutes > 0 ? L.F("reports.work.ruleRounding", ("minutes", client.BillingRoundMinutes)) : null,
                client.BillingMinimumMinutes > 0 ? L.F("reports.work.ruleMinimum", ("minutes", client.BillingMinimumMinutes)) : null,
            }.Where(x => x != null));
            // The client amount is computed once from the summed unrounded billable hours. It can
            // differ by cents from the sum of the rounded row amounts.
            var amount = client?.HourlyRate is { } tariff ? Math.Round((decimal)paid * tariff, 2) : (decimal?)null;
            if (amount is { } basis)
            {
                var currency = client?.Currency ?? "PLN";
                totals[currency] = totals.GetValueOrDefault(currency) + basis;
            }

            // The rules column shows the client's rules, or "no rate", or "to the minute" when a
            // rated client has no rounding or minimum.
            summary.Rows.Add([clientName, cg.Count(), Math.Round(work, 2), Math.Round(paid, 2),
                client?.HourlyRate, client?.Currency ?? "PLN", amount, rules.Length > 0 ? rules : client?.HourlyRate == null ? L.T("reports.work.noRate") : L.T("reports.work.toTheMinute")]);
            workSum += work;
            paidSum += paid;
        }

        // Pogrubiony wiersz sumy: kwota w kolumnie tylko przy jednej walucie, przy kilku — opis w ostatniej kolumnie.
        summary.BoldRows.Add(summary.Rows.Count);
        // Currency and amount cells are filled only for a single currency. Several currencies go
        // as text into the last column, and with no rated clients it stays empty.
        summary.Rows.Add([L.T("reports.work.total"), visible.Count, Math.Round(workSum, 2), Math.Round(paidSum, 2), null,
            totals.Count == 1 ? totals.Keys.First() : null, totals.Count == 1 ? totals.Values.First() : null,
            totals.Count > 1 ? string.Join(", ", totals.Select(t => $"{t.Value:N2} {t.Key}")) : ""]);

        try
        {
            book.Save(dialog.FileName);
            Info.Show(InfoBarSeverity.Success, L.T("reports.work.billingSaved"), dialog.FileName);
            // The saved file is opened with its associated program. A missing association raises a
            // Win32Exception, handled below.
            Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Dialogs.Error(ex.Message, WindowTitle);
        }
    }

    /// <summary>Zapisuje CSV sesji po filtrze klienta i osoby — separator ; i BOM dla Excela.</summary>
    private void Export()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (Excel) (*.csv)|*.csv",
            FileName = $"{L.T("reports.work.csvFile")}-{From:yyyy-MM-dd}-{To:yyyy-MM-dd}.csv",
        };
        if (!FileDialogs.Show(dialog, Dialogs))
        {
            return;
        }

        var culture = L.Culture;

        // Godziny w kulturze aplikacji, bez cudzysłowu — Excel w tej samej kulturze czyta je jako liczby.
        var lines = new StringBuilder();
        lines.AppendLine(L.T("reports.work.csvHeader"));
        foreach (var r in Filtered())
        {
            // Text fields are quoted. The hours value is written unquoted in the application
            // culture.
            lines.AppendLine(string.Join(";",
                Csv(r.ClientName), Csv(r.NodeName), Csv(r.Host),
                Csv(r.UserLabel), Csv(r.RdpUser), Csv(r.Machine),
                Csv(r.StartedLocal.ToString("yyyy-MM-dd HH:mm")), Csv((r.EndedLocal ?? r.LastSeenLocal).ToString("yyyy-MM-dd HH:mm")),
                r.Duration.TotalHours.ToString("0.00", culture), Csv(r.Reason), Csv(r.WorkNote)));
        }

        try
        {
            File.WriteAllText(dialog.FileName, lines.ToString(), new UTF8Encoding(true)); // z BOM — Excel rozpoznaje Unicode
            Info.Show(InfoBarSeverity.Success, L.T("reports.work.csvSaved"), dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Dialogs.Error(ex.Message, WindowTitle);
        }
    }
}
