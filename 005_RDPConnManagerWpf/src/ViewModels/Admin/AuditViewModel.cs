/*
 * Shows the audit log for a chosen date range. Each load runs two store queries on a background
 * thread, one for events and one for logins. It turns every entry into a display row with a label,
 * category, local time and node path. Switching tabs, category or person then only re-filters
 * those rows in memory and regroups them by day. Date or search changes start a new load.
 * `_loading` stops property setters from reacting while several values are set together, and
 * `_version` lets only the newest load apply its results. The rows also feed the statistics tiles,
 * the details panel, copying an entry and CSV export.
 */
using System.ComponentModel;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Threading;
using Microsoft.Win32;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Views.Admin;
using GroupDescription = System.Windows.Data.PropertyGroupDescription;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Dziennik systemu: zdarzenia i logowania z bazy w wybranym zakresie dat.
///
/// Zakładki: <see cref="EventCategories"/> i <see cref="LoginCategories"/> (zdarzenia / logowania).
/// </summary>
public sealed class AuditViewModel : AdminPageViewModel
{
    /// <summary>
    /// Gives access to `Store.QueryAudit` for loading and to `Audit` for recording the export
    /// itself.
    /// </summary>
    private readonly DatabaseSession _db;
    /// <summary>
    /// Node tree used to turn a `NodeId` into a path, to expand search text into node ids, and to
    /// resolve the element for `OnlyElement`.
    /// </summary>
    private readonly NodeTree _tree;

    /// <summary>
    /// Always the first entry of `PersonOptions`. `Show` treats index 0 as "no person filter", so
    /// this text never matches a user login.
    /// </summary>
    private static readonly string AllPeople = L.T("admin.audit.stats.peopleTip");

    /// <summary>
    /// `ToString` returns `Name` so combo boxes show the label. Because this is a record, `==`
    /// between kinds compares `Name`, `Glyph` and `Tone` together.
    /// </summary>
    public sealed record EventKind(string Name, string Glyph, Tone Tone)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Kategoria pasująca do <c>Action</c>.
    /// <para/>
    /// Kategorie idą od konkretu do ogółu: najpierw działanie na polu (hasło, sekret), potem na rekordzie
    /// (użytkownik, grupa, dostęp), na końcu ogół.
    /// </summary>
    private static EventKind CategoryOf(string action) => action switch
    {
        "login" or "login.windows" => Login,
        "logout" => Logout,
        "login.failed" or "login.locked" or "login.inactive" => Failed,
        "connect" or "connect.external" or "shadow.open" => Connection,
        var a when a.StartsWith("remote.", StringComparison.Ordinal) => Connection,
        "password.change" or "password.copy" or "secret.copy" or "secret.reveal"
            or "credential.password" => Secret,
        var a when a.StartsWith("tunnel.", StringComparison.Ordinal)
                || a.StartsWith("gateway.", StringComparison.Ordinal) => Tunnel,
        var a when a.StartsWith("user.", StringComparison.Ordinal)
                || a.StartsWith("group.", StringComparison.Ordinal)
                || a.StartsWith("access.", StringComparison.Ordinal) => Access,
        "backup" or "mail.reminders" or "audit.export" or "alerts.save" => Systemic,
        _ => Change,
    };

    /// <summary>
    /// The "no filter" choice. It heads both category lists, so `FillCategories` can always find it
    /// again by name after a tab switch.
    /// </summary>
    private static readonly EventKind AllCategories = new(L.T("admin.audit.kinds.all"), "", Tone.Normal);
    /// <summary>
    /// Counts toward `StatLogins`. Both `login` and `login.windows` map here through `CategoryOf`.
    /// </summary>
    private static readonly EventKind Login = new(L.T("admin.audit.kinds.logins"), "\uE8D7", Tone.Success);
    private static readonly EventKind Logout = new(L.T("admin.audit.kinds.logouts"), "\uE7E8", Tone.Normal);
    /// <summary>
    /// `login.failed`, `login.locked` and `login.inactive` map here. These rows feed `StatFailed`
    /// and the failed-count suffix, and `StatPeople` skips them.
    /// </summary>
    private static readonly EventKind Failed = new(L.T("admin.audit.kinds.failed"), "\uEA39", Tone.Error);
    private static readonly EventKind Connection = new(L.T("admin.audit.kinds.connections"), "\uE7F4", Tone.Info);
    private static readonly EventKind Secret = new(L.T("admin.audit.kinds.secrets"), "\uE890", Tone.Warning);
    private static readonly EventKind Tunnel = new(L.T("admin.audit.kinds.tunnels"), "\uE968", Tone.Info);
    private static readonly EventKind Access = new(L.T("admin.audit.kinds.access"), "\uE716", Tone.Accent);
    /// <summary>
    /// The fallback of `CategoryOf` and the default `Kind` of a row. Any action not matched earlier
    /// lands here, e.g. `node.delete`, `import` or `network.connect`.
    /// </summary>
    private static readonly EventKind Change = new(L.T("admin.audit.kinds.changes"), "\uE70F", Tone.Normal);
    private static readonly EventKind Systemic = new(L.T("admin.audit.kinds.system"), "\uE713", Tone.Normal);
    /// <summary>
    /// Options for the events tab. It has no login kinds, so a category picked on the logins tab
    /// (other than all) falls back to `AllCategories` when switching to events.
    /// </summary>
    private static readonly EventKind[] EventCategories =
        [AllCategories, Connection, Secret, Tunnel, Access, Change, Systemic];
    /// <summary>
    /// Options for the logins tab, in the order they appear in the Zdarzenie field.
    /// </summary>
    private static readonly EventKind[] LoginCategories = [AllCategories, Login, Failed, Logout];

    /// <summary>Akcja → etykieta.</summary>
    public static readonly Dictionary<string, string> ActionNames = new()
    {
        ["login"] = L.T("admin.audit.actions.login"),
        ["login.windows"] = L.T("admin.audit.actions.loginWindows"),
        ["login.failed"] = L.T("admin.audit.actions.loginFailed"),
        ["login.locked"] = L.T("admin.audit.actions.loginLocked"),
        ["login.inactive"] = L.T("admin.audit.actions.loginInactive"),
        ["logout"] = L.T("admin.audit.actions.logout"),
        ["connect"] = L.T("admin.audit.actions.connect"),
        ["connect.external"] = L.T("admin.audit.actions.connectExternal"),
        ["shadow.open"] = L.T("admin.audit.actions.shadowOpen"),
        ["password.change"] = L.T("admin.audit.actions.passwordChange"),
        ["password.copy"] = L.T("admin.audit.actions.passwordCopy"),
        ["secret.copy"] = L.T("admin.audit.actions.secretCopy"),
        ["secret.reveal"] = L.T("admin.audit.actions.secretReveal"),
        ["credential.password"] = L.T("admin.audit.actions.credentialPassword"),
        ["user.create"] = L.T("admin.audit.actions.userCreate"),
        ["user.save"] = L.T("admin.audit.actions.userSave"),
        ["user.delete"] = L.T("admin.audit.actions.userDelete"),
        ["user.activate"] = L.T("admin.audit.actions.userActivate"),
        ["group.save"] = L.T("admin.audit.actions.groupSave"),
        ["group.delete"] = L.T("admin.audit.actions.groupDelete"),
        ["node.delete"] = L.T("admin.audit.actions.nodeDelete"),
        ["history.restore"] = L.T("admin.audit.actions.historyRestore"),
        ["import"] = L.T("admin.audit.actions.import"),
        ["attachment.add"] = L.T("admin.audit.actions.attachmentAdd"),
        ["attachment.delete"] = L.T("admin.audit.actions.attachmentDelete"),
        ["access.request"] = L.T("admin.audit.actions.accessRequest"),
        ["access.response"] = L.T("admin.audit.actions.accessResponse"),
        ["tunnel.open"] = L.T("admin.audit.actions.tunnelOpen"),
        ["tunnel.save"] = L.T("admin.audit.actions.tunnelSave"),
        ["tunnel.delete"] = L.T("admin.audit.actions.tunnelDelete"),
        ["tunnel.disconnect"] = L.T("admin.audit.actions.tunnelDisconnect"),
        ["network.connect"] = L.T("admin.audit.actions.networkConnect"),
        ["network.disconnect"] = L.T("admin.audit.actions.networkDisconnect"),
        ["tunnel.reconnect"] = L.T("admin.audit.actions.tunnelReconnect"),
        ["gateway.pair"] = L.T("admin.audit.actions.gatewayPair"),
        ["gateway.delete"] = L.T("admin.audit.actions.gatewayDelete"),
        ["backup"] = L.T("admin.audit.actions.backup"),
        ["mail.reminders"] = L.T("admin.audit.actions.mailReminders"),
        ["audit.export"] = L.T("admin.audit.actions.auditExport"),
        ["feedback.add"] = L.T("admin.audit.actions.feedbackAdd"),
        ["feedback.status"] = L.T("admin.audit.actions.feedbackStatus"),
        ["feedback.delete"] = L.T("admin.audit.actions.feedbackDelete"),
        ["tunnel.export"] = L.T("admin.audit.actions.tunnelExport"),
        ["tunnel.import"] = L.T("admin.audit.actions.tunnelImport"),
        ["alerts.save"] = L.T("admin.audit.actions.alertsSave"),
        ["access.grant.request"] = L.T("admin.audit.actions.grantRequest"),
        ["access.grant.approve"] = L.T("admin.audit.actions.grantApprove"),
        ["access.grant.deny"] = L.T("admin.audit.actions.grantDeny"),
        ["access.grant.revoke"] = L.T("admin.audit.actions.grantRevoke"),
        ["access.grant.expire"] = L.T("admin.audit.actions.grantExpire"),
        ["remote.channel"] = L.T("admin.audit.actions.remoteChannel"),
        ["remote.service"] = L.T("admin.audit.actions.remoteService"),
        ["remote.process"] = L.T("admin.audit.actions.remoteProcess"),
        ["remote.logoff"] = L.T("admin.audit.actions.remoteLogoff"),
        ["remote.restart"] = L.T("admin.audit.actions.remoteRestart"),
        ["remote.inventory"] = L.T("admin.audit.actions.remoteInventory"),
        ["remote.wol"] = "Wake-on-LAN",
        ["remote.command"] = L.T("admin.audit.actions.remoteCommand"),
    };

    /// <summary>
    /// Pojedynczy wiersz dziennika, gotowy do wyświetlenia, z nazwą akcji, kategorią i kolumnami
    /// Czas / Użytkownik / Zdarzenie / Element / Szczegóły.
    /// </summary>
    public sealed class AuditRow : ToneRow
    {
        /// <summary>
        /// The raw store entry. `Show` compares it by reference to keep the selection across a
        /// re-filter.
        /// </summary>
        public required AuditEntry Entry { get; init; }

        /// <summary>
        /// Five cells on the events tab (time, user, action, element, details) and four on the
        /// logins tab. They are written in this order to CSV and to the copied text.
        /// </summary>
        public required string[] Cells { get; init; }

        /// <summary>
        /// Local time parsed from `Entry.At`. It is `default` when parsing failed, and then `Time`
        /// is blank and the row falls into the no-date day group.
        /// </summary>
        public DateTime Local { get; init; }

        /// <summary>
        /// Time of day only, because the day is already shown by the group header.
        /// </summary>
        public string Time => Local != default ? Local.ToString("HH:mm:ss", CultureInfo.CurrentCulture) : "";

        public string User => Entry.UserLogin ?? "";

        /// <summary>
        /// Line breaks are turned into spaces so a multi-line detail fits one grid cell. The full
        /// text stays in `AuditDetail.DetailsText`.
        /// </summary>
        public string Details => (Entry.Details ?? "").ReplaceLineEndings(" ");

        /// <summary>
        /// `ElementAtOrDefault` returns null past the end, so login rows with four cells show an
        /// empty `C4` instead of throwing.
        /// </summary>
        public string C0 => Cells.ElementAtOrDefault(0) ?? "";
        public string C1 => Cells.ElementAtOrDefault(1) ?? "";
        public string C2 => Cells.ElementAtOrDefault(2) ?? "";
        public string C3 => Cells.ElementAtOrDefault(3) ?? "";
        public string C4 => Cells.ElementAtOrDefault(4) ?? "";

        /// <summary>Grupa: dzień.</summary>
        public string Day { get; init; } = "";

        /// <summary>
        /// Translated label from `ActionNames`, or the raw action code when it has no label.
        /// </summary>
        public string ActionName { get; init; } = "";

        /// <summary>Tekst filtra; <see cref="Kind"/> jest dla dopasowania, ta właściwość tylko do wyświetlania.</summary>
        public string Category { get; init; } = "";

        /// <summary>
        /// Icon glyph of the row's category. It is empty only for `AllCategories`, which
        /// `CategoryOf` never returns.
        /// </summary>
        public string Glyph { get; init; } = "";

        /// <summary>
        /// Node path for event rows. It is empty for login rows, which makes
        /// `AuditDetail.HasElement` false.
        /// </summary>
        public string Element { get; init; } = "";

        /// <summary>
        /// Used for filtering and statistics. It is compared with `==`, so it must hold one of the
        /// static kinds above.
        /// </summary>
        internal EventKind Kind { get; init; } = Change;
    }

    /// <summary>Szczegóły zaznaczonego wpisu (prawy panel).</summary>
    public sealed record AuditDetail(
        AuditRow Row,
        string When,
        string WhenRelative,
        string User,
        string AvatarLogin,
        string Ip)
    {
        /// <summary>
        /// True only for event rows with a node path or node id.
        /// </summary>
        public bool HasElement => Row.Element.Length > 0;

        /// <summary>
        /// `Ip` is null when `IpPattern` found nothing in the details.
        /// </summary>
        public bool HasIp => Ip != null;

        public bool HasDetails => !string.IsNullOrEmpty(Row.Entry.Details);

        public string DetailsText => Row.Entry.Details ?? "";

        /// <summary>
        /// Raw action code, shown alongside the translated `ActionName`.
        /// </summary>
        public string Code => Row.Entry.Action;
    }

    /// <summary>
    /// Backing field for `SelectedRow`. `Show` reads it before rebuilding `Rows` to restore the
    /// selection.
    /// </summary>
    private AuditRow _selectedRow;

    private AuditDetail _detail;

    /// <summary>
    /// All event rows from the last successful load, unfiltered. They are replaced as a whole on
    /// each load.
    /// </summary>
    private List<AuditRow> _events = [];

    private List<AuditRow> _logins = [];
    /// <summary>
    /// Rows of the current tab after the category and person filters, newest first. This is what
    /// the grid shows and what `Export` writes.
    /// </summary>
    private List<AuditRow> _visible = [];
    /// <summary>
    /// Starts as true so the `SelectedCategory` assignment inside the constructor's
    /// `FillCategories` call does not run `Show` before any data exists.
    /// </summary>
    private bool _loading = true;
    private string _view = "events";
    /// <summary>
    /// Matches the range set in the constructor, so the "current month" quick button starts
    /// highlighted.
    /// </summary>
    private string _quick = "month";
    /// <summary>
    /// Null means today, through `FromDate` and `ToDate`.
    /// </summary>
    private DateTime? _from;
    private DateTime? _to;
    private string _search = "";
    private EventKind _selectedCategory;
    private IReadOnlyList<EventKind> _categoryOptions = EventCategories;
    private IReadOnlyList<string> _personOptions = [];
    private string _selectedPerson;
    private ICollectionView _rows;

    private bool _isBusy;

    private bool _skeleton;
    private string _countText = "";
    /// <summary>
    /// A dash until the first load fills in the numbers.
    /// </summary>
    private string _statEvents = "—";
    private string _statLogins = "—";
    private string _statFailed = "—";
    private string _statPeople = "—";
    private bool _isEmpty;
    private string _emptyGlyph = "\uE81C";
    private string _emptyTitle = L.T("admin.audit.empty.period");
    /// <summary>
    /// Set by every `Show` call to a hint that names the current date range.
    /// </summary>
    private string _emptyDescription;
    private bool _isFiltered;

    /// <summary>Wyszukiwarka działa z opóźnieniem po wpisaniu.</summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };

    /// <summary>
    /// Incremented at the start of each `Reload`. A load whose captured number no longer matches
    /// when it finishes drops its results or error, so only the latest request updates the view.
    /// </summary>
    private int _version;

    /// <summary>
    /// Set in `OnLoaded`. Before that, `RangeChanged` ignores date edits so binding setup cannot
    /// start a load.
    /// </summary>
    private bool _isLoaded;

    /// <summary>
    /// Becomes true after the first successful load. It limits the skeleton to the first load and
    /// keeps `IsEmpty` false before any data arrived.
    /// </summary>
    private bool _everLoaded;

    public InfoBarState Info { get; } = new();

    public AuditViewModel(DatabaseSession db, NodeTree tree)
    {
        _db = db;
        _tree = tree;

        // The default range runs from the first day of the current month to today, the same as the
        // "month" quick range.
        var today = DateTime.Today;
        _from = new DateTime(today.Year, today.Month, 1);
        _to = today;

        // Runs while `_loading` is still true, so setting the category here only fills the combo
        // and does not filter.
        FillCategories();

        // Stopping inside the handler makes the timer one-shot. Each burst of typing leads to one
        // reload 350 ms after the last change.
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            Reload();
        };
        // From here on, property setters react to user changes.
        _loading = false;

        ViewCommand = new RelayCommand<string>(SelectView);
        QuickCommand = new RelayCommand<string>(SelectQuick);
        RefreshCommand = new RelayCommand(Reload);
        ExportCommand = new RelayCommand(Export);
        ClearFiltersCommand = new RelayCommand(ClearFilters);
        StatCommand = new RelayCommand<string>(Stat);
        OnlyPersonCommand = new RelayCommand(OnlyPerson);
        OnlyElementCommand = new RelayCommand(OnlyElement);
        CopyEntryCommand = new RelayCommand(CopyEntry);
    }

    /// <summary>
    /// The first load happens here rather than in the constructor, and only after it do date edits
    /// trigger reloads.
    /// </summary>
    public override void OnLoaded()
    {
        _isLoaded = true;
        Reload();
    }

    /// <summary>
    /// Stops a pending search reload so nothing queries the store after the page closes.
    /// </summary>
    public override void OnClosed() => _searchTimer.Stop();

    /// <summary>Zakładka widoku (<c>events</c>/<c>logins</c>).</summary>
    public string View => _view;

    /// <summary>Zakres dat: typ polecenia (poprzedni miesiąc, ostatnie 7 dni…).</summary>
    public string Quick => _quick;

    public DateTime? From
    {
        get => _from;
        set
        {
            // `Set` returns false when the value did not change, so picking the same date does not
            // reload.
            if (!Set(ref _from, value)) return;
            RangeChanged();
        }
    }

    public DateTime? To
    {
        get => _to;
        set
        {
            // Same as `From`: a real change clears the quick-range tag and reloads, unless
            // `_loading` is set.
            if (!Set(ref _to, value)) return;
            RangeChanged();
        }
    }

    public string Search
    {
        get => _search;
        set
        {
            // Null is stored as an empty string, so `_search.Trim()` and `.Length` elsewhere never
            // see null. The search is applied by the store query, so the timer triggers a full
            // reload, not just a re-filter.
            if (!Set(ref _search, value ?? "")) return;
            // Stop and then Start restarts the 350 ms delay on every keystroke.
            _searchTimer.Stop();
            _searchTimer.Start();
        }
    }

    /// <summary>Pozycje pola Zdarzenie.</summary>
    public IReadOnlyList<EventKind> CategoryOptions
    {
        // Switched between the two category arrays by `FillCategories` when the tab changes.
        get => _categoryOptions;
        private set => Set(ref _categoryOptions, value);
    }

    public EventKind SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            // Changing the category only re-filters the loaded rows. No store query runs.
            if (!Set(ref _selectedCategory, value)) return;
            if (!_loading)
                Show();
        }
    }

    public IReadOnlyList<string> PersonOptions
    {
        // Rebuilt by `FillPeople` after each load from the users seen in both tabs.
        get => _personOptions;
        private set => Set(ref _personOptions, value);
    }

    public string SelectedPerson
    {
        get => _selectedPerson;
        set
        {
            // Null and `AllPeople` both mean no person filter in `Show`.
            if (!Set(ref _selectedPerson, value)) return;
            if (!_loading)
                Show();
        }
    }

    /// <summary>Widok wierszy pogrupowany po dniach.</summary>
    public ICollectionView Rows
    {
        // A new grouped `ListCollectionView` is assigned on every `Show` call instead of
        // refreshing the old one.
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public AuditRow SelectedRow
    {
        get => _selectedRow;
        set
        {
            // Selecting a row rebuilds the right-hand details panel, and selecting nothing clears
            // it.
            if (!Set(ref _selectedRow, value)) return;
            ShowDetails(value);
        }
    }

    public AuditDetail Detail
    {
        get => _detail;
        private set
        {
            // `HasDetail` is computed from `_detail`, so it is raised by hand whenever `Detail`
            // changes.
            if (Set(ref _detail, value))
                OnPropertyChanged(nameof(HasDetail));
        }
    }

    public bool HasDetail => _detail != null;

    /// <summary>True w trakcie wczytywania.</summary>
    public bool IsBusy
    {
        // True from the start of a load until it succeeds or fails with one of the caught
        // exceptions.
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    /// <summary>Karta pokazuje szkielet tylko podczas <em>pierwszego</em> wczytywania, gdy jeszcze nic nie mamy.</summary>
    public bool IsSkeleton
    {
        // Stays false on later reloads, so the old rows remain visible while new ones load.
        get => _skeleton;
        private set => Set(ref _skeleton, value);
    }

    public string CountText
    {
        get => _countText;
        private set => Set(ref _countText, value);
    }

    /// <summary>
    /// Goes through `Count`, so it shows `5000+` at the query limit.
    /// </summary>
    public string StatEvents
    {
        get => _statEvents;
        private set => Set(ref _statEvents, value);
    }

    /// <summary>
    /// Counts only rows whose kind is `Login`, not logouts or failures.
    /// </summary>
    public string StatLogins
    {
        get => _statLogins;
        private set => Set(ref _statLogins, value);
    }

    public string StatFailed
    {
        get => _statFailed;
        private set => Set(ref _statFailed, value);
    }

    /// <summary>
    /// Users that appear in either tab outside failed-login rows, compared without case.
    /// </summary>
    public string StatPeople
    {
        get => _statPeople;
        private set => Set(ref _statPeople, value);
    }

    /// <summary>
    /// Drives the empty-state panel. `Show` makes it true only after a load and only when no row
    /// passes the filters.
    /// </summary>
    public bool IsEmpty
    {
        get => _isEmpty;
        private set => Set(ref _isEmpty, value);
    }

    public string EmptyGlyph
    {
        get => _emptyGlyph;
        private set => Set(ref _emptyGlyph, value);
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

    /// <summary>
    /// True when search text, a category or a person filter is active. It drives the clear-filters
    /// action and the empty-state text.
    /// </summary>
    public bool IsFiltered
    {
        get => _isFiltered;
        private set => Set(ref _isFiltered, value);
    }

    /// <summary>
    /// The parameter is the tab name, `events` or `logins`.
    /// </summary>
    public ICommand ViewCommand { get; }

    /// <summary>
    /// The parameter is a quick-range tag, `previous`, `week` or `today`. Any other tag means the
    /// current month.
    /// </summary>
    public ICommand QuickCommand { get; }

    public ICommand RefreshCommand { get; }

    public ICommand ExportCommand { get; }

    public ICommand ClearFiltersCommand { get; }

    /// <summary>
    /// The parameter is the tile tag, `events`, `logins`, `failed` or `people`.
    /// </summary>
    public ICommand StatCommand { get; }

    public ICommand OnlyPersonCommand { get; }

    public ICommand OnlyElementCommand { get; }

    public ICommand CopyEntryCommand { get; }

    private bool LoginsTabSelected => _view == "logins";

    /// <summary>
    /// A cleared date picker counts as today.
    /// </summary>
    private DateTime FromDate => _from ?? DateTime.Today;

    private DateTime ToDate => _to ?? DateTime.Today;

    /// <summary>
    /// Raises `View` directly and never reloads. Callers must follow up with `FillCategories` and
    /// `Show`.
    /// </summary>
    private void SetView(string view)
    {
        _view = view;
        OnPropertyChanged(nameof(View));
    }

    /// <summary>
    /// Null clears the highlight of every quick-range button.
    /// </summary>
    private void SetQuick(string quick)
    {
        _quick = quick;
        OnPropertyChanged(nameof(Quick));
    }

    /// <summary>Pole Zdarzenie ma dwa zestawy kategorii: dla zdarzeń i dla logowań.</summary>
    private void FillCategories()
    {
        // The previous choice is remembered by name, because the two lists are different arrays
        // that share only `AllCategories`.
        var selected = _selectedCategory?.Name;
        // The caller's `_loading` value is restored afterwards rather than reset to false, so a
        // caller that is itself suppressing reactions keeps that suppression.
        var loading = _loading;
        _loading = true;
        CategoryOptions = LoginsTabSelected ? LoginCategories : EventCategories;
        // Keeps the category only if the new list has one with the same name. For example,
        // `Failed` picked on the logins tab becomes `AllCategories` after switching to events.
        SelectedCategory = (LoginsTabSelected ? LoginCategories : EventCategories).FirstOrDefault(
            (c) => c.Name == selected) ?? AllCategories;
        _loading = loading;
    }

    private void RangeChanged()
    {
        // Skips date changes made in bulk by `SelectQuick` or arriving before `OnLoaded`.
        if (_loading || !_isLoaded) return;

        // Any hand-picked date means the range no longer matches a quick button.
        SetQuick(null);
        Reload();
    }

    /// <summary>
    /// Gotowe zakresy (poprzedni miesiąc, ostatni tydzień, dziś, bieżący miesiąc) z jednym ładowaniem.
    /// </summary>
    private void SelectQuick(string tag)
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);

        // Example for the "previous" tag: `monthStart.AddMonths(-1)` is the first day of last
        // month and `monthStart.AddDays(-1)` is its last day. For "week", six days back plus today
        // gives seven whole days.
        var (from, to) = tag switch
        {
            "previous" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "week" => (today.AddDays(-6), today),
            "today" => (today, today),
            _ => (monthStart, today),
        };

        // The tag is set before the dates. `RangeChanged` returns early while `_loading` is true,
        // so it does not clear the tag again.
        SetQuick(tag);
        _loading = true;                     // Zakres zmienia się dwoma przypisaniami, po czym jedno ładowanie
        From = from;
        To = to;
        _loading = false;
        Reload();
    }

    private void SelectView(string view)
    {
        // No reload is needed because both tabs' rows are kept from the last load. Only the
        // categories and the visible rows change.
        SetView(view);
        FillCategories();
        Show();
    }

    /// <summary>Czyści wyszukiwarkę; zwraca false, gdy była już pusta.</summary>
    public bool ClearSearch()
    {
        // Returns false so the caller can tell that nothing was cleared.
        if (_search.Length == 0)
            return false;

        // Goes through the setter, so the cleared search reloads after the timer delay.
        Search = "";
        return true;
    }

    private void ClearFilters()
    {
        // Both filters are reset under `_loading` so that `Show` runs once at the end instead of
        // once per setter.
        _loading = true;
        SelectedCategory = AllCategories;
        // `AllPeople` once `FillPeople` has run, and null if no load has filled the list yet. Both
        // mean no person filter.
        SelectedPerson = _personOptions.FirstOrDefault();
        _loading = false;

        // A non-empty search needs a new store query, and that reload ends with `Show`, so calling
        // `Show` here would be redundant.
        if (_search.Length > 0)
        {
            Search = "";                // Przeładowanie przez _searchTimer
            return;
        }
        Show();
    }

    /// <summary>Kafelek statystyk przełącza widok i kategorię.</summary>
    private void Stat(string tag)
    {
        // The people tile only drops the person filter and keeps the current tab and category.
        if (tag == "people")
        {
            SelectedPerson = _personOptions.FirstOrDefault();
            return;
        }
        // Every tag other than `events` opens the logins tab.
        SetView(tag == "events" ? "events" : "logins");
        FillCategories();
        _loading = true;
        // For example, `failed` selects `Failed`, `logins` selects `Login`, and `events` shows
        // every category. This runs after `FillCategories`, so it overrides the name that method
        // kept.
        SelectedCategory = tag == "failed" ? Failed : tag == "logins" ? Login : AllCategories;
        _loading = false;
        Show();
    }

    private async void Reload()
    {
        // This call's number. Any `Reload` started later makes it stale.
        var version = ++_version;
        // Search text and dates are captured before the await, so edits made during the load do
        // not change this query.
        var text = _search.Trim();
        var from = FromDate;
        var to = ToDate;

        // `From` is local midnight of the start day and `To` is local midnight after the end day,
        // both converted to UTC and written as ISO 8601 round-trip strings.
        AuditQuery Query(string kind) => new AuditQuery
        {
            From = from.Date.ToUniversalTime().ToString("o"),
            To = to.Date.AddDays(1).ToUniversalTime().ToString("o"),
            Kind = kind,
            Text = text.Length == 0 ? null : text,
            NodeIds = text.Length == 0 ? null : _tree.Nodes.Values.Where((n) => n.Name.Contains(
                text, StringComparison.CurrentCultureIgnoreCase) || (n.Host?.Contains(
                text, StringComparison.OrdinalIgnoreCase) ?? false)).SelectMany((n) => _tree.DescendantsAndSelf(n)).
                Select((n) => n.Id).Distinct().Take(500).ToList(),
            Top = 5000,
        };

        // Both tabs load together, so switching tabs later needs no query.
        AuditQuery eventsQuery = Query("events");
        AuditQuery loginsQuery = Query("logins");

        // `IsBusy` and the loading text are set before the await, while still on the UI thread.
        IsBusy = true;
        CountText = L.T("admin.audit.loading");
        if (!_everLoaded) IsSkeleton = true;

        List<AuditEntry> events, logins;
        try
        {
            (events, logins) = await Task.Run(()
                => (_db.Store.QueryAudit(eventsQuery), _db.Store.QueryAudit(loginsQuery)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or DbException)
        {
            // An error from a stale load is dropped so it cannot hide the state of the newer load.
            if (version != _version) return;
            IsBusy = false;
            IsSkeleton = false;
            CountText = "";
            Info.Show(InfoBarSeverity.Error, L.T("admin.audit.loadFailed"), ex.Message);
            return;
        }
        // Results from a stale load are thrown away, which keeps the newest range and search on
        // screen.
        if (version != _version) return;

        _everLoaded = true;
        IsBusy = false;
        IsSkeleton = false;
        // Clears an error bar left by an earlier failed load.
        Info.Close();

        // Rows are built back on the calling thread after the await, because `ToRow` reads
        // `_tree`.
        _events = events.Select((e) => ToRow(e, false)).ToList();
        _logins = logins.Select((e) => ToRow(e, true)).ToList();

        // The order matters: `FillPeople` must rebuild `PersonOptions` before `Show`, because
        // `Show` finds the person's index in that list.
        UpdateStats();
        FillPeople();
        Show();
    }

    private AuditRow ToRow(AuditEntry entry, bool login)
    {
        // Formatted timestamp for the first cell, CSV and copying. `Local` below is kept
        // separately for sorting, grouping and the details panel.
        string local = AdminUi.Local(entry.At, "yyyy-MM-dd HH:mm:ss");
        // `RoundtripKind` keeps a UTC marker in `At`, so `ToLocalTime` converts it. Text that
        // cannot be parsed gives `default`.
        var localTime = DateTime.TryParse(entry.At, null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime stamp)
            ? stamp.ToLocalTime()
            : default;

        // An action missing from `ActionNames` is shown as its raw code.
        var action = ActionNames.GetValueOrDefault(entry.Action, entry.Action);
        EventKind category = CategoryOf(entry.Action);

        string element = "";
        string[] cells;
        if (login)
        {
            // Login rows have no element column, which matches `LoginHeaders`.
            cells = [local, entry.UserLogin ?? "", action, entry.Details ?? ""];
        }
        else
        {
            // Uses the node's path when the tree knows the node, otherwise the raw id, or an empty
            // string when the entry has no node.
            var node = _tree.Get(entry.NodeId);
            element = node is null ? entry.NodeId ?? "" : _tree.PathOf(node);
            cells = [local, entry.UserLogin ?? "", action, element, entry.Details ?? ""];
        }

        return new AuditRow
        {
            Entry = entry,
            Cells = cells,
            Local = localTime,
            Day = DayName(localTime),
            ActionName = action,
            Category = category.Name,
            Glyph = category.Glyph,
            Element = element,
            Kind = category,
            Tone = entry.Action is "login.failed" or "login.locked" or "login.inactive" ? Tone.Error
                 : entry.Action is "secret.reveal" or "secret.copy" or "password.copy" ? Tone.Warning
                 : category.Tone,
            ToolTip = string.IsNullOrEmpty(entry.Details) ? null : entry.Details,
        };
    }

    /// <summary>Nagłówek grupy dnia.</summary>
    private static string DayName(DateTime local)
    {
        // Entries whose time could not be parsed are grouped under a separate no-date header.
        if (local == default) return L.T("admin.audit.day.noDate");
        if (local.Date == DateTime.Today) return L.T("admin.audit.day.today");
        if (local.Date == DateTime.Today.AddDays(-1)) return L.T("admin.audit.day.yesterday");

        // The format without the year is used for the current year, and the format with the year
        // for older entries.
        return local.ToString(
            local.Year == DateTime.Today.Year ? L.T("admin.audit.day.format") : L.T("admin.audit.day.formatYear"),
            L.Culture);
    }

    private void UpdateStats()
    {
        // Each query returns at most 5000 rows, so `Count` shows `5000+` at that limit.
        StatEvents = Count(_events.Count);
        StatLogins = _logins.Count(static (r) => r.Kind == Login).ToString(CultureInfo.CurrentCulture);
        StatFailed = _logins.Count(static (r) => r.Kind == Failed).ToString(CultureInfo.CurrentCulture);
        // A user who appears only in failed logins is not counted, and logins that differ only in
        // letter case count once.
        StatPeople = _events.Concat(_logins).Where(static (r) => r.Kind != Failed)
                            .Select(static (r) => r.User).Where(static (u) => u.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase).Count().ToString(CultureInfo.CurrentCulture);
    }

    private void FillPeople()
    {
        // Remembered so the person filter survives a reload when that user is still in the
        // results.
        var person = _selectedPerson;

        // Duplicates are removed without regard to case, and the list is sorted by culture order
        // without regard to case.
        var people = _events.Concat(_logins).Select(static (r) => r.User).Where(static (u) => u.Length > 0)
                            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(static (u) => u, StringComparer.CurrentCultureIgnoreCase).ToList();
        var loading = _loading;
        _loading = true;
        // The list is rebuilt while `_loading` is true, so assigning it and the selection does not
        // trigger `Show`.
        PersonOptions = new List<string> { AllPeople }.Concat(people).ToList();
        // Falls back to `AllPeople` when the previous person no longer appears in the loaded rows.
        SelectedPerson = person is not null && people.Contains(person) ? person : AllPeople;
        _loading = loading;
    }

    private void Show()
    {
        bool const_loga = LoginsTabSelected;
        var source = const_loga ? _logins : _events;
        // A null category is treated like `AllCategories`.
        var category = _selectedCategory ?? AllCategories;
        // Index 0 is `AllPeople` and -1 means not found, so only an index above zero applies a
        // person filter.
        var personIndex = _selectedPerson is null ? -1 : _personOptions.ToList().IndexOf(_selectedPerson);
        var person = personIndex > 0 ? _selectedPerson : null;

        // Newest entries come first, and rows with a `default` time sort to the end.
        _visible = source.Where((r) => (category == AllCategories || r.Kind == category)
            && (person is null || string.Equals(r.User, person, StringComparison.OrdinalIgnoreCase))).OrderByDescending(static (r) => r.Local).ToList();

        // The selection is matched by `Entry` reference. It survives a re-filter, but after a
        // reload the entries are new objects and the selection is cleared.
        var selected = _selectedRow?.Entry;
        // Rows are grouped by the `Day` text, and the groups follow the row order, so the newest
        // day comes first.
        Rows = new ListCollectionView(_visible) { GroupDescriptions = { new GroupDescription(nameof(AuditRow.Day)) } };
        SelectedRow = _visible.FirstOrDefault((r) => ReferenceEquals(r.Entry, selected));
        // When the selection was already null, the setter sees no change and skips `ShowDetails`,
        // so the panel is cleared here explicitly.
        if (_selectedRow is null)
            ShowDetails(null);

        var searched = _search.Trim();
        // Search counts as a filter even though it is applied in the query, so the empty state
        // suggests clearing it.
        bool filtered = searched.Length > 0 || category != AllCategories || person is not null;
        // Before the first load the list is empty but the empty panel stays hidden, and the
        // skeleton is shown instead.
        IsEmpty = _everLoaded && _visible.Count == 0;
        EmptyGlyph = filtered ? "\uE721" : const_loga ? "\uE8D7" : "\uE81C";
        EmptyTitle = filtered ? L.T("admin.audit.empty.filtered") : const_loga ? L.T("admin.audit.empty.logins") : L.T("admin.audit.empty.events");
        var period = (from: $"{FromDate:yyyy-MM-dd}", to: $"{ToDate:yyyy-MM-dd}");
        EmptyDescription = filtered
            ? (searched.Length > 0 ? L.F("admin.audit.empty.searched", ("text", searched)) + " " : "") + L.F("admin.audit.empty.filteredHint", ("from", period.from), ("to", period.to))
            : L.F("admin.audit.empty.periodHint", ("from", period.from), ("to", period.to));
        IsFiltered = filtered;
        // Failed logins are counted only on the logins tab, over all loaded rows rather than only
        // the visible ones.
        var failed = const_loga ? source.Count((r) => r.Kind == Failed) : 0;

        // For example, with 120 loaded rows and 30 visible, the filtered form reports both
        // numbers. A limit note is added once the source reaches the 5000-row query cap.
        CountText = (filtered ? L.N("admin.audit.count.shownOf", source.Count, ("shown", _visible.Count))
                              : L.N("admin.audit.count.entries", source.Count))
            + (source.Count >= 5000 ? " " + L.T("admin.audit.count.limit") : "")
            + (failed > 0 ? " · " + L.F("admin.audit.count.failed", ("count", failed)) : "")
            + $" · {FromDate:yyyy-MM-dd} – {ToDate:yyyy-MM-dd}";
    }

    private void ShowDetails(AuditRow row)
    {
        if (row is null)
        {
            Detail = null;
            return;
        }

        // The first IPv4- or IPv6-looking text in the details is shown as the address.
        var ip = IpPattern.Match(row.Entry.Details ?? "");
        // When the time could not be parsed, the raw `At` string is shown and the relative time is
        // left empty.
        Detail = new AuditDetail(row,
            $"{(row.Local != default ? row.Local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture) : row.Entry.At)}",
            row.Local == default ? "" : AdminUi.Relative(row.Local),
            row.User.Length > 0 ? row.User : "—",
            row.User.Length > 0 ? row.User : "?",
            ip.Success ? ip.Value : null);
    }

    private void OnlyPerson()
    {
        // Picks the option whose text matches the row's user without regard to case. If none is
        // found the selection becomes null, which means no person filter.
        if (_selectedRow is { User.Length: > 0 } row)
            SelectedPerson = _personOptions.FirstOrDefault((p) => string.Equals(p, row.User, StringComparison.OrdinalIgnoreCase));
    }

    private void OnlyElement()
    {
        // Only works when the entry's node still exists in the tree. It sets the search to the
        // node name, which reloads after the timer delay.
        if (_selectedRow is { Entry.NodeId: { } id } && _tree.Get(id) is { } node)
            Search = node.Name;
    }

    private void CopyEntry()
    {
        if (_selectedRow is not { } row) return;

        // Headers follow the current tab, which matches the number of cells in that tab's rows.
        var headers = LoginsTabSelected
            ? LoginHeaders
            : EventHeaders;
        // `Zip` pairs each header with a cell, one `header: value` line each, and stops at the
        // shorter array. The raw action code is added as the last line.
        var text = string.Join(Environment.NewLine, headers.Zip(row.Cells, static (h, v) => $"{h}: {v}"))
            + Environment.NewLine + L.F("admin.audit.copyCode", ("code", row.Entry.Action));
        try
        {
            Clipboard.SetText(text);
            Info.Show(InfoBarSeverity.Success, L.T("admin.audit.copied"));
        }
        catch (ExternalException ex) // obejmuje <c>CLIPBRD_E_CANT_OPEN</c>
        {
            // The clipboard error is shown in the info bar instead of being thrown.
            Info.Show(InfoBarSeverity.Error, L.T("admin.audit.copyFailed"), ex.Message);
        }
    }

    private void Export()
    {
        // The tab is read once, so the file name, the headers and the audit note all describe the
        // same tab.
        var login = LoginsTabSelected;
        var dialog = new SaveFileDialog
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = L.F(
                login ? "admin.audit.export.fileLogins" : "admin.audit.export.fileEvents",
                ("from", $"{FromDate:yyyy-MM-dd}"), ("to", $"{ToDate:yyyy-MM-dd}")),
        };
        // The dialog opens over the owner window when there is one. Cancelling ends the export
        // without writing anything.
        if (Dialogs.Owner is { } owner ? dialog.ShowDialog(owner) != true : dialog.ShowDialog() != true) return;

        var csv = new StringBuilder();
        // Cells are separated by semicolons, and every header and cell goes through `EscapeCsv`.
        csv.AppendLine(string.Join(";", (login ? LoginHeaders : EventHeaders).Select(static (h) => EscapeCsv(h))));
        var exported = 0;
        // Only the currently visible rows are exported, with the filters and order on screen, not
        // every loaded row.
        foreach (var row in _visible)
        {
            csv.AppendLine(string.Join(";", row.Cells.Select(static (v) => EscapeCsv(v))));
            exported++;
        }

        try
        {
            // Written as UTF-8 with a byte-order mark.
            File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed write stops before the export is recorded in the audit log.
            Info.Show(InfoBarSeverity.Error, L.T("admin.audit.export.saveFailed"), ex.Message);
            return;
        }

        // Sam eksport też trafia do dziennika.
        _db.Audit("audit.export", null, $"{(login ? "logowania" : "zdarzenia")} {FromDate:yyyy-MM-dd}–{ToDate:yyyy-MM-dd}, {exported} wpisów");

        // Reports the number of rows written and the file name without its folder.
        Info.Show(InfoBarSeverity.Success, L.T("admin.audit.export.done"),
            $"{L.N("admin.audit.count.entries", exported)} → {Path.GetFileName(dialog.FileName)}");
    }

    /// <summary>
    /// Shows `5000+` from 5000 up, because each query returns at most 5000 rows.
    /// </summary>
    internal static string Count(int n) => n < 5000 ? n.ToString(CultureInfo.CurrentCulture) : "5000+";

    /// <summary>Nagłówki kolumn do CSV i kopiowania wpisu.</summary>
    private static readonly string[] EventHeaders =
        [L.T("admin.audit.columns.when"), L.T("admin.audit.columns.user"), L.T("admin.audit.columns.event"), L.T("admin.audit.columns.element"), L.T("admin.audit.columns.details")];

    /// <summary>
    /// Same order as the four cells of a login row: time, user, result and source.
    /// </summary>
    private static readonly string[] LoginHeaders =
        [L.T("admin.audit.columns.when"), L.T("admin.audit.columns.user"), L.T("admin.audit.columns.result"), L.T("admin.audit.columns.source")];

    /// <summary>
    /// The first alternative matches four dot-separated groups of one to three digits. The second
    /// matches hex groups joined by colons, three to eight groups in all, without regard to case.
    /// </summary>
    private static readonly Regex IpPattern = new(
        @"\b(?:\d{1,3}\.){3}\d{1,3}\b|\b[0-9a-f]{1,4}(?::[0-9a-f]{0,4}){2,7}\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Quoting is left to `CsvText.Quoted`, and the same call is used for headers and cells.
    /// </summary>
    internal static string EscapeCsv(string value) => CsvText.Quoted(value, false);
}
