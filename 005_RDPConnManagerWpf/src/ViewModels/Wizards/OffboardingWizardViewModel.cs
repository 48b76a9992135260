/*
 * Drives a three-step wizard that disables a chosen user account and then optionally removes their
 * access, revokes grants, ends sessions and lists passwords they saw for rotation. Choosing a
 * person and leaving the first step triggers Read on a worker thread. Read fills an
 * AccessSnapshot, which then feeds the access rows, the summary flags and the secret list built by
 * BuildSecrets. Nothing is written until CreateAsync copies the current choices into locals and
 * runs Apply off the UI thread. Apply disables the account first and stops if that fails, then
 * runs each optional action independently and records it as done or as a problem.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Wizards;

/// <summary>
/// Offboarding użytkownika: wyłączenie konta i wybór ewentualnych działań. Wszystko dzieje się
/// dopiero w <see cref="CreateAsync"/>.
/// </summary>
public sealed class OffboardingWizardViewModel : WizardViewModel
{
    /// <summary>Okres, z którego brane są zdarzenia haseł.</summary>
    public sealed record PeriodChoice(int? Days, string Name);

    /// <summary>Migawka dostępu osoby — wejście <see cref="Apply"/>, czytana poza UI thread.</summary>
    public sealed class AccessSnapshot
    {
        /// <summary>
        /// False when the store threw a store error on GetGroups, so Apply knows not to touch group
        /// membership at all.
        /// </summary>
        public bool GroupsSupported { get; init; }
        public List<AccessGroup> Groups { get; init; } = [];
        public List<string> NodeIds { get; init; } = [];
        public List<TunnelDefinition> Tunnels { get; init; } = [];
        public List<Team> Teams { get; init; } = [];
        public List<AccessGrant> Grants { get; init; } = [];
        public List<SessionInfo> Sessions { get; init; } = [];
        /// <summary>Zdarzenia haseł tej osoby z okna — kandydaci do rotacji.</summary>
        public List<AuditEntry> SecretEvents { get; init; } = [];
    }

    /// <summary>Zdarzenia ewidencji, których <c>Details</c> niesie hasło.</summary>
    public static readonly IReadOnlySet<string> SecretActions = new HashSet<string>(StringComparer.Ordinal)
    {
        "secret.reveal", "secret.copy", "password.copy",
    };

    /// <summary>
    /// Gives access to the database session, the connection tree and feature opening used across
    /// the steps.
    /// </summary>
    private readonly IMainHost _host;
    private readonly bool _api;
    /// <summary>
    /// Active admins counted once in the constructor; ValidateStep uses it to block disabling the
    /// last one.
    /// </summary>
    private readonly int _activeAdmins;
    private PickItem? _person;
    private string _personQuery = "";
    /// <summary>
    /// Id of the user the current _snapshot was read for; null until the first read, so leaving the
    /// person step again without changing the person skips a reload.
    /// </summary>
    private string? _snapshotFor;
    private AccessSnapshot _snapshot = new();
    private bool _removeAccess = true;
    private bool _revokeGrants = true;
    private bool _endSessions = true;
    /// <summary>
    /// Starts as the 365-day choice set in the constructor; changing it rebuilds the secret list.
    /// </summary>
    private PeriodChoice _period;

    public IReadOnlyList<SummaryRow> AccessRows { get; private set; } = [];

    public OffboardingWizardViewModel(IMainHost host, string? userId = null)
    {
        _host = host;
        // True only when the store is the API-backed one.
        _api = host.Db.Store is Data.Api.ApiConnectionStore;

        var users = new List<AppUser>();
        // A store error leaves the list empty, giving no selectable people and zero active admins
        // instead of a crash.
        try { users = host.Db.Store.GetUsers(); } catch (Exception ex) when (ClientWizardViewModel.IsStoreError(ex)) { }
        _activeAdmins = users.Count(u => u.IsActive && u.Role == UserRole.Admin);
        // The signed-in user is left out, so nobody can offboard themselves; the list is sorted by
        // display name, or by login when there is none, ignoring case.
        People = new ObservableCollection<PickItem>(users
            .Where(u => u.IsActive && u.Id != host.Db.User?.Id)
            .OrderBy(u => u.DisplayName ?? u.Login, StringComparer.CurrentCultureIgnoreCase)
            .Select(u => new PickItem(u.Id, u.DisplayName ?? u.Login, PersonDetail(u), RoleGlyph(u.Role), u)));
        // Preselects the person passed in by the caller; if the id is null or not among active
        // users, no one is selected.
        _person = People.FirstOrDefault(p => p.Id == userId);

        Periods = [new(90, L.T("wizards.offboard.period90")), new(365, L.T("wizards.offboard.period365")),
                   new(null, L.T("wizards.offboard.periodAll"))];
        _period = Periods[1];

        InitSteps(
        [
            new WizardStep("person", L.T("wizards.offboard.stepPerson"), L.T("wizards.offboard.stepPersonText"), "\uE77B")
            { TemplateKey = "offboard.person" },
            new WizardStep("access", L.T("wizards.offboard.stepAccess"), L.T("wizards.offboard.stepAccessText"), "\uE72E")
            { TemplateKey = "offboard.access" },
            new WizardStep("secrets", L.T("wizards.offboard.stepSecrets"), L.T("wizards.offboard.stepSecretsText"), "\uE8D7")
            { TemplateKey = "offboard.secrets" },
        ]);
    }

    /// <summary>
    /// Admin and Editor get their own glyph; every other role shares the glyph used by the person
    /// step.
    /// </summary>
    private static string RoleGlyph(UserRole role) => role switch
    {
        UserRole.Admin => "\uE7EF",
        UserRole.Editor => "\uE70F",
        _ => "\uE77B",
    };

    private static string PersonDetail(AppUser user)
    {
        var role = user.Role switch
        {
            UserRole.Admin => L.T("wizards.user.roleAdmin"),
            UserRole.Editor => L.T("wizards.user.roleEditor"),
            _ => L.T("wizards.user.roleUser"),
        };
        // The login is added only when a display name exists, because otherwise the login is
        // already the item title; e.g. a display name plus an Editor role gives "login  ·
        // Editor".
        return (user.DisplayName is null ? "" : user.Login + "  ·  ") + role;
    }

    public override string WizardTitle => L.T("wizards.offboard.title");
    public override string WizardGlyph => "\uE8F8";
    public override string CreateText => L.T("wizards.offboard.create");
    /// <summary>
    /// Only a selected person is required to run; the other steps have usable defaults.
    /// </summary>
    public override bool HasInput => _person is not null;

    /// <summary>Konto wyłączone w <see cref="CreateAsync"/> — komunikat po nim.</summary>
    public AppUser? Disabled { get; private set; }

    // Krok 1 — osoba

    public ObservableCollection<PickItem> People { get; }
    public bool HasPeople => People.Count > 0;

    public PickItem? Person
    {
        get => _person;
        set
        {
            // Set returns false when the value is unchanged, so the error is cleared only on an
            // actual change.
            if (!Set(ref _person, value)) return;
            Errors.Clear(nameof(Person));
        }
    }

    private AppUser? SelectedUser => _person?.Tag as AppUser;

    public string PersonQuery
    {
        get => _personQuery;
        set
        {
            // Null is stored as an empty string, and each item filters itself against the text.
            if (!Set(ref _personQuery, value ?? "")) return;
            foreach (var p in People) p.ApplyFilter(_personQuery);
        }
    }

    // Krok 2 — dostęp

    public bool HasAccessRows => AccessRows.Count > 0;

    public bool RemoveAccess { get => _removeAccess; set => Set(ref _removeAccess, value); }
    public bool RevokeGrants { get => _revokeGrants; set => Set(ref _revokeGrants, value); }
    public bool EndSessions { get => _endSessions; set => Set(ref _endSessions, value); }

    public bool HasGrants => ActiveGrants.Count > 0;
    public bool HasSessions => _snapshot.Sessions.Count > 0;

    /// <summary>
    /// Only Pending and Approved grants count as revocable; HasGrants, the access rows and
    /// CreateAsync all read this same filter.
    /// </summary>
    private List<AccessGrant> ActiveGrants => _snapshot.Grants
        .Where(g => g.Status is AccessGrantStatus.Pending or AccessGrantStatus.Approved).ToList();

    /// <summary>
    /// Lists at most five distinct host names, while the count covers every open session.
    /// </summary>
    public string SessionsText => L.F("wizards.offboard.sessionsOpen",
        ("count", _snapshot.Sessions.Count),
        ("hosts", string.Join(", ", _snapshot.Sessions.Select(s => s.NodeName).Distinct().Take(5))));

    internal static T ReadSafe<T>(Func<T> read, T empty)
    {
        // Only exceptions that IsStoreError accepts become the empty value; any other exception
        // still propagates.
        try { return read(); } catch (Exception ex) when (ClientWizardViewModel.IsStoreError(ex)) { return empty; }
    }

    private static void AddGroup(string label, IEnumerable<string> names, ref List<SummaryRow> rows)
    {
        // Blank names are dropped, and no row is added when nothing remains, so empty sections
        // never appear.
        var list = names.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        if (list.Count > 0) rows.Add(new SummaryRow(label, string.Join(", ", list)));
    }

    // Krok 3 — hasła i rotacja

    public IReadOnlyList<PeriodChoice> Periods { get; }
    /// <summary>
    /// A null choice falls back to the 365-day period, and the list is rebuilt only when the value
    /// actually changes.
    /// </summary>
    public PeriodChoice Period { get => _period; set { if (Set(ref _period, value ?? Periods[1])) BuildSecrets(); } }

    public ObservableCollection<PickItem> Secrets { get; } = new();
    public bool HasSecrets => Secrets.Count > 0;
    public string SecretsSummary => L.F("wizards.offboard.secretsSummary",
        ("checked", Secrets.Count(s => s.IsChecked)), ("total", Secrets.Count));

    private void BuildSecrets()
    {
        var days = _period.Days;
        // With no day limit, MinValue lets every event pass the date filter.
        var since = days is int d ? DateTime.UtcNow.AddDays(-d) : DateTime.MinValue;
        // Remembers ids the user had unchecked, so after a rebuild those groups stay unchecked
        // while newly appearing groups start checked.
        var checkedIds = Secrets.Where(s => !s.IsChecked).Select(s => s.Id).ToHashSet();
        Secrets.Clear();

        // Events whose time does not parse are always kept. One item is produced per node and
        // details pair, and the items are ordered by the greatest time text in each group.
        foreach (var group in _snapshot.SecretEvents
                     .Where(e => ParseUtc(e.At) is not { } at || at >= since)
                     .GroupBy(e => e.NodeId + "|" + e.Details)
                     .OrderByDescending(g => g.Max(e => e.At)))
        {
            var first = group.First();
            // The title prefers the trimmed details text, then the node's tree path, then a
            // generic unknown label when the node is not in the tree.
            string title = string.IsNullOrWhiteSpace(first.Details)
                ? (_host.Tree.Get(first.NodeId ?? "") is { } node ? _host.Tree.PathOf(node) : L.T("wizards.offboard.unknownItem"))
                : first.Details.Trim();
            // A parseable time is shown in local short format; otherwise the raw text of the
            // latest time is shown.
            string last = ParseUtc(group.Max(e => e.At)) is { } ts ? ts.ToLocalTime().ToString("g") : group.Max(e => e.At) ?? "";
            string kinds = string.Join(", ", group.Select(e => e.Action).Distinct().Select(ActionName));
            var detail = L.F("wizards.offboard.secretDetail",
                ("kinds", kinds), ("count", group.Count()), ("last", last));

            // The group key becomes the item id, and the group's events ride along as the tag.
            var item = new PickItem(group.Key, title, detail, "\uE8D7", group.ToList()) { IsChecked = !checkedIds.Contains(group.Key) };
            // Keeps the checked/total summary current as the user ticks items.
            item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PickItem.IsChecked)) OnPropertyChanged(nameof(SecretsSummary)); };
            Secrets.Add(item);
        }
        OnPropertyChanged(nameof(HasSecrets));
        OnPropertyChanged(nameof(SecretsSummary));
    }

    /// <summary>
    /// Every action other than reveal, including both copy actions in SecretActions, is labelled as
    /// a copy.
    /// </summary>
    private static string ActionName(string action) => action switch
    {
        "secret.reveal" => L.T("wizards.offboard.kindReveal"),
        _ => L.T("wizards.offboard.kindCopy"),
    };

    /// <summary>
    /// Text without a zone is read as UTC and normalised to UTC; invariant culture keeps parsing
    /// independent of the UI language.
    /// </summary>
    private static DateTime? ParseUtc(string? text) => DateTime.TryParse(
        text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt)
        ? dt : null;

    /// <summary>Lista haseł do zmiany, do schowka na ekranie końcowym.</summary>
    public string RotationList() => string.Join(Environment.NewLine,
        Secrets.Where(s => s.IsChecked).Select(s => "• " + s.Title));

    /// <summary>
    /// Only the person step has rules. An admin can be offboarded only when at least two active
    /// admins exist; with one active admin the step is blocked.
    /// </summary>
    protected override bool ValidateStep(WizardStep step)
    {
        if (step.Id != "person") return true;
        var user = SelectedUser;
        if (user is null) return Errors.Set(nameof(Person), L.T("wizards.offboard.personRequired"));
        if (user.Role == UserRole.Admin && _activeAdmins <= 1) return Errors.Set(nameof(Person), L.T("wizards.offboard.lastAdmin"));
        return Errors.Set(nameof(Person), null);
    }

    /// <summary>
    /// Always lets navigation continue; it just reloads the snapshot when leaving the person step
    /// with a person different from the last read.
    /// </summary>
    protected override async Task<bool> LeaveStepAsync(WizardStep step)
    {
        if (step.Id != "person" || SelectedUser is not { } user || _snapshotFor == user.Id) return true;
        var store = _host.Db.Store;
        // The store is captured before the worker thread starts, so the background read never
        // touches view-model state.
        _snapshot = await Task.Run(() => Read(store, user));
        _snapshotFor = user.Id;
        AccessRows = BuildAccessRows();
        OnPropertyChanged(nameof(AccessRows));
        OnPropertyChanged(nameof(HasAccessRows));
        OnPropertyChanged(nameof(HasGrants));
        OnPropertyChanged(nameof(HasSessions));
        OnPropertyChanged(nameof(SessionsText));
        // Rebuilding secrets here also applies the current period to the new snapshot.
        BuildSecrets();
        return true;
    }

    /// <summary>Odczyt poza UI thread; sekcja, której magazyn nie obsłuży, zostaje pusta.</summary>
    public static AccessSnapshot Read(IConnectionStore store, AppUser user)
    {
        // ReadSafe returns null for groups on a store error, which marks groups as unsupported
        // rather than just empty.
        bool groupsSupported = true;
        var groups = ReadSafe(() => store.GetGroups().Where(g => g.UserIds.Contains(user.Id)).ToList(), null!);
        if (groups is null) { groupsSupported = false; groups = []; }

        return new AccessSnapshot
        {
            GroupsSupported = groupsSupported,
            Groups = groups,
            NodeIds = ReadSafe(() => store.GetUserNodes(user.Id).ToList(), []),
            Tunnels = store is Data.Api.ApiConnectionStore tunneling
                ? ReadSafe(() => tunneling.GetTunnels().Select(t => t.Tunnel).Where(t => t.ControlUserIds?.Contains(user.Id) == true).ToList(), [])
                : [],
            Teams = store is Data.Api.ApiConnectionStore teaming
                ? ReadSafe(() => teaming.GetTeams().Where(t => t.Includes(user.Id)).ToList(), [])
                : [],
            Grants = store is Data.Api.ApiConnectionStore granting
                ? ReadSafe(() => granting.GetAccessGrants().Where(g => g.UserId == user.Id).ToList(), [])
                : [],
            Sessions = ReadSafe(() => store.GetActiveSessions().Where(s => string.Equals(
                s.UserLogin, user.Login, StringComparison.OrdinalIgnoreCase)).ToList(), []),
            SecretEvents = ReadSafe(() =>
            {
                // The audit query is narrowed by login text and capped at 5000 entries, then
                // filtered to the secret actions and an exact case-insensitive login match.
                var entries = store.QueryAudit(new AuditQuery { Kind = "events", Text = user.Login, Top = 5000 });
                return entries.Where(e => SecretActions.Contains(e.Action)
                    && string.Equals(e.UserLogin, user.Login, StringComparison.OrdinalIgnoreCase)).ToList();
            }, []),
        };
    }

    private IReadOnlyList<SummaryRow> BuildAccessRows()
    {
        var rows = new List<SummaryRow>();
        // Admins get an extra row first, since their role grants access beyond the listed items.
        if (SelectedUser is { Role: UserRole.Admin } selected)
            rows.Add(new SummaryRow(L.T("wizards.user.role"), L.T("wizards.offboard.adminAll")));
        AddGroup(L.T("wizards.user.groups"), _snapshot.Groups.Select(g => g.Name), ref rows);
        // Node ids missing from the tree or not resolving to a ConnectionNode are skipped; the
        // rest are shown as sorted tree paths.
        AddGroup(L.T("wizards.user.hostsAndClients"),
            _snapshot.NodeIds.Select(_host.Tree.Get).OfType<ConnectionNode>().Select(_host.Tree.PathOf)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase), ref rows);
        AddGroup(L.T("wizards.user.tunnels"), _snapshot.Tunnels.Select(t => t.Name), ref rows);
        AddGroup(L.T("wizards.user.teams"), _snapshot.Teams.Select(t => t.Name), ref rows);
        AddGroup(L.T("wizards.offboard.grants"), ActiveGrants.Select(g => g.NodeName), ref rows);
        AddGroup(L.T("wizards.offboard.sessions"), _snapshot.Sessions.Select(s => s.NodeName).Distinct(), ref rows);
        return rows;
    }

    protected override IEnumerable<SummarySection> BuildSummary()
    {
        var user = SelectedUser;
        yield return new SummarySection(Step("person"), new[]
        {
            new SummaryRow(L.T("wizards.user.login"), user?.Login ?? "", true),
            new SummaryRow(L.T("wizards.offboard.account"), L.T("wizards.offboard.accountDisabled")),
        });
        // Grant and session rows appear only when there is something to revoke or end, mirroring
        // the flags CreateAsync applies.
        var actions = new List<SummaryRow> { new(L.T("wizards.offboard.removeAccess"), L.T(_removeAccess ? "common.yes" : "common.no")) };
        if (HasGrants) actions.Add(new SummaryRow(L.T("wizards.offboard.revokeGrants"), L.T(_revokeGrants ? "common.yes" : "common.no")));
        if (HasSessions) actions.Add(new SummaryRow(L.T("wizards.offboard.endSessions"), L.T(_endSessions ? "common.yes" : "common.no")));
        yield return new SummarySection(Step("access"), actions);
        yield return new SummarySection(Step("secrets"), new[]
        {
            new SummaryRow(L.T("wizards.offboard.stepSecrets"),
                Secrets.Any(s => s.IsChecked) ? string.Join("\n", Secrets.Where(s => s.IsChecked).Select(s => s.Title))
                                              : L.T("wizards.offboard.noSecrets")),
        });
    }

    protected override async Task<bool> CreateAsync()
    {
        // Returns false with no person, which leaves the wizard open.
        if (SelectedUser is not { } chosen) return false;
        var db = _host.Db;
        // Choices are copied to locals so Apply on the worker thread sees a fixed set of values
        // even if the UI changes meanwhile.
        var snapshot = _snapshot;
        bool removeAccess = _removeAccess;
        // Grants are sent only when revocation is on and active ones exist; otherwise an empty
        // list makes Apply skip the step.
        var grants = _revokeGrants && HasGrants ? ActiveGrants : [];
        bool endSessions = _endSessions && HasSessions;
        int rotation = Secrets.Count(s => s.IsChecked);

        var (user, problems, done) = await Task.Run(() => Apply(db, chosen, snapshot, removeAccess, grants, endSessions));
        // A null user means disabling failed and nothing else was attempted, so only the error is
        // shown.
        if (user is null)
        {
            Info.Show(InfoBarSeverity.Error, L.T("wizards.shell.failed"), string.Join("\n", problems));
            return false;
        }

        Disabled = user;
        SuccessTitle = L.F("wizards.offboard.done", ("name", user.DisplayName ?? user.Login));
        // Partial failures still count as success: the done list is shown, with the problems
        // appended below.
        SuccessText = L.F("wizards.offboard.doneText",
            ("done", string.Join(", ", done)), ("count", rotation))
            + (problems.Count > 0 ? "\n\n" + L.T("wizards.client.extrasFailed") + "\n" + string.Join("\n", problems) : "");
        if (rotation > 0)
        {
            // The rotation list is captured now, so the copy action copies the selection as it was
            // at finish time.
            var list = RotationList();
            SuccessActions.Add(StayAction("copy", L.T("wizards.offboard.nextCopy"), L.T("wizards.offboard.nextCopyText"), "\uE8C8",
                () => SecretClipboard.SetText(list), primary: true));
        }
        // The audit action becomes primary only when there is nothing to copy.
        SuccessActions.Add(CloseAction("audit", L.T("wizards.offboard.nextAudit"), L.T("wizards.offboard.nextAuditText"), "\uE72E",
            () => Features.Open("admin.password-audit", new FeatureContext(_host, null, null, null)), primary: rotation == 0));
        SuccessActions.Add(CloseAction("users", L.T("wizards.user.nextUsers"), L.T("wizards.offboard.nextUsersText"), "\uE716",
            () => Features.Open("admin.users", new FeatureContext(_host, null, null, null))));
        return true;
    }

    /// <summary>Działania na magazynie poza UI thread. Wyłączenie konta idzie najpierw —
    /// jeżeli się nie uda, nie ruszamy dalej i zostawiamy wszystko bez zmian.</summary>
    public static (AppUser? User, List<string> Problems, List<string> Done) Apply(
        DatabaseSession db, AppUser chosen, AccessSnapshot snapshot, bool removeAccess,
        IReadOnlyList<AccessGrant> grants, bool endSessions)
    {
        var store = db.Store;
        var problems = new List<string>();
        var done = new List<string>();
        AppUser user;
        try
        {
            // The user is reloaded by login so the latest stored record is saved; the snapshot
            // copy is used if the lookup finds nothing.
            user = store.FindUser(chosen.Login) ?? chosen;
            user.IsActive = false;
            store.SaveUser(user);
            done.Add(L.T("wizards.offboard.doneDisabled"));
        }
        catch (Exception ex) when (ClientWizardViewModel.IsStoreError(ex))
        {
            problems.Add(ex.Message);
            return (null, problems, done);
        }

        // Runs one optional action and records its text as done on success, or as a problem with
        // the message on a store error, so one failure does not stop the rest.
        void Try(string doneText, Action action)
        {
            try { action(); done.Add(doneText); }
            catch (Exception ex) when (ClientWizardViewModel.IsStoreError(ex)) { problems.Add(doneText + ": " + ex.Message); }
        }

        if (removeAccess)
        {
            // Groups are cleared only when the store supported them and the person was in at least
            // one.
            if (snapshot.GroupsSupported && snapshot.Groups.Count > 0)
                Try(L.T("wizards.offboard.doneGroups"), () => store.SetUserGroups(user.Id, Array.Empty<string>()));
            if (snapshot.NodeIds.Count > 0)
                Try(L.T("wizards.offboard.doneNodes"), () => store.SetUserNodes(user.Id, Array.Empty<string>()));
            // Tunnels and teams exist only on the API store, matching how Read filled them.
            if (store is Data.Api.ApiConnectionStore tunnels)
            {
                if (snapshot.Tunnels.Count > 0)
                    Try(L.T("wizards.offboard.doneTunnels"), () => tunnels.SetUserTunnels(user.Id, Array.Empty<string>()));
                if (snapshot.Teams.Count > 0)
                    Try(L.T("wizards.offboard.doneTeams"), () =>
                    {
                        // Teams are read fresh from the store rather than from the snapshot. The
                        // person is removed as a member and as manager before each team is saved.
                        foreach (var team in tunnels.GetTeams().Where(t => t.Includes(user.Id)))
                        {
                            team.MemberIds.RemoveAll(id => id == user.Id);
                            if (team.ManagerUserId == user.Id) team.ManagerUserId = null;
                            tunnels.SaveTeam(team);
                        }
                    });
            }
        }
        if (grants.Count > 0 && store is Data.Api.ApiConnectionStore granting)
            Try(L.T("wizards.offboard.doneGrants"), () =>
            {
                // Grants are revoked one at a time; a failure stops the remaining ones, and the
                // whole step is reported as a single problem.
                foreach (var g in grants) granting.RevokeAccessGrant(g.Id);
            });
        if (endSessions && snapshot.Sessions.Count > 0)
            Try(L.T("wizards.offboard.doneSessions"), () =>
            {
                foreach (var s in snapshot.Sessions) store.EndSession(s.Id);
            });

        // The audit line counts distinct node and details pairs across all snapshot secret events,
        // independent of the chosen period and of what the user ticked.
        db.Audit("user.offboard", null, $"{user.Login}: konto wyłączone, {string.Join(", ", done)}, "
            + $"haseł do zmiany={snapshot.SecretEvents.Select(e => (e.NodeId, e.Details)).Distinct().Count()}"
            + (problems.Count > 0 ? $", błędy={problems.Count}" : "") + ", kreator");
        return (user, problems, done);
    }
}
