/*
 * Loads password ages and audit entries on a background task, then builds two read-only lists. The
 * age rows come sorted oldest first, each with an overdue flag and a tone. The usage rows cover
 * copy, reveal and password actions. Fill rebuilds the age rows, counts and empty-state texts from
 * the cached _rows, so toggling OnlyOld or changing the threshold never reads the store again. The
 * threshold is read from a stored setting at construction and written back when a new valid value
 * is committed. Preview supplies the rows directly and skips reading ages from the store, while
 * the usage list still loads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Administrácia → Audit hesiel: vek hesiel v databáze a ich použitie (kopírovanie, zobrazenie, zmeny)
/// podľa auditu – iba na čítanie.
/// </summary>
public sealed class PasswordAuditViewModel : AdminPageViewModel
{
    /// <summary>
    /// The same setting key is read in the constructor and written in CommitMaxAge.
    /// </summary>
    private const string MaxAgeSetting = "passwords.maxAgeDays";

    private readonly DatabaseSession _db;
    private readonly NodeTree _tree;
    /// <summary>
    /// Receives the PasswordAge of a row opened through OpenAgeCommand.
    /// </summary>
    private readonly System.Action<PasswordAge> _open;

    /// <summary>Prah „starého" – viac než šesť mesiacov bez zmeny hesla.</summary>
    private int _maxAge = 180;
    private string _maxAgeText;

    private bool _onlyOld = true;

    /// <summary>
    /// Fill reads only this cache, so filtering and threshold changes are done in memory.
    /// </summary>
    private List<PasswordAge> _rows = [];
    /// <summary>
    /// Makes OnLoaded start the load at most once per instance.
    /// </summary>
    private bool _loaded;
    private bool _previewMode;
    private bool _isBusy;

    private IReadOnlyList<AgeRow> _ageRows = System.Array.Empty<AgeRow>();
    private AgeRow _selectedAge;

    private IReadOnlyList<UsageRow> _usageRows = System.Array.Empty<UsageRow>();
    /// <summary>
    /// Separates "not loaded yet" from "loaded but empty" for IsUsageEmpty and UsageBadge.
    /// </summary>
    private bool _usageLoaded;

    private string _totalText = "";
    private string _oldText = "";
    /// <summary>
    /// Counts overdue rows among all rows, not just the filtered ones.
    /// </summary>
    private int _oldCount;

    private bool _agesEmpty;
    private string _agesEmptyTitle = RDPConnManager.Localization.L.T("admin.passwordAudit.empty.upToDate");
    private string _agesEmptyDescription = RDPConnManager.Localization.L.T("admin.passwordAudit.empty.upToDateInitial");
    private string _summaryText = RDPConnManager.Localization.L.T("admin.passwordAudit.summaryInitial");

    public InfoBarState Info { get; } = new();

    public PasswordAuditViewModel(DatabaseSession db, NodeTree tree, System.Action<PasswordAge> open)
    {
        _db = db;
        _tree = tree;
        _open = open;
        // A failed read returns null, and unparsable text or values below 7 keep the default 180.
        // Larger values are capped, so "5000" becomes 3650 and "3" leaves 180.
        if (int.TryParse(Try(() => db.Store.GetSetting(MaxAgeSetting)), out var saved) && saved >= 7)
        {
            _maxAge = System.Math.Min(saved, 3650);
        }

        _maxAgeText = _maxAge.ToString();
        OpenAgeCommand = new RelayCommand<AgeRow>(OpenAge);
    }

    /// <summary>Prah „starého" v dňoch (7–3650).</summary>
    public string MaxAgeText
    {
        get => _maxAgeText;
        set
        {
            // Null becomes empty text, which CommitMaxAge rejects by restoring the current
            // threshold.
            _maxAgeText = value ?? "";
            CommitMaxAge();
        }
    }

    /// <summary>Zobraziť iba staré heslá.</summary>
    public bool OnlyOld
    {
        get => _onlyOld;
        set
        {
            // Set returns true only on a real change, so the list is rebuilt only then.
            if (Set(ref _onlyOld, value))
            {
                Fill();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    public IReadOnlyList<AgeRow> AgeRows
    {
        get => _ageRows;
        private set => Set(ref _ageRows, value);
    }

    public AgeRow SelectedAge
    {
        get => _selectedAge;
        set => Set(ref _selectedAge, value);
    }

    public IReadOnlyList<UsageRow> UsageRows
    {
        get => _usageRows;
        private set => Set(ref _usageRows, value);
    }

    /// <summary>
    /// This is computed, so LoadAsync raises its change notification by hand.
    /// </summary>
    public bool IsUsageEmpty => _usageLoaded && _usageRows.Count == 0;

    public string UsageBadge => _usageLoaded && _usageRows.Count > 0 ? _usageRows.Count.ToString() : null;

    public string TotalText
    {
        get => _totalText;
        private set => Set(ref _totalText, value);
    }

    public string OldText
    {
        get => _oldText;
        private set => Set(ref _oldText, value);
    }

    public bool HasOld => _oldCount > 0;

    /// <summary>
    /// Počet STARÝCH hesiel – vo filtri alebo bez neho, nezávisle od voľby.
    /// </summary>
    public string AgesBadge => _oldCount > 0 ? _oldCount.ToString() : null;

    public bool IsAgesEmpty
    {
        get => _agesEmpty;
        private set => Set(ref _agesEmpty, value);
    }

    public string AgesEmptyTitle
    {
        get => _agesEmptyTitle;
        private set => Set(ref _agesEmptyTitle, value);
    }

    public string AgesEmptyDescription
    {
        get => _agesEmptyDescription;
        private set => Set(ref _agesEmptyDescription, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => Set(ref _summaryText, value);
    }

    public ICommand OpenAgeCommand { get; }

    public override void OnLoaded()
    {
        if (_loaded || _previewMode)
        {
            return;
        }

        _loaded = true;
        // The task is not awaited. Failures of the caught exception types appear in Info.
        _ = LoadAsync();
    }

    internal void Preview(List<PasswordAge> ages)
    {
        _previewMode = true;
        _ = LoadAsync();
        // LoadAsync has already captured preview mode, so it will not overwrite these rows. Its
        // IsBusy flag also holds back the empty state until it finishes.
        _rows = ages;
        Fill();
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Copies the flag before the background lambda so the task sees a fixed value.
            var preview = _previewMode;
            // Both store reads run together off the calling thread, and their results come back as
            // one tuple.
            var load = await Task.Run(() => (ages: preview ? new List<PasswordAge>() : _db.Store.GetPasswordAges(), audit: _db.Store.GetAudit(5000)));
            var ages = load.ages;
            var changes = load.audit;
            if (!preview)
            {
                _rows = ages;
            }

            // Fills the age list as soon as ages arrive, before the usage rows are built.
            Fill();

            var usage = new List<UsageRow>();
            // Only these five actions count. "password.change" has no arm of its own and falls to
            // the account-password label.
            foreach (var entry in changes.Where(a => a.Action is "secret.copy" or "secret.reveal" or "password.copy" or "password.change" or "credential.password"))
            {
                var what = entry.Action switch
                {
                    "secret.copy" => L.T("admin.passwordAudit.usage.secretCopy"),
                    "secret.reveal" => L.T("admin.passwordAudit.usage.secretReveal"),
                    "password.copy" => L.T("admin.passwordAudit.usage.passwordCopy"),
                    "credential.password" => L.T("admin.passwordAudit.usage.credentialPassword"),
                    _ => L.T("admin.passwordAudit.usage.accountPassword"),
                };
                // Details text wins. Otherwise the node's tree path is used if its id still
                // resolves, and otherwise the element is empty.
                var node = entry.Details ?? (entry.NodeId is null ? "" : _tree.Get(entry.NodeId) is { } n ? _tree.PathOf(n) : "");
                usage.Add(new UsageRow(AdminUi.Local(entry.At, "yyyy-MM-dd HH:mm"), entry.UserLogin ?? "", what, node));
            }

            UsageRows = usage;
            _usageLoaded = true;
            // Both properties are computed from _usageRows and _usageLoaded, so they need explicit
            // notification.
            OnPropertyChanged(nameof(IsUsageEmpty));
            OnPropertyChanged(nameof(UsageBadge));
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.UnauthorizedAccessException
            or System.Data.Common.DbException or System.Net.Http.HttpRequestException)
        {
            // Only these exception types are caught, and the exception message is shown as detail.
            Info.Show(Controls.InfoBarSeverity.Error, L.T("admin.passwordAudit.loadFailed"), ex.Message);
        }
        finally
        {
            IsBusy = false;
            // Runs after IsBusy is cleared so IsAgesEmpty can turn true, even when loading failed.
            Fill();
        }
    }

    private void Fill()
    {
        var max = _maxAge;
        var shown = new List<AgeRow>();
        var old = 0;
        // An unknown age sorts as int.MaxValue, so entries with no known change come first, then
        // the oldest.
        foreach (var r in _rows.OrderByDescending(r => r.AgeDays ?? int.MaxValue))
        {
            var age = r.AgeDays;
            // A row's own limit overrides the global threshold when setting the tone.
            var size = r.MaxAgeDays ?? max;
            // Without its own limit, a row is overdue if its age is unknown or at least the
            // threshold; with 180, an age of 180 is overdue. With its own limit, the stored
            // Overdue flag decides.
            var overdue = r.MaxAgeDays is null
                ? age is null || age >= max
                : r.Overdue;
            if (overdue)
            {
                // The count is taken before the OnlyOld filter, so the badge does not depend on
                // it.
                old++;
            }

            if (OnlyOld && !overdue)
            {
                continue;
            }

            var isNode = string.Equals(r.EntityType, "node", System.StringComparison.Ordinal);
            var isCred = string.Equals(r.EntityType, "credential", System.StringComparison.Ordinal);
            // Only node entities are looked up. A node id missing from the tree falls through to
            // the generic entry kind and an empty location.
            var node = isNode ? _tree.Get(r.EntityId) : null;
            var kind = node is not null
                ? (node.IsClient ? L.T("admin.passwordAudit.kind.client") : node.IsFolder ? L.T("admin.passwordAudit.kind.folder") : L.T("admin.passwordAudit.kind.connection"))
                : isCred ? L.T("admin.passwordAudit.kind.credential") : L.T("admin.passwordAudit.kind.entry");
            // Kredenciála patrí registrovanému klientovi – zobrazí sa jeho meno, inak „globálne".
            var where = node is not null
                ? _tree.PathOf(node)
                : isCred
                    ? (r.ClientId is { } cli && _tree.Get(cli) is { } owner ? owner.Name : L.T("admin.passwordAudit.kind.global"))
                    : (r.ClientId is { } cid && _tree.Get(cid) is { } client ? client.Name : "");
            // An approximate change date gets a "≤ " prefix.
            var when = r.ChangedLocal is { } c ? (r.Approximate ? "≤ " : "") + c.ToString("yyyy-MM-dd") : L.T("admin.passwordAudit.changedUnknown");
            // Tone: unknown age gives Warning, overdue gives Error, and an age of at least three
            // quarters of the limit gives Warning. Integer math with a limit of 180 gives 135, so
            // 135 is Warning and 134 is Success.
            shown.Add(new AgeRow
            {
                Age = r,
                Kind = kind,
                Where = where,
                Changed = when,
                DaysTone = age is null
                    ? Tone.Warning
                    : overdue ? Tone.Error : age >= size * 3 / 4 ? Tone.Warning : Tone.Success,
            });
        }

        AgeRows = shown;
        TotalText = L.F("admin.passwordAudit.total", ("count", _rows.Count));
        OldText = L.F("admin.passwordAudit.old", ("count", old));
        _oldCount = old;
        OnPropertyChanged(nameof(HasOld));
        OnPropertyChanged(nameof(AgesBadge));
        // The empty state is held back while busy so it doesn't flash during loading.
        IsAgesEmpty = shown.Count == 0 && !_isBusy;
        (AgesEmptyTitle, AgesEmptyDescription) = _rows.Count > 0
            ? (L.T("admin.passwordAudit.empty.upToDate"),
                L.N("admin.passwordAudit.empty.upToDateDescription", max))
            : (L.T("admin.passwordAudit.empty.noneTitle"),
                L.T("admin.passwordAudit.empty.noneDescription"));
        SummaryText = L.N("admin.passwordAudit.summary", max);
    }

    /// <summary>
    /// Turns the two listed exception types into a null result. Other exceptions still propagate.
    /// </summary>
    private static string Try(System.Func<string> read)
    {
        try
        {
            return read();
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException or System.UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void CommitMaxAge()
    {
        // Non-numeric text keeps the current threshold, and numbers are clamped, so "3" becomes 7.
        var parsed = int.TryParse(_maxAgeText.Trim(), out var v) ? System.Math.Clamp(v, 7, 3650) : _maxAge;
        _maxAgeText = parsed.ToString();
        OnPropertyChanged(nameof(MaxAgeText)); // premaľ aj neplatný zápis
        // An unchanged value causes neither a refill nor a settings write.
        if (parsed == _maxAge)
        {
            return;
        }

        _maxAge = parsed;
        Fill();

        // The write comes after Fill, and a caught failure is ignored. The new threshold then
        // applies to this instance without being persisted.
        Try(() =>
        {
            _db.Store.SetSetting(MaxAgeSetting, parsed.ToString());
            return "";
        });
    }

    private void OpenAge(AgeRow row)
    {
        _open(row.Age);
        // Closes the page only when IsEmbedded is false.
        if (!IsEmbedded)
        {
            RequestClose(null);
        }
    }

    /// <summary>
    /// Display row for one password age. Title and Days are read from Age each time.
    /// </summary>
    public sealed class AgeRow : ToneRow
    {
        public required PasswordAge Age { get; init; }
        public string Title => Age.Title;
        public string Days => Age.AgeDays is { } d ? L.N("admin.passwordAudit.days", d) : L.T("admin.passwordAudit.daysUnknown");
        public string Kind { get; init; } = "";
        public string Where { get; init; } = "";
        public string Changed { get; init; } = "";
        public Tone DaysTone { get; init; }
    }

    /// <summary>
    /// One audit entry shown as preformatted texts.
    /// </summary>
    public sealed record UsageRow(string When, string Who, string What, string Element);
}
