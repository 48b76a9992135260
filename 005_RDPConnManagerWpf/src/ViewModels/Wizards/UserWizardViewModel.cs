/*
 * Drives a three-step wizard (account, access, security) that creates one user in the host's
 * store. The constructor loads groups, tunnels, positions and teams, treating listed failures as
 * "not available", and hooks each pick item's IsChecked change so the access summary and tunnel
 * warning are raised again. Steps are validated locally, the login is checked for uniqueness on
 * leaving the account step, and CreateAsync does all store writes inside Task.Run using values
 * copied from the view model beforehand. Options tied to _api (TOTP, security key, client network,
 * calls) are only kept when the store is an ApiConnectionStore. ResetForAnother clears the form so
 * another user can be created.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Security;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Admin;

namespace RDPConnManager.Wpf.ViewModels.Wizards;

/// <summary>Kreator nowego użytkownika.</summary>
public sealed class UserWizardViewModel : WizardViewModel
{
    /// <summary>
    /// Supplies the store, connection tree and API info that the rest of the class reads.
    /// </summary>
    private readonly IMainHost _host;
    /// <summary>
    /// True only when the store is an ApiConnectionStore; fixed for the wizard's lifetime and used
    /// to gate every server-side option, both in setters and again in BuildUser.
    /// </summary>
    private readonly bool _api;
    /// <summary>
    /// Set only after GetGroups succeeds; when false, CreateAsync skips SetUserGroups and the audit
    /// text leaves out groups.
    /// </summary>
    private readonly bool _groupsSupported;

    /// <summary>Role do wyboru.</summary>
    public IReadOnlyList<RoleCard> Roles { get; }

    public UserWizardViewModel(IMainHost host)
    {
        _host = host;
        // RequireTotp starts checked for API stores and unchecked otherwise; it is written to the
        // field directly, so the setter's _api gate is not needed here.
        _api = host.Db.Store is ApiConnectionStore;
        _requireTotp = _api;

        Roles =
        [
            new(UserRole.User, L.T("wizards.user.roleUser"), L.T("wizards.user.roleUserText"), "\uE77B"),
            new(UserRole.Editor, L.T("wizards.user.roleEditor"), L.T("wizards.user.roleEditorText"), "\uE70F"),
            new(UserRole.Admin, L.T("wizards.user.roleAdmin"), L.T("wizards.user.roleAdminText"), "\uE7EF")
        ];

        List<AccessGroup> groups;
        // Only the three listed exception types are swallowed, leaving an empty list with
        // _groupsSupported false; any other exception escapes the constructor.
        try { groups = [..host.Db.Store.GetGroups()]; _groupsSupported = true; }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.Data.Common.DbException)
        { groups = []; }
        // The AccessGroup is kept in Tag so CheckedGroups and GrantedNodes can cast it back
        // without a second lookup.
        Groups = new ObservableCollection<PickItem>(
            groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                  .Select(g => new PickItem(g.Id,
                      g.Name, L.N("admin.users.groups.items", g.NodeIds.Count) + " · " + L.N("admin.users.groups.people", g.UserIds.Count),
                      "\uE716", g)));
        AccessTree.Build(host.Tree);
        // Changes to explicit points in the tree refresh the same derived properties as group and
        // tunnel checks.
        AccessTree.Changed += (_, _) => AccessChanged();

        List<TunnelStatus> tunnels = [];
        if (host.Db.Store is ApiConnectionStore tunnelApi)
        {
            // Tunnels are read only from API stores; a failure of the listed types leaves the
            // tunnel list empty, which hides it through TunnelsVisible.
            try { tunnels = tunnelApi.GetTunnels(); } catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException) { /* stare serwery nie mają tuneli */ }
        }
        Tunnels = new ObservableCollection<PickItem>(
            tunnels.Select(t => t.Tunnel)
                   .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                   .Select(t =>
                   {
                       // When the tunnel's node is not in the local tree, the subtitle has no path
                       // prefix.
                       ConnectionNode? node = host.Tree.Get(t.NodeId);
                       return new PickItem(t.Id, t.Name, (node is not null ? host.Tree.PathOf(node) + "  ·  " : "") + TunnelPresets.DisplayName(t),
                           "\uE774", t);
                   }));

        foreach (PickItem g in Groups)
        {
            // Each check or uncheck of a group recomputes the covered set from all checked groups,
            // not just this one, so unchecking removes only what no other checked group still
            // covers.
            g.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(PickItem.IsChecked)) return;
                AccessTree.SetCovered(CheckedGroups());
                AccessChanged();
            };
        }
        foreach (PickItem tunnel in Tunnels)
            tunnel.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PickItem.IsChecked)) AccessChanged(); };

        // „Bez stanowiska" zawsze na początku — to domyślny wybór, nie błąd.
        List<PositionChoice> positions = [new(null, L.T("wizards.user.noPosition"))];
        List<Team> teams = [];
        if (host.Db.Store is ApiConnectionStore positionApi)
        {
            try { positions.AddRange(positionApi.GetPositions().OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).Select(p => new PositionChoice(p.Id, p.Name))); }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
            { /* stare serwery nie mają stanowisk */ }

            // Teams are requested only when the reported server version allows them; host.Api's
            // info is preferred over the store's, and a missing LastInfo passes a null version.
            if (Versions.ServerSupportsTeams((host.Api ?? positionApi).LastInfo?.Version))
            {
                // A failure leaves teams empty, so HasTeams is false and the teams row is left out
                // of the summary.
                try { teams = positionApi.GetTeams(); } catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException) { }
            }
        }
        Positions = positions;
        // Starts on the "no position" entry, whose null Id becomes a null PositionId in BuildUser.
        _position = positions[0];
        Teams = new ObservableCollection<PickItem>(
            teams.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                 .Select(t => new PickItem(t.Id, t.Name, string.IsNullOrWhiteSpace(t.Description) ? "" : t.Description.Trim(), "\uE716", t)));
        foreach (PickItem team in Teams)
            team.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PickItem.IsChecked)) AccessChanged(); };
        // Runs after all collections exist because Password's setter raises change notifications;
        // _login is still "" here, so the policy check sees an empty login.
        Generate();

        // The ids "account", "access" and "security" must match the cases in ValidateStep,
        // LeaveStepAsync and the Step(...) lookups in BuildSummary and CreateAsync.
        InitSteps(
        [
            new("account", L.T("wizards.user.stepAccount"), L.T("wizards.user.stepAccountText"), "\uE77B") { TemplateKey = "user.account" },
            new("access", L.T("wizards.user.stepAccess"), L.T("wizards.user.stepAccessText"), "\uE716") { TemplateKey = "user.access" },
            new("security", L.T("wizards.user.stepSecurity"), L.T("wizards.user.stepSecurityText"), "\uE72E") { TemplateKey = "user.security" }
        ]);
    }

    /// <summary>Utworzony użytkownik — ekran wyciąga z niego dane do wiadomości powitalnej.</summary>
    public AppUser? Created { get; private set; }

    /// <inheritdoc/>
    public override string WizardTitle => L.T("wizards.user.title");

    /// <inheritdoc/>
    public override string WizardGlyph => "\uE77B";

    /// <inheritdoc/>
    public override string CreateText => L.T("wizards.user.create");

    /// <inheritdoc/>
    public override bool HasInput => _login.Trim().Length > 0 || _displayName.Trim().Length > 0;

    // Konto.
    private string _login = "";
    /// <summary>Login.</summary>
    public string Login
    {
        get => _login;
        // Clearing the Login error on every change removes a stale "login taken" message as soon
        // as the user edits it; null is stored as "".
        set { if (Set(ref _login, value ?? "")) Errors.Clear(nameof(Login)); }
    }
    private string _displayName = "";
    /// <summary>Nazwa wyświetlana.</summary>
    public string DisplayName { get => _displayName; set => Set(ref _displayName, value ?? ""); }
    private string _email = "";
    /// <summary>Adres e-mail.</summary>
    public string Email
    {
        get => _email;
        set { if (Set(ref _email, value ?? "")) Errors.Clear(nameof(Email)); }
    }

    private UserRole _role;
    /// <summary>Rola.</summary>
    public UserRole Role
    {
        get => _role;
        set
        {
            // The dependent properties are computed from the role, so they are raised only when
            // the role actually changes.
            if (!Set(ref _role, value)) return;
            OnPropertyChanged(nameof(SelectedRole));
            OnPropertyChanged(nameof(TunnelsVisible));
            OnPropertyChanged(nameof(ClientNetworkVisible));
            OnPropertyChanged(nameof(CallsVisible));
            AccessChanged();
        }
    }

    /// <summary>Wybrana rola do połączenia z oknem (SelectedItem).</summary>
    public RoleCard SelectedRole
    {
        // First needs a RoleCard for every value _role can hold, otherwise it throws.
        get => Roles.First(r => r.Role == _role);
        // A null value keeps the current role.
        set { if (value is not null) Role = value.Role; }
    }

    /// <summary>Wybór stanowiska z listy wraz z opcją „bez stanowiska".</summary>
    public sealed record PositionChoice(string? Id, string Name);

    /// <summary>Dostępne stanowiska; pierwsza pozycja to „bez stanowiska".</summary>
    public IReadOnlyList<PositionChoice> Positions { get; }
    /// <summary>Czy są stanowiska do wyboru poza opcją domyślną.</summary>
    public bool HasPositions => Positions.Count > 1;

    private PositionChoice _position;
    /// <summary>Stanowisko użytkownika; domyślnie brak stanowiska.</summary>
    public PositionChoice Position
    {
        get => _position;
        // A null value falls back to the "no position" entry, so _position is never null.
        set => Set(ref _position, value ?? Positions[0]);
    }

    /// <summary>Grupy.</summary>
    public ObservableCollection<PickItem> Groups { get; }
    /// <summary>Czy istnieje choć jedna grupa — jak w oknie dostępów.</summary>
    public bool HasGroups => Groups.Count > 0;
    /// <summary>Czy serwer ma grupy; stare serwery nie udostępniają tego endpointu.</summary>
    public bool GroupsSupported => _groupsSupported;

    /// <summary>Zespoły do wyboru przy tworzeniu użytkownika.</summary>
    public ObservableCollection<PickItem> Teams { get; }
    /// <summary>Czy istnieje choć jeden zespół; puste listy nie pokazują pustego nagłówka.</summary>
    public bool HasTeams => Teams.Count > 0;

    private string _teamQuery = "";
    /// <summary>Szukanie wśród zespołów.</summary>
    public string TeamQuery
    {
        get => _teamQuery;
        set
        {
            if (!Set(ref _teamQuery, value ?? "")) return;
            // Every team gets the new query, including an empty one.
            foreach (PickItem team in Teams) team.ApplyFilter(_teamQuery);
        }
    }
    /// <summary>Wybory tuneli.</summary>
    public ObservableCollection<PickItem> Tunnels { get; }
    /// <summary>Czy rola nałożona na wybór może użyć tuneli.</summary>
    public bool TunnelsVisible => Tunnels.Count > 0 && Role != UserRole.Admin;
    private string _tunnelQuery = "";
    /// <summary>Szukanie wśród tuneli.</summary>
    public string TunnelQuery
    {
        get => _tunnelQuery;
        set { if (Set(ref _tunnelQuery, value ?? "")) foreach (PickItem t in Tunnels) t.ApplyFilter(_tunnelQuery); }
    }
    /// <summary>Grupy zaznaczone w kreatorze.</summary>
    private List<AccessGroup> CheckedGroups() => Groups.Where(g => g.IsChecked).Select(g => (AccessGroup)g.Tag!).ToList();

    /// <summary>Drzewo strony Dostępy — te same zaznaczenia, te same podpowiedzi wynikowe.</summary>
    public AccessTreeViewModel AccessTree { get; } = new();

    /// <summary>
    /// Stan wyboru dostępów.
    /// </summary>
    private void AccessChanged()
    {
        OnPropertyChanged(nameof(AccessSummary));
        OnPropertyChanged(nameof(TunnelWarning));
        OnPropertyChanged(nameof(HasTunnelWarning));
    }
    /// <summary>
    /// Union of the explicit points and every checked group's NodeIds; for example, explicit {a}
    /// and a checked group with {b, c} give {a, b, c}.
    /// </summary>
    private HashSet<string> GrantedNodes()
    {
        HashSet<string> granted = [..AccessTree.Explicit];
        foreach (AccessGroup group in CheckedGroups()) granted.UnionWith(group.NodeIds);
        return granted;
    }
    /// <summary>Wybrane tunele, których serwer odrzuci przez brak dostępu do ich hosta; admin ma pełny dostęp.</summary>
    private List<PickItem> TunnelsWithoutAccess()
    {
        // Admins have full access, so none of their tunnels are blocked.
        if (Role == UserRole.Admin) return [];
        HashSet<string> granted = GrantedNodes();
        // A checked tunnel is listed when its host node is not covered by any granted point.
        return [..Tunnels.Where(t => t.IsChecked && !AccessCovers(granted, ((TunnelDefinition)t.Tag!).NodeId))];
    }
    /// <summary>Czy nadane punkty obejmują węzeł — sam węzeł, jego przodka lub potomka.</summary>
    private bool AccessCovers(HashSet<string> granted, string nodeId)
    {
        // Example: granting folder F covers a tunnel on host H inside F through the ancestor
        // check, and granting H covers a tunnel on F through the descendant check. A node missing
        // from the tree counts as not covered.
        ConnectionNode? scope = _host.Tree.Get(nodeId);
        return scope is not null && (granted.Contains(scope.Id) || _host.Tree.Ancestors(scope).Any(a => granted.Contains(a.Id))
                                     || _host.Tree.DescendantsAndSelf(scope).Any(d => granted.Contains(d.Id)));
    }
    /// <summary>Czy wybrane tunele mają hosta bez widoczności — sekcja Dostępy ostrzega przed ich wyborem.</summary>
    public bool HasTunnelWarning => TunnelsWithoutAccess().Count > 0;
    /// <summary>Tekst ostrzeżenia o tunelach, których serwer odrzuci.</summary>
    public string TunnelWarning => TunnelsWithoutAccess() is { Count: > 0 } blocked
        ? L.F("wizards.user.tunnelNoAccess", ("names", string.Join(", ", blocked.Select(t => t.Title))))
        : "";

    private string _groupQuery = "";
    /// <summary>Szukanie wśród grup.</summary>
    public string GroupQuery
    {
        get => _groupQuery;
        set { if (Set(ref _groupQuery, value ?? "")) foreach (PickItem g in Groups) g.ApplyFilter(_groupQuery); }
    }
    /// <summary>Podsumowanie — ile grup i punktów dostępu dostanie użytkownik.</summary>
    public string AccessSummary => L.F("wizards.user.accessSummaryFull",
        ("groups", L.N("wizards.user.groupCount", Groups.Count(g => g.IsChecked))),
        ("items", L.N("wizards.user.itemCount", AccessTree.Explicit.Count)),
        ("tunnels", L.N("wizards.user.tunnelCount", Role == UserRole.Admin ? 0 : Tunnels.Count(t => t.IsChecked))));

    // Bezpieczeństwo.
    private string _password = "";
    /// <summary>Hasło początkowe.</summary>
    public string Password
    {
        get => _password;
        // Raises PasswordStrength so the rating follows each edit.
        set { if (Set(ref _password, value ?? "")) { Errors.Clear(nameof(Password)); OnPropertyChanged(nameof(PasswordStrength)); } }
    }

    /// <summary>Ocena hasła: błąd polityki albo potwierdzenie, że hasło jest dobre.</summary>
    public string PasswordStrength =>
        _password.Length == 0 ? "" :
        PasswordPolicy.Check(_password, _login.Trim()) ?? L.T("wizards.user.passwordGood");

    /// <summary>Wymagania polityki haseł.</summary>
    public string PasswordRequirements => PasswordPolicy.Requirements;
    /// <summary>
    /// Starts true, so the initial password is temporary unless the user turns this off.
    /// </summary>
    private bool _mustChange = true;
    /// <summary>Hasło tymczasowe? — wymusza zmianę przy pierwszym logowaniu.</summary>
    public bool MustChange { get => _mustChange; set => Set(ref _mustChange, value); }
    /// <summary>Serwerowe polityki uwierzytelniania.</summary>
    public bool SecurityOptionsAvailable => _api;
    private bool _requireTotp;
        /// <summary>Wymagaj TOTP.</summary>
    public bool RequireTotp { get => _requireTotp; set => Set(ref _requireTotp, value && _api); }
    private bool _requireKey;
        /// <summary>Wymagaj klucza bezpieczeństwa.</summary>
    public bool RequireSecurityKey { get => _requireKey; set => Set(ref _requireKey, value && _api); }
    private bool _allowClientNetwork;
    /// <summary>Właściwość <c>AllowClientNetwork</c>.</summary>
    public bool AllowClientNetwork { get => _allowClientNetwork; set => Set(ref _allowClientNetwork, value && _api); }
    /// <summary>Administrator ma pełny dostęp, więc flaga roli ograniczonej nie ma na nim znaczenia.</summary>
    public bool ClientNetworkVisible => _api && Role != UserRole.Admin;
    private bool _allowCalls;
    /// <summary>Właściwość <c>AllowCalls</c>.</summary>
    public bool AllowCalls { get => _allowCalls; set => Set(ref _allowCalls, value && _api); }
    /// <summary>Administrator ma pełny dostęp, więc flaga roli ograniczonej nie ma na nim znaczenia.</summary>
    public bool CallsVisible => _api && Role != UserRole.Admin;

    /// <summary>
    /// Tries up to 20 16-character passwords against the policy and the current login, taking the
    /// first that passes. If none pass, a 20-character password is used without checking. Going
    /// through Password clears its error and refreshes the rating.
    /// </summary>
    private void Generate()
    {
        for (int i = 0; i < 20; i++)
        {
            string candidate = PasswordGenerator.Generate(16);
            if (PasswordPolicy.Check(candidate, _login.Trim()) is null) { Password = candidate; return; }
        }
        Password = PasswordGenerator.Generate(20);
    }
    /// <summary>Generator hasła.</summary>
    public ICommand GenerateCommand => _generate ??= new RelayCommand(Generate);
    private ICommand? _generate;

    /// <inheritdoc/>
    protected override bool ValidateStep(WizardStep step) => step.Id switch
    {
        "account" => EmailOk(nameof(Email), _email) & Errors.Set(nameof(Login), UserValidation.Validate(_login.Trim(), "", "", requirePassword: false)),
        "security" => Errors.Set(nameof(Password), UserValidation.Validate(_login.Trim(), _password, _password, requirePassword: true)),
        _ => true
    };

    /// <inheritdoc/>
    protected override async Task<bool> LeaveStepAsync(WizardStep step)
    {
        // Only the account step needs the server round trip.
        if (step.Id != "account") return true;
        string login = _login.Trim();
        var store = _host.Db.Store;
        // The store is read into a local before the lookup, which runs inside Task.Run; an
        // existing user makes the step fail with the "login taken" error.
        AppUser? existing = await Task.Run(() => store.FindUser(login));
        return Errors.Set(nameof(Login), existing is null ? null : L.F("admin.users.errors.loginTaken", ("login", login)));
    }

    /// <inheritdoc/>
    protected override IEnumerable<SummarySection> BuildSummary()
    {
        // The display name is inserted at index 1 so it follows the login; position and email are
        // appended only when set.
        List<SummaryRow> account = [new SummaryRow(L.T("wizards.user.login"), _login.Trim(), Copyable: true),
                                    new SummaryRow(L.T("wizards.user.role"), SelectedRole.Title, false)];
        if (_position.Id is not null) account.Add(new SummaryRow(L.T("wizards.user.position"), _position.Name, false));
        if (!string.IsNullOrWhiteSpace(_displayName)) account.Insert(1, new SummaryRow(L.T("wizards.user.displayName"), _displayName.Trim(), false));
        if (!string.IsNullOrWhiteSpace(_email)) account.Add(new SummaryRow(L.T("wizards.user.email"), _email.Trim(), Copyable: true));
        yield return new SummarySection(Step("account"), account);

        List<string> groupNames = [..Groups.Where(g => g.IsChecked).Select(g => g.Title)];
        // Explicit ids missing from the tree are dropped by OfType; the rest are shown as paths,
        // sorted case-insensitively.
        List<string> nodeNames = [..AccessTree.Explicit.Select(_host.Tree.Get).OfType<ConnectionNode>()
            .Select(_host.Tree.PathOf).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)];
        List<SummaryRow> granted =
        [
            new SummaryRow(L.T("wizards.user.groups"), groupNames.Count == 0 ? L.T("wizards.user.noneSelected") : string.Join(", ", groupNames), false),
            new SummaryRow(L.T("wizards.user.hostsAndClients"),
                nodeNames.Count == 0 ? (_role == UserRole.Admin ? L.T("wizards.user.adminAll") : L.T("wizards.user.noneSelected")) : string.Join(", ", nodeNames), false)
        ];
        // The teams row appears only when teams were loaded.
        if (HasTeams)
        {
            List<string> teamNames = [..Teams.Where(t => t.IsChecked).Select(t => t.Title)];
            granted.Add(new SummaryRow(L.T("wizards.user.teams"), teamNames.Count == 0 ? L.T("wizards.user.noneSelected") : string.Join(", ", teamNames), false));
        }
        if (ClientNetworkVisible) granted.Add(new SummaryRow(L.T("wizards.user.clientNetwork"), L.T(_allowClientNetwork ? "common.yes" : "common.no"), false));
        if (CallsVisible) granted.Add(new SummaryRow(L.T("wizards.user.calls"), L.T(_allowCalls ? "common.yes" : "common.no"), false));
        if (Tunnels.Count > 0)
        {
            List<string> tunnelNames = [..Tunnels.Where(t => t.IsChecked).Select(t => t.Title)];
            // For admins the row says all tunnels, whatever is checked.
            granted.Add(new SummaryRow(L.T("wizards.user.tunnels"), _role == UserRole.Admin ? L.T("wizards.user.adminAllTunnels") :
                tunnelNames.Count == 0 ? L.T("wizards.user.noneSelected") : string.Join(", ", tunnelNames), false));
            if (HasTunnelWarning) granted.Add(new SummaryRow(L.T("wizards.user.warning"), TunnelWarning, false));
        }
        yield return new SummarySection(Step("access"), granted);

        List<SummaryRow> security = [new SummaryRow(L.T("wizards.user.password"),
            L.T(_mustChange ? "wizards.user.passwordTemporary" : "wizards.user.passwordPermanent"), false)];
        // The TOTP and key rows are shown only when the options could be saved.
        if (_api)
        {
            security.Add(new SummaryRow(L.T("wizards.user.requireTotp"), L.T(_requireTotp ? "common.yes" : "common.no"), false));
            security.Add(new SummaryRow(L.T("wizards.user.requireKey"), L.T(_requireKey ? "common.yes" : "common.no"), false));
        }
        yield return new SummarySection(Step("security"), security);
    }

    /// <summary>Konto z liniami wizarda — własność tej klasy, by okno mogło poprosić o stan przed wyjściem.</summary>
    public AppUser BuildUser() => new()
    {
        Login = _login.Trim(),
        DisplayName = string.IsNullOrWhiteSpace(_displayName) ? null : _displayName.Trim(),
        Email = string.IsNullOrWhiteSpace(_email) ? null : _email.Trim(),
        Role = _role,
        PositionId = _position.Id,
        IsActive = true,
        MustChangePassword = _mustChange,
        RequireTotp = _api && _requireTotp,
        RequireSecurityKey = _api && _requireKey,
        AllowClientNetwork = _api && _allowClientNetwork && Role != UserRole.Admin,
        AllowCalls = _api && _allowCalls && Role != UserRole.Admin
    };

    /// <inheritdoc/>
    protected override async Task<bool> CreateAsync()
    {
        // Everything the background work needs is copied into locals here, so the Task.Run lambda
        // does not read view-model state while it runs.
        string login = _login.Trim();
        string password = _password;
        DatabaseSession db = _host.Db;
        AppUser user = BuildUser();
        List<string> nodeIds = [..AccessTree.Explicit];                                // punkt zaznaczony = host z całą gałęzią
        // Admins send no tunnels, so their tunnel checks are ignored.
        List<string> tunnelIds = Role == UserRole.Admin ? [] : [..Tunnels.Where(t => t.IsChecked).Select(t => t.Id)];
        List<string> tunnelNames = Role == UserRole.Admin ? [] : [..Tunnels.Where(t => t.IsChecked).Select(t => t.Title)];
        string? tunnelError = null;
        List<string> groupIds = [..Groups.Where(g => g.IsChecked).Select(g => g.Id)];
        List<string> groupNames = [..Groups.Where(g => g.IsChecked).Select(g => g.Title)];
        bool groupsSupported = _groupsSupported;
        // A set, because membership is tested for every team returned by the server.
        HashSet<string> teamIds = [..Teams.Where(t => t.IsChecked).Select(t => t.Id)];
        List<string> teamNames = [];
        string? teamError = null;
        string? error = await Task.Run(() =>
        {
            // The login is checked again at create time; this message is the only error returned
            // from the lambda, and it sends the user back to the account step.
            if (db.Store.FindUser(login) is not null) return L.F("admin.users.errors.loginTaken", ("login", login));
            // The envelope is filled before SetUserCredentials receives the user.
            user.Envelope = db.Crypto.Wrap(password);
            db.Store.SetUserCredentials(user, password, null);
            db.Store.SetUserNodes(user.Id, nodeIds);
            if (groupsSupported) db.Store.SetUserGroups(user.Id, groupIds);
            // Tunnels are saved only on API stores; a listed failure is kept as a message, and the
            // user stays created.
            if (tunnelIds.Count > 0 && db.Store is ApiConnectionStore tunnelStore)
            {
                try { tunnelStore.SetUserTunnels(user.Id, tunnelIds); }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException) { tunnelError = ex.Message; }
            }
            if (teamIds.Count > 0 && db.Store is ApiConnectionStore teamStore)
            {
                try
                {
                    // For each server team whose id was checked, the user is added if not yet a
                    // member, then the team is saved. If an exception stops the loop, earlier
                    // teams remain saved and teamNames lists only those.
                    foreach (Team team in teamStore.GetTeams().Where(t => teamIds.Contains(t.Id)))
                    {
                        if (!team.MemberIds.Contains(user.Id)) team.MemberIds.Add(user.Id);
                        teamStore.SaveTeam(team);
                        teamNames.Add(team.Name);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
                { teamError = ex.Message; }
            }
            // The audit text names groups only when supported, tunnels only when they saved
            // without error, and only teams that were actually saved.
            db.Audit("user.create", null,
                $"{user.Login}: rola={user.Role}, aktywne={user.IsActive}, przypisań={nodeIds.Count}"
                + (groupsSupported ? ", grupy=" + string.Join("/", groupNames) : "")
                + (tunnelNames.Count > 0 && tunnelError is null ? ", tunele=" + string.Join("/", tunnelNames) : "")
                + (teamNames.Count > 0 ? ", zespoły=" + string.Join("/", teamNames) : "") + ", nadano hasło, kreator");
            return null;
        });
        // Exceptions not caught above propagate out of the await instead of reaching this branch.
        if (error is not null) { GoTo(Step("account")); Errors.Set(nameof(Login), error); return false; }

        Created = user;
        SuccessTitle = L.F("wizards.user.done", ("login", login));
        SuccessText = (_mustChange ? L.T("wizards.user.doneTextTemporary") : L.T("wizards.user.doneText"))
                      + (tunnelError is null ? "" : "\n\n" + L.F("wizards.user.tunnelsFailed", ("error", tunnelError)))
                      + (teamError is null ? "" : "\n\n" + L.F("wizards.user.teamsFailed", ("error", teamError)));
        // The plain password is handed to the success screen, and then the field is cleared
        // directly without a change notification.
        SuccessDetail = password;
        _password = "";
        SuccessActions.Add(CloseAction("users", L.T("wizards.user.nextUsers"), L.T("wizards.user.nextUsersText"), "\uE716",
            () => Features.Open("admin.users", new FeatureContext(_host)), primary: true));
        // Wiadomość powitalna otwiera użytkownikowi linki — tylko gdy serwer je zwraca, czyli gdy idzie do dystrybucji.
        string? welcome = WelcomeMessage();
        // The welcome action is added only when a message could be built.
        if (welcome is not null)
            SuccessActions.Add(StayAction("welcome", L.T("wizards.user.nextWelcome"), L.T("wizards.user.nextWelcomeText"), "\uE715", () => SecretClipboard.SetText(welcome), false));
        // This action restarts the wizard for another user.
        SuccessActions.Add(StayAction("another", L.T("wizards.user.nextAnother"), L.T("wizards.user.nextAnotherText"), "\uE8FA", Restart, false));
        return true;
    }

    /// <summary>Wiadomość, którą dostaje użytkownik — adresy i listę pobrania bierze z tego serwera, do którego została utworzona.</summary>
    public string? WelcomeMessage()
    {
        if (Created is null || _host.Db.Store is not ApiConnectionStore api) return null;
        string server = api.ServerUri.GetLeftPart(UriPartial.Authority);
        return L.F("wizards.user.welcomeMessage",
            ("name", Created.DisplayName ?? Created.Login), ("server", server),
            ("download", DownloadLinks.For(api.ServerUri, "/pobierz/program")),
            ("login", Created.Login), ("change", Created.MustChangePassword ? L.T("wizards.user.welcomeChange") : ""));
    }

    /// <inheritdoc/>
    protected override void ResetForAnother()
    {
        Created = null;
        // The setters are used so the Login and Email errors are cleared and bindings update.
        Login = DisplayName = Email = "";
        Role = UserRole.User;
        // Unchecking raises the PropertyChanged handlers, so the summary and warning are
        // refreshed.
        foreach (PickItem item in Groups.Concat(Tunnels)) item.IsChecked = false;
        AccessTree.SetExplicit([]);
        AccessTree.SetCovered([]);
        // MustChange, RequireTotp, RequireSecurityKey and the search queries keep their values
        // from the previous user.
        AllowClientNetwork = false;
        AllowCalls = false;
        Position = Positions[0];
        foreach (PickItem team in Teams) team.IsChecked = false;
        // A fresh password is generated against the now-empty login.
        Generate();
    }

    /// <summary>Karta roli do wyboru w kreatorze.</summary>
    public sealed record RoleCard(UserRole Role, string Title, string Description, string Glyph);
}
