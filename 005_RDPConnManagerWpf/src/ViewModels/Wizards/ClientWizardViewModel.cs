/*
 * Collects the fields for a new client node over a series of wizard steps (basics, contact,
 * billing, session policy, optional credential, optional tunnel with its VPN details, and group or
 * person access), validates each step as it is left, and on create saves everything in a fixed
 * order. All steps share the private backing fields below; BuildInfo, BuildSummary and CreateAsync
 * read them, so the summary and the saved ClientInfo always come from the same values. CreateAsync
 * checks permission, saves the node, then runs SaveExtras for the credential and access grants,
 * then SaveTunnelAsync, and finally TunnelSuccess adds follow-up actions. ResetForAnother clears
 * the per-client fields so the same instance can create another client.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.UI;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Tunnels;
using RDPConnManager.Wpf.ViewModels.Tunnels;

namespace RDPConnManager.Wpf.ViewModels.Wizards;

/// <summary>
/// Tworzenie karty klienta (parent firmy) z kreatora: nazwa i miejsce, branding (kolor), dane kontaktowe,
/// ramy rozliczeń godzinowych, wymagania polityki sesji, opcjonalne poświadczenie i tunel, a dla wielu użytkowników — dostęp grupowo.
/// Pola wypełniają to samo ClientInfo co edytor klienta. Krok „Dostęp” pojawia się tylko przy współdzielonej bazie,
/// gdy są grupy albo osoby do wyboru.
/// </summary>
public sealed class ClientWizardViewModel : WizardViewModel
{
    /// <summary>
    /// Host services used throughout: the tree, the database store, the optional server API, access
    /// checks and tree selection.
    /// </summary>
    private readonly IMainHost _host;

    /// <summary>
    /// Backing field for Placement; null only when Placements is empty, which the basics step
    /// reports as an error.
    /// </summary>
    private PickItem _placement;
    private ColorChoice _color;
    /// <summary>
    /// Starts at Standard, so the policy toggles begin all false, which matches what
    /// ApplyPreset(Standard) would set.
    /// </summary>
    private PolicyPreset _preset = PolicyPreset.Standard;

    /// <summary>
    /// Captured once in the constructor; it decides whether groups and people are loaded and
    /// whether the access step can appear.
    /// </summary>
    private readonly bool _shared;
    /// <summary>
    /// Stays false when GetGroups throws one of the caught exceptions, so the view can hide groups
    /// for stores that lack them.
    /// </summary>
    private readonly bool _groupsSupported;

    /// <summary>
    /// Kreator klienta (parent firmy). Miejsce domyślnie = zaznaczony folder (nie klient), inaczej pierwsze z listy.
    /// </summary>
    public ClientWizardViewModel(IMainHost host, ConnectionNode selected = null)
    {
        // Kept before anything else because InitTunnel and the step predicates below read
        // _host.Api and the host's server state.
        _host = host;

        // kontenery, nie bezpośrednio karty klientów (te nie mogą mieć dzieci) — wspólny wybór miejsca z kreatorem połączenia
        Placements = new ObservableCollection<PickItem>(
            WizardAccess.Placements(host, includeRoot: true)
                .Where(p => p.Tag is not ConnectionNode node || !node.IsClient));
        // Uses the selected node only when it is a folder that is not itself a client and also
        // appears in the list; for example, selecting a client card or a plain connection falls
        // through to the first placement, which with includeRoot is normally the tree root.
        _placement = Placements.FirstOrDefault(p => selected is { IsFolder: true, IsClient: false } && p.Id == selected.Id)
                     ?? Placements.FirstOrDefault();

        // The first swatch has a null key; CreateAsync treats a null key as "no icon colour", so
        // choosing it leaves the node with the default icon.
        var swatches = new List<ColorChoice> { new(null, L.T("wizards.client.colorDefault"),
            NodeVisuals.Themed(NodeVisuals.BrushOf(13, 148, 136))) };
        // Each catalog colour becomes a swatch carrying its catalog key, which is the value
        // written to the node's IconColor on create.
        swatches.AddRange(NodeIconCatalog.Colors.Select(c => new ColorChoice(c.Key, L.T(c.NameKey),
            NodeVisuals.Themed(NodeVisuals.BrushOf(c.Color)))));
        // Colors is never empty because the default swatch is always first, which lets Color fall
        // back to Colors[0].
        Colors = swatches;
        // Default swatch chosen up front so _color is never null when the summary or CreateAsync
        // read its Name or Key.
        _color = Colors[0];

        // One card per PolicyPreset value, so SelectedPreset's First lookup always finds a match.
        Presets =
        [
            new(PolicyPreset.Standard, L.T("wizards.client.presetStandard"), L.T("wizards.client.presetStandardText"), "\uE73E"),
            new(PolicyPreset.Strict, L.T("wizards.client.presetStrict"), L.T("wizards.client.presetStrictText"), "\uE72E"),
            new(PolicyPreset.Custom, L.T("wizards.client.presetCustom"), L.T("wizards.client.presetCustomText"), "\uE713")
        ];

        // Access groups and people are fetched only from a shared store; a local store leaves both
        // lists empty and the access step hidden.
        _shared = host.Db.Store.IsShared;
        // Start empty so a failed or skipped fetch still yields empty collections instead of null.
        var groups = new List<AccessGroup>();
        var users = new List<AppUser>();
        if (_shared)
        {
            // A store that throws here is treated as having no group support; the exception is
            // swallowed and groups stays empty.
            try { groups = host.Db.Store.GetGroups(); _groupsSupported = true; }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.Data.Common.DbException) { }
            try
            {
                // nieaktywni pomijani; admini mają pełny dostęp zawsze — nie wymagają przydziału
                users = [.. host.Db.Store.GetUsers().Where(u => u.IsActive && u.Role != UserRole.Admin)];
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or UnauthorizedAccessException or System.Data.Common.DbException) { }
        }
        // Groups are sorted by name, ignoring case in the current culture, and each item's
        // subtitle shows its member count; the group object is kept in Tag.
        AccessGroups = new ObservableCollection<PickItem>(groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new PickItem(g.Id, g.Name, L.N("admin.users.groups.people", g.UserIds.Count), "\uE902", g)));
        // A person shows the display name when present, otherwise the login; the subtitle repeats
        // the login only when a display name exists, so a user without one does not see the login
        // twice. The AppUser is kept in Tag for SaveExtras.
        People = new ObservableCollection<PickItem>(users.OrderBy(u => u.DisplayName ?? u.Login, StringComparer.CurrentCultureIgnoreCase)
            .Select(u => new PickItem(u.Id, u.DisplayName ?? u.Login, u.DisplayName is null ? "" : u.Login, "\uE77B", u)));
        // Every checkbox change in either list re-raises PeopleSummary, so the "n groups, m
        // people" text stays current without a separate refresh.
        foreach (var item in AccessGroups.Concat(People))
            item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PickItem.IsChecked)) OnPropertyChanged(nameof(PeopleSummary)); };

        // Runs before InitSteps so that _tunnelMethod, the preset list and the commands exist
        // before any step visibility predicate such as IsTunnelVpn can be evaluated.
        InitTunnel();
        // The tunnel, tunnelvpn and people steps carry predicates and show only while those return
        // true; the other five are always present.
        InitSteps(
        [
            new WizardStep("basics", L.T("wizards.client.stepBasics"), L.T("wizards.client.stepBasicsText"), "\uE731") { TemplateKey = "client.basics" },
            new WizardStep("contact", L.T("wizards.client.stepContact"), L.T("wizards.client.stepContactText"), "\uE77B") { TemplateKey = "client.contact" },
            new WizardStep("billing", L.T("wizards.client.stepBilling"), L.T("wizards.client.stepBillingText"), "\uE8EF") { TemplateKey = "client.billing" },
            new WizardStep("policy", L.T("wizards.client.stepPolicy"), L.T("wizards.client.stepPolicyText"), "\uE72E") { TemplateKey = "client.policy" },
            // opcjonalne poświadczenie klienta
            new WizardStep("credential", L.T("wizards.client.stepCredential"), L.T("wizards.client.stepCredentialText"), "\uE8D7") { TemplateKey = "client.credential" },
            new WizardStep("tunnel", L.T("wizards.client.stepTunnel"), L.T("wizards.client.stepTunnelText"), "\uE968", () => HasTunnelStep) { TemplateKey = "client.tunnel" },
            new WizardStep("tunnelvpn", L.T("wizards.client.stepTunnelVpn"), L.T("wizards.client.stepTunnelVpnText"), "\uE8D7", () => IsTunnelVpn) { TemplateKey = "client.tunnelvpn" },
            new WizardStep("people", L.T("wizards.client.stepPeople"), L.T("wizards.client.stepPeopleText"), "\uE716", () => HasPeopleStep) { TemplateKey = "client.people" }
        ]);
    }

    public override string WizardTitle => L.T("wizards.client.title");
    public override string WizardGlyph => "\uE731";
    public override string CreateText => L.T("wizards.client.create");

    /// <summary>Klucze słowników walut i zaokrągleń dostępne z rozwijanych list (jak w edytorze klienta).</summary>
    public IReadOnlyList<string> Currencies { get; } = ["PLN", "EUR", "USD", "GBP", "UAH", "CHF", "CZK"];
    /// <summary>
    /// Offered as text; the billing step parses the chosen or typed value with IntOk, so a free
    /// value outside the list is still accepted if it parses and fits the bounds.
    /// </summary>
    public IReadOnlyList<string> RoundChoices { get; } = ["0", "5", "15", "30", "60"];

    /// <summary>
    /// The name counts only after trimming, while the other three fields count any non-empty text,
    /// so a name of spaces alone does not mark the wizard as having input.
    /// </summary>
    public override bool HasInput =>
        _name.Trim().Length > 0 || !string.IsNullOrEmpty(_fullName) || !string.IsNullOrEmpty(_email)
        || !string.IsNullOrEmpty(_hourlyRate);

    /// <summary>Klient po zapisie (null do tego czasu).</summary>
    public ConnectionNode Created { get; private set; }

    // ===== krok 1: podstawy =====

    private string _name = "";
    public string Name
    {
        get => _name;
        // Null becomes an empty string, and the name error is cleared only when the value actually
        // changes, because Set reports whether it stored something new.
        set { if (Set(ref _name, value ?? "")) Errors.Clear(nameof(Name)); }
    }

    /// <summary>
    /// Containers only: client cards are filtered out in the constructor because they cannot hold
    /// children.
    /// </summary>
    public ObservableCollection<PickItem> Placements { get; }
    private string _placementQuery = "";

    /// <summary>
    /// Changing placement also changes ParentId, and with it the sibling set that the
    /// duplicate-name check compares against.
    /// </summary>
    public PickItem Placement
    {
        get => _placement;
        set { if (Set(ref _placement, value)) Errors.Clear(nameof(Placement)); }
    }

    public string PlacementQuery
    {
        get => _placementQuery;
        // An unchanged query returns early; otherwise every placement item re-applies the filter,
        // so items hide or show as the user types.
        set { if (!Set(ref _placementQuery, value ?? "")) return; foreach (var p in Placements) p.ApplyFilter(_placementQuery); }
    }

    /// <summary>
    /// Lets the view hide the placement picker when there is only one place to choose from.
    /// </summary>
    public bool HasManyPlacements => Placements.Count > 1;

    public IReadOnlyList<ColorChoice> Colors { get; }

    public ColorChoice Color
    {
        get => _color;
        // Null falls back to the default swatch, which keeps _color non-null for the summary and
        // for CreateAsync.
        set => Set(ref _color, value ?? Colors[0]);
    }

    // ===== krok 2: kontakt =====

    private string _fullName = "";
    public string FullName { get => _fullName; set => Set(ref _fullName, value ?? ""); }

    private string _taxId = "";
    public string TaxId { get => _taxId; set => Set(ref _taxId, value ?? ""); }

    private string _email = "";
    public string Email { get => _email; set { if (Set(ref _email, value ?? "")) Errors.Clear(nameof(Email)); } }

    private string _phone = "";
    public string Phone { get => _phone; set => Set(ref _phone, value ?? ""); }

    private string _address = "";
    public string Address { get => _address; set => Set(ref _address, value ?? ""); }

    private string _website = "";
    public string Website { get => _website; set => Set(ref _website, value ?? ""); }

    private string _accountManager = "";
    public string AccountManager { get => _accountManager; set => Set(ref _accountManager, value ?? ""); }

    // ===== krok 3: rozliczanie =====

    private string _hourlyRate = "";
    public string HourlyRate { get => _hourlyRate; set { if (Set(ref _hourlyRate, value ?? "")) Errors.Clear(nameof(HourlyRate)); } }

    private string _currency = "PLN";
    /// <summary>
    /// Normalised on every set: " eur " is stored as "EUR", and null becomes an empty string.
    /// </summary>
    public string Currency { get => _currency; set => Set(ref _currency, (value ?? "").Trim().ToUpperInvariant()); }

    private string _roundMinutes = "";
    /// <summary>
    /// Stored as text and parsed only during validation and BuildInfo, so an invalid entry stays
    /// visible until the billing step reports it.
    /// </summary>
    public string RoundMinutes { get => _roundMinutes; set { if (Set(ref _roundMinutes, value ?? "")) Errors.Clear(nameof(RoundMinutes)); } }

    private string _minimumMinutes = "";
    public string MinimumMinutes { get => _minimumMinutes; set { if (Set(ref _minimumMinutes, value ?? "")) Errors.Clear(nameof(MinimumMinutes)); } }

    private string _budget = "";
    public string Budget { get => _budget; set { if (Set(ref _budget, value ?? "")) Errors.Clear(nameof(Budget)); } }

    private string _budgetAlert = "80";
    /// <summary>
    /// Starts at "80", the same value passed to IntOk as its fallback in both the billing
    /// validation and BuildInfo.
    /// </summary>
    public string BudgetAlert { get => _budgetAlert; set { if (Set(ref _budgetAlert, value ?? "")) Errors.Clear(nameof(BudgetAlert)); } }

    // ===== krok 4: polityka =====

    /// <summary>Zestawy polityki sesji (sesja klienta: przydział + logowanie + blokady na kliencie).</summary>
    public IReadOnlyList<PresetCard> Presets { get; }

    /// <summary>Wybrany zestaw. <see cref="PolicyPreset.Custom"/> = ręczne pola zamiast predefiniowanego zestawu.</summary>
    public PolicyPreset Preset
    {
        get => _preset;
        set
        {
            // Stops when the preset is unchanged, so re-selecting the current card does not
            // overwrite any toggles.
            if (!Set(ref _preset, value)) return;
            // IsCustom is derived from _preset, so it has to be re-raised by hand.
            OnPropertyChanged(nameof(IsCustom));
            // Switching to Custom leaves the current toggles as they are, as a starting point for
            // manual editing; Standard and Strict overwrite all seven toggles.
            if (value != PolicyPreset.Custom) ApplyPreset(value);
        }
    }

    /// <summary>Aktualnie zaznaczona karta zestawu (dla <see cref="ChoiceBar"/> sterującego kafelkami).</summary>
    public PresetCard SelectedPreset
    {
        // First cannot fail here because Presets holds a card for each of the three enum values.
        get => Presets.First(p => p.Preset == _preset);
        // The change notice is raised even for null or an unchanged value, so the bound choice bar
        // re-reads the current card after rejecting a null selection.
        set { if (value is not null) Preset = value.Preset; OnPropertyChanged(); }
    }

    /// <summary>True, gdy warunki dla tego klienta zostają ręczne (bez predefiniowanego zestawu).</summary>
    public bool IsCustom => _preset == PolicyPreset.Custom;

    /// <summary>Kod połączenia zależy od serwera (jak w kreatorze połączenia) — bez serwera nie do wymuszenia.</summary>
    public bool ConnectCodeAvailable => _host.Api is not null;

    // Jawne właściwości warunków: stan widoku wymagany przez odniesienia XAML.
    private bool _recordingRequired;
    public bool RecordingRequired { get => _recordingRequired; set => Set(ref _recordingRequired, value); }

    private bool _requireConnectCode;
    /// <summary>
    /// The stored value is ANDed with ConnectCodeAvailable, so without an API the toggle snaps back
    /// to false even when the view sets true.
    /// </summary>
    public bool RequireConnectCode { get => _requireConnectCode; set => Set(ref _requireConnectCode, value && ConnectCodeAvailable); }

    private bool _connectOnlyPasswords;
    public bool ConnectOnlyPasswords { get => _connectOnlyPasswords; set => Set(ref _connectOnlyPasswords, value); }

    private bool _requireReason;
    public bool RequireReason { get => _requireReason; set => Set(ref _requireReason, value); }

    private bool _requireWorkNote;
    public bool RequireWorkNote { get => _requireWorkNote; set => Set(ref _requireWorkNote, value); }

    private bool _blockClipboard;
    public bool BlockClipboard { get => _blockClipboard; set => Set(ref _blockClipboard, value); }

    private bool _blockDrives;
    public bool BlockDrives { get => _blockDrives; set => Set(ref _blockDrives, value); }

    /// <summary>
    /// Strict turns on recording, connect code, connect-only passwords and work notes; Standard
    /// turns them all off. Either preset turns off reason, clipboard blocking and drive blocking,
    /// so only manual editing can enable those three.
    /// </summary>
    private void ApplyPreset(PolicyPreset preset)
    {
        var strict = preset == PolicyPreset.Strict;
        RecordingRequired = strict;
        // Goes through the setter, so Strict without a server API still leaves the connect code
        // off.
        RequireConnectCode = strict;
        ConnectOnlyPasswords = strict;
        RequireWorkNote = strict;
        RequireReason = false;
        BlockClipboard = false;
        BlockDrives = false;
    }

    // ===== krok „Poświadczenie” =====

    /// <summary>Czy od razu utworzyć poświadczenie klienta.</summary>
    private bool _addCredential;
    /// <summary>
    /// Turning the credential off clears any login error left from an earlier validation, and the
    /// computed name is refreshed because it no longer applies.
    /// </summary>
    public bool AddCredential
    {
        get => _addCredential;
        set
        {
            // Unchanged values return early so no needless notifications are raised.
            if (!Set(ref _addCredential, value)) return;
            Errors.Clear(nameof(CredentialUser));
            OnPropertyChanged(nameof(EffectiveCredentialName));
        }
    }

    private string _credentialName = "";
    /// <summary>
    /// Any change to the name, login or domain re-raises EffectiveCredentialName, because that name
    /// is built from all three plus the client name.
    /// </summary>
    public string CredentialName { get => _credentialName; set { if (Set(ref _credentialName, value ?? "")) OnPropertyChanged(nameof(EffectiveCredentialName)); } }

    private string _credentialUser = "";
    /// <summary>
    /// Clears the "login required" error as soon as the login text changes, so the error does not
    /// linger while the user types.
    /// </summary>
    public string CredentialUser { get => _credentialUser; set { if (!Set(ref _credentialUser, value ?? "")) return; Errors.Clear(nameof(CredentialUser)); OnPropertyChanged(nameof(EffectiveCredentialName)); } }

    private string _credentialDomain = "";
    public string CredentialDomain { get => _credentialDomain; set { if (Set(ref _credentialDomain, value ?? "")) OnPropertyChanged(nameof(EffectiveCredentialName)); } }

    private string _credentialPassword = "";
    /// <summary>
    /// Stored untrimmed, since spaces can be part of a password; SaveExtras clears it after the
    /// save attempt.
    /// </summary>
    public string CredentialPassword { get => _credentialPassword; set => Set(ref _credentialPassword, value ?? ""); }

    /// <summary>Login złożony jak w polach połączenia: <c>Domena\login</c> albo sam login.</summary>
    private string CredentialLogin => string.IsNullOrWhiteSpace(_credentialDomain)
        ? _credentialUser.Trim()
        : _credentialDomain.Trim() + @"\" + _credentialUser.Trim();

    /// <summary>Nazwa poświadczenia: ręczna albo z logowania i nazwy klienta; pusta bez loginu.</summary>
    public string EffectiveCredentialName
    {
        get
        {
            // A typed name wins, after trimming.
            if (!string.IsNullOrWhiteSpace(_credentialName)) return _credentialName.Trim();
            // Without a login there is nothing to build from, so the name is empty.
            if (_credentialUser.Trim().Length == 0) return "";
            // For example, domain "CORP", login "admin" and client name "Alpha" give "CORP\admin –
            // Alpha"; with the client name still empty, a localised placeholder takes its place.
            return CredentialLogin + " – " + (_name.Trim().Length > 0 ? _name.Trim() : L.T("wizards.place.client"));
        }
    }

    /// <summary>Nowo utworzone (null, gdy pominięte albo zapis nie wyszedł).</summary>
    public SharedCredential CreatedCredential { get; private set; }

    // ===== krok 6: dostęp =====

    public ObservableCollection<PickItem> AccessGroups { get; }
    /// <summary>
    /// Active non-admin users only, as filtered in the constructor.
    /// </summary>
    public ObservableCollection<PickItem> People { get; }

    /// <summary>
    /// Lets the view hide the group part of the access step when no groups were loaded.
    /// </summary>
    public bool HasAccessGroups => AccessGroups.Count > 0;

    /// <summary>Store bez obsługi grup (stare serwery) — wtedy grupy są pomijane w kroku i podsumowaniu.</summary>
    public bool GroupsSupported => _groupsSupported;

    /// <summary>
    /// The access step needs a shared store and at least one group or person to pick; otherwise it
    /// is hidden and SaveExtras skips all grants.
    /// </summary>
    public bool HasPeopleStep => _shared && (AccessGroups.Count > 0 || People.Count > 0);

    private string _peopleQuery = "";
    public string PeopleQuery
    {
        get => _peopleQuery;
        // One query filters both lists together; an unchanged query returns early.
        set { if (!Set(ref _peopleQuery, value ?? "")) return; foreach (var p in AccessGroups.Concat(People)) p.ApplyFilter(_peopleQuery); }
    }

    /// <summary>
    /// Counts checked items at the moment it is read; the checkbox subscriptions in the constructor
    /// re-raise it.
    /// </summary>
    public string PeopleSummary => L.F("wizards.client.peopleSummary", ("groups", AccessGroups.Count(g => g.IsChecked)), ("people", People.Count(p => p.IsChecked)));

    // ===== walidacja + podsumowanie =====

    protected override bool ValidateStep(WizardStep step)
    {
        // Only the steps listed here have checks; policy, tunnel and people always pass.
        switch (step.Id)
        {
            case "basics":
                // Required sets or clears the Name error itself and returns whether the field
                // passed.
                var ok = Required(nameof(Name), _name);
                // The duplicate check runs only when a name is present and compares trimmed names,
                // ignoring case in the current culture, against client cards under the same
                // parent; for example, " alpha " clashes with an existing "Alpha" in the same
                // folder but not with one in another folder.
                if (ok && Siblings().Any(n => string.Equals(n.Name.Trim(), _name.Trim(), StringComparison.CurrentCultureIgnoreCase)))
                    ok = Errors.Set(nameof(Name), L.F("wizards.client.nameTaken", ("name", _name.Trim())));
                // Errors.Set is placed before && so the placement error is recorded even when the
                // name check has already failed.
                if (_placement == null) ok = Errors.Set(nameof(Placement), L.T("wizards.place.required")) && ok;
                return ok;
            case "contact":
                // Delegates the e-mail format check to the base class for the Email field.
                return EmailOk(nameof(Email), _email);
            case "billing":
                // The single & evaluates every check, so all invalid billing fields show their
                // errors at once instead of stopping at the first one.
                return DecimalOk(nameof(HourlyRate), _hourlyRate, out _)
                       & IntOk(nameof(RoundMinutes), _roundMinutes, 0, 1440, 0, out _)
                       & IntOk(nameof(MinimumMinutes), _minimumMinutes, 0, 1440, 0, out _)
                       & DecimalOk(nameof(Budget), _budget, out _)
                       & IntOk(nameof(BudgetAlert), _budgetAlert, 1, 100, 80, out _);
            case "credential":
                // włączone poświadczenie wymaga loginu
                return !_addCredential || Required(nameof(CredentialUser), _credentialUser);
            case "tunnelvpn":
                // Validates only the VPN details; choosing "none" or the agent method hides that
                // step, so these checks do not run.
                return ValidateTunnel();
        }
        // Steps without entries above impose no conditions.
        return true;
    }

    /// <summary>Wyjście z kroku „Tunel”: bramki pobierane raz, przed krokiem VPN.</summary>
    protected override async Task<bool> LeaveStepAsync(WizardStep step)
    {
        // Gateways are fetched when leaving the tunnel step with the VPN method chosen, and only
        // while _gateways is still null; a failed fetch stores an empty list, so no second fetch
        // happens later in the same session.
        if (step.Id == "tunnel" && IsTunnelVpn && _gateways is null) await LoadGatewaysAsync();
        return true;
    }

    /// <summary>Id miejsca zapisu: wybrany folder/kontener; pusty = korzeń drzewa.</summary>
    private string ParentId => string.IsNullOrEmpty(_placement?.Id) ? null : _placement.Id;

    /// <summary>
    /// Compares each client card's ParentId with the current placement's id, where null stands for
    /// the tree root, so the set follows whichever placement is selected.
    /// </summary>
    private IEnumerable<ConnectionNode> Siblings() =>
        _host.Tree.Nodes.Values.Where(n => n.IsClient && n.ParentId == ParentId);

    /// <summary>Bieżące wartości kroków jako <see cref="ClientInfo"/>.</summary>
    public ClientInfo BuildInfo()
    {
        // The success flags are ignored here; these calls are used only for their parsed out
        // values, and the billing step has already checked the text.
        DecimalOk(nameof(HourlyRate), _hourlyRate, out var rate);
        DecimalOk(nameof(Budget), _budget, out var monthly);
        IntOk(nameof(RoundMinutes), _roundMinutes, 0, 1440, 0, out var round);
        IntOk(nameof(MinimumMinutes), _minimumMinutes, 0, 1440, 0, out var minimum);
        IntOk(nameof(BudgetAlert), _budgetAlert, 1, 100, 80, out var alert);
        // Text fields are trimmed, and blank ones become null through T.
        return new ClientInfo
        {
            FullName = T(_fullName),
            TaxId = T(_taxId),
            Email = T(_email),
            Phone = T(_phone),
            Address = T(_address),
            Website = T(_website),
            AccountManager = T(_accountManager),
            HourlyRate = rate,
            Currency = rate.HasValue || monthly.HasValue ? T(_currency) : null,
            BillingRoundMinutes = round,
            BillingMinimumMinutes = minimum,
            MonthlyHoursBudget = monthly,
            BudgetAlertPercent = alert,
            RecordingRequired = _recordingRequired,
            RequireConnectCode = _requireConnectCode && ConnectCodeAvailable,
            ConnectOnlyPasswords = _connectOnlyPasswords,
            RequireConnectReason = _requireReason,
            RequireWorkNote = _requireWorkNote,
            BlockClipboard = _blockClipboard,
            BlockDrives = _blockDrives
        };
    }

    /// <summary>
    /// Turns blank or whitespace-only text into null and trims the rest; for example, "  " gives
    /// null and " a " gives "a".
    /// </summary>
    internal static string T(string v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    /// <summary>
    /// Skips blank values, so optional fields left empty simply have no summary row.
    /// </summary>
    internal static void Add(List<SummaryRow> rows, string label, string value, bool mono = false)
    {
        // The value is trimmed before it is shown.
        if (!string.IsNullOrWhiteSpace(value)) rows.Add(new SummaryRow(label, value.Trim(), mono));
    }

    protected override IEnumerable<SummarySection> BuildSummary()
    {
        // The summary reads the built ClientInfo where possible, so it shows the same trimmed,
        // parsed and filtered values that will be saved.
        var info = BuildInfo();
        yield return new SummarySection(Step("basics"),
        [
            new SummaryRow(L.T("wizards.client.name"), _name.Trim()),
            new SummaryRow(L.T("wizards.place.label"), _placement?.Title ?? ""),
            new SummaryRow(L.T("wizards.client.color"), _color.Name)
        ]);

        var contact = new List<SummaryRow>();
        Add(contact, L.T("wizards.client.fullName"), info.FullName);
        Add(contact, L.T("wizards.client.taxId"), info.TaxId, mono: true);
        Add(contact, L.T("wizards.client.email"), info.Email, mono: true);
        Add(contact, L.T("wizards.client.phone"), info.Phone, mono: true);
        Add(contact, L.T("wizards.client.address"), info.Address);
        Add(contact, L.T("wizards.client.website"), info.Website, mono: true);
        Add(contact, L.T("wizards.client.accountManager"), info.AccountManager);
        // When no contact field was filled in, a single "nothing entered" row keeps the section
        // from being empty.
        if (contact.Count == 0) contact.Add(new SummaryRow(L.T("wizards.client.stepContact"), L.T("wizards.shell.nothingEntered")));
        yield return new SummarySection(Step("contact"), contact);

        var billing = new List<SummaryRow>();
        // The rate is formatted with two decimals in the current culture followed by the currency;
        // for example, 120.5 with EUR shows as "120.50 EUR".
        if (info.HourlyRate is { } rate) billing.Add(new SummaryRow(L.T("wizards.client.hourlyRate"), $"{rate:N2} {info.Currency}"));
        if (info.MonthlyHoursBudget is { } budget) billing.Add(new SummaryRow(L.T("wizards.client.budget"),
            L.F("wizards.client.budgetValue", ("hours", budget), ("percent", info.BudgetAlertPercent))));
        // Zero rounding or minimum time means "not set" and is left out of the summary.
        if (info.BillingRoundMinutes > 0) billing.Add(new SummaryRow(L.T("wizards.client.round"), L.N("wizards.client.minutes", info.BillingRoundMinutes)));
        if (info.BillingMinimumMinutes > 0) billing.Add(new SummaryRow(L.T("wizards.client.minimum"), L.N("wizards.client.minutes", info.BillingMinimumMinutes)));
        // When there is no rate, budget, rounding or minimum, a single "no billing" row is shown.
        if (billing.Count == 0) billing.Add(new SummaryRow(L.T("wizards.client.stepBilling"), L.T("wizards.client.noBilling")));
        yield return new SummarySection(Step("billing"), billing);

        // Built from info rather than the fields, so the connect-code rule appears only when a
        // server API makes it effective.
        var rules = new List<string>();
        if (info.RecordingRequired) rules.Add(L.T("wizards.client.recordingRequired"));
        if (info.RequireConnectCode) rules.Add(L.T("wizards.client.requireConnectCode"));
        if (info.ConnectOnlyPasswords) rules.Add(L.T("wizards.client.connectOnlyPasswords"));
        if (info.RequireConnectReason) rules.Add(L.T("wizards.client.requireReason"));
        if (info.RequireWorkNote) rules.Add(L.T("wizards.client.requireWorkNote"));
        if (info.BlockClipboard) rules.Add(L.T("wizards.client.blockClipboard"));
        if (info.BlockDrives) rules.Add(L.T("wizards.client.blockDrives"));
        yield return new SummarySection(Step("policy"),
        [
            new SummaryRow(L.T("wizards.client.preset"), SelectedPreset.Title),
            new SummaryRow(L.T("wizards.client.rules"), rules.Count == 0 ? L.T("wizards.client.noRules") : string.Join("\n", rules))
        ]);

        var credentialStep = Step("credential");
        // With the credential off, a single "no credential" row is shown; otherwise the name, the
        // composed login and only whether a password is set, never the password itself.
        yield return new SummarySection(credentialStep,
            !_addCredential
                ? [new SummaryRow(L.T("wizards.client.stepCredential"), L.T("wizards.client.noCredential"))]
                : [new SummaryRow(L.T("wizards.client.credentialName"), EffectiveCredentialName),
                   new SummaryRow(L.T("wizards.connection.username"), CredentialLogin, Mono: true),
                   new SummaryRow(L.T("wizards.connection.password"),
                       L.T(_credentialPassword.Length > 0 ? "wizards.client.passwordSet" : "wizards.client.passwordEmpty"))]);

        // Produces nothing when the tunnel step is unavailable, one section for the method, and a
        // second one when the VPN method is chosen.
        foreach (var section in TunnelSummary())
            yield return section;

        // The access section follows the same visibility as the access step.
        if (HasPeopleStep)
        {
            var groups = AccessGroups.Where(g => g.IsChecked).Select(g => g.Title).ToList();
            var users = People.Where(p => p.IsChecked).Select(p => p.Title).ToList();
            yield return new SummarySection(Step("people"),
            [
                new SummaryRow(L.T("wizards.user.groups"), groups.Count == 0 ? L.T("wizards.user.noneSelected") : string.Join(", ", groups)),
                new SummaryRow(L.T("wizards.client.people"), users.Count == 0 ? L.T("wizards.client.onlyAdmins") : string.Join(", ", users))
            ]);
        }
    }

    protected override async Task<bool> CreateAsync()
    {
        // Permission is checked before anything is written, so a refusal leaves no partial client
        // behind.
        if (!_host.Access.CanCreateIn(ParentId))
        {
            Info.Show(InfoBarSeverity.Error, L.T("wizards.shell.failed"), L.T("main.tree.addOnlyAssigned"));
            return false;
        }

        // InheritCredentials is set to true on every client created here; the ClientInfo comes
        // from the same builder as the summary.
        var node = new ConnectionNode
        {
            Kind = NodeKind.Client,
            ParentId = ParentId,
            Name = _name.Trim(),
            InheritCredentials = true,
            Client = BuildInfo()
        };
        // An icon is set only when a non-default colour was chosen and the catalog has the
        // "building" icon; with the default swatch the node keeps its default look.
        if (_color.Key is not null && NodeIconCatalog.FindIcon("building") is not null)
        {
            node.Settings.Icon = "building";
            node.Settings.IconColor = _color.Key;
        }

        // If the node cannot be saved, the method stops here and no credential, access grant or
        // tunnel is attempted.
        if (!_host.SaveNode(node)) return false;
        Created = node;
        // Credential and access failures are collected as text instead of thrown, so the client
        // stays created and the messages are added to the success text below.
        var extraErrors = SaveExtras(node);
        // Runs after the extras; its outcome is read later through CreatedTunnel and TunnelError,
        // not through a return value.
        await SaveTunnelAsync(node);
        SuccessTitle = L.F("wizards.client.done", ("name", node.Name));
        // The final flag is false only when an agent tunnel was created; in every other case it is
        // true.
        SuccessActions.Add(CloseAction("connection", L.T("wizards.client.nextConnection"), L.T("wizards.client.nextConnectionText"),
            "\uE710", () => Features.Open("wizards.connection", new FeatureContext(_host, node)), CreatedTunnel?.Type != TunnelType.Agent));
        SuccessActions.Add(CloseAction("import", L.T("wizards.client.nextImport"), L.T("wizards.client.nextImportText"),
            "\uE8B5", () => Features.Open("import.servers", new FeatureContext(_host, node, "scan"))));
        // Called after the first two actions are added and before the card and "another" actions,
        // because TunnelSuccess appends to or inserts into the same SuccessActions list, and their
        // order follows these calls.
        var tunnelText = TunnelSuccess(node);
        // For example, with one failed person grant and no tunnel, the text is the done message, a
        // blank line, the "extras failed" heading and that single error line.
        SuccessText = L.T("wizards.client.doneText")
                      + (extraErrors.Count > 0 ? "\n\n" + L.T("wizards.client.extrasFailed") + "\n" + string.Join("\n", extraErrors) : "")
                      + tunnelText;
        // Selects the new client in the tree and then opens its card.
        SuccessActions.Add(CloseAction("card", L.T("wizards.client.nextCard"), L.T("wizards.client.nextCardText"), "\uE779",
            () => { _host.SelectInTree(node.Id); _host.OpenClientCard(node); }));
        // A stay action: the wizard remains open and runs Restart to begin another client.
        SuccessActions.Add(StayAction("another", L.T("wizards.client.nextAnother"), L.T("wizards.client.nextAnotherText"), "\uE8F4", Restart));
        return true;
    }

    /// <summary>
    /// Zapisy po utworzeniu klienta: poświadczenie klienta i dostęp wybranych grup i osób. Błędy nie cofają
    /// utworzonego klienta — wracają jako lista do podsumowania.
    /// </summary>
    private List<string> SaveExtras(ConnectionNode node)
    {
        // Collected messages are returned to CreateAsync; an empty list means every requested
        // extra was saved.
        var errors = new List<string>();
        var store = _host.Db.Store;
        if (_addCredential)
        {
            // The credential is linked to the new client through node.Id, which must already be
            // set by SaveNode.
            var credential = new SharedCredential
            {
                ClientId = node.Id,
                Name = EffectiveCredentialName,
                Username = _credentialUser.Trim(),
                Domain = string.IsNullOrWhiteSpace(_credentialDomain) ? null : _credentialDomain.Trim(),
                PasswordEnc = _credentialPassword.Length > 0 ? _host.Db.Crypto.Encrypt(_credentialPassword) : null
            };
            try
            {
                store.SaveCredential(credential);
                // The tree is updated only after the store save succeeds, so a failed save leaves
                // no credential entry in the tree.
                _host.Tree.SetCredential(credential);
                CreatedCredential = credential;
            }
            catch (Exception ex) when (IsStoreError(ex))
            {
                // The message names the credential and includes the exception text for the
                // summary.
                errors.Add(L.F("wizards.connection.newSharedFailed", ("name", credential.Name)) + ": " + ex.Message);
            }
        }
        // hasło nie zostaje w pamięci kreatora po zapisie
        _credentialPassword = "";

        // No access step means nothing was offered, so no grants are attempted.
        if (!HasPeopleStep) return errors;
        var granted = new List<string>();
        // Ids of the checked groups, gathered into a set for quick lookup.
        var checkedGroups = AccessGroups.Where(g => g.IsChecked).Select(g => g.Id).ToHashSet();
        if (checkedGroups.Count > 0)
        {
            try
            {
                // Groups are re-read from the store instead of reusing the objects loaded in the
                // constructor, so each save writes the store's current group state. One try
                // surrounds the loop, so a failure stops the remaining groups while groups already
                // saved stay saved.
                foreach (var group in store.GetGroups().Where(g => checkedGroups.Contains(g.Id)))
                {
                    // The node id is added only if it is not already present, so the group never
                    // lists it twice.
                    if (!group.NodeIds.Contains(node.Id)) group.NodeIds.Add(node.Id);
                    store.SaveGroup(group);
                    granted.Add(group.Name);
                }
            }
            catch (Exception ex) when (IsStoreError(ex))
            {
                errors.Add(L.F("wizards.client.groupsFailed", ("error", ex.Message)));
            }
        }
        var people = new List<string>();
        // Each person has their own try, so one failing grant does not stop the others; the
        // AppUser comes from the Tag set in the constructor.
        foreach (var user in People.Where(p => p.IsChecked).Select(p => (AppUser)p.Tag!))
        {
            try
            {
                // A read-modify-write of the user's node list: the current list is fetched, the
                // new client is appended, and the whole list is written back.
                var nodes = store.GetUserNodes(user.Id);
                nodes.Add(node.Id);
                store.SetUserNodes(user.Id, nodes);
                people.Add(user.Login);
            }
            catch (Exception ex) when (IsStoreError(ex))
            {
                errors.Add(L.F("wizards.client.personFailed", ("login", user.Login), ("error", ex.Message)));
            }
        }
        // An audit entry is written only when at least one grant succeeded; group names and logins
        // are joined with "/" in a single entry.
        if (granted.Count > 0 || people.Count > 0)
            _host.Db.Audit("client.access", node.Id, $"{node.Name}: grupy={string.Join("/", granted)}, osoby={string.Join("/", people)}, kreator");
        return errors;
    }

    /// <summary>
    /// The exception types treated as recoverable store or network failures; any other exception is
    /// not caught by the filters that use this and propagates.
    /// </summary>
    internal static bool IsStoreError(Exception ex) => ex is InvalidOperationException or UnauthorizedAccessException
        or NotSupportedException or IOException or System.Net.Http.HttpRequestException or System.Data.Common.DbException;

    /// <summary>
    /// Placement, colour, policy preset and toggles, currency and budget alert keep their values
    /// for the next client; the fields below are reset through their setters, so errors are cleared
    /// and change notices are raised.
    /// </summary>
    protected override void ResetForAnother()
    {
        Created = null;
        CreatedCredential = null;
        Name = FullName = TaxId = Email = Phone = Address = Website = AccountManager = "";
        HourlyRate = RoundMinutes = MinimumMinutes = Budget = "";
        AddCredential = false;
        CredentialName = CredentialUser = CredentialDomain = CredentialPassword = "";
        // Unchecks every group and person; the subscriptions from the constructor then refresh
        // PeopleSummary.
        foreach (var item in AccessGroups.Concat(People)) item.IsChecked = false;
        // Tunnel fields and the pending AfterClose action are cleared as part of the same reset.
        ResetTunnel();
    }

    // ===== tunel klienta =====

    private static readonly string[] TunnelFieldKeys = ["gateway", "server", "entry", "user", "password", "extra", "psk", "forticlient", "otp", "config", "stormshield", "routes", "dns", "cert"];

    /// <summary>Źródło bramek — w testach zastępuje <c>GetGateways</c> serwera (domyślne: klient API).</summary>
    internal Func<List<GatewayStatus>> GatewaysSource { get; set; }

    /// <summary>Zapis tunelu — domyślnie przez API serwera; w testach podmieniany.</summary>
    internal Func<TunnelDefinition, TunnelDefinition> SaveTunnelCall { get; set; }

    /// <summary>Metoda tunelu: brak (bezpośrednie połączenie), tunel VPN albo agent.</summary>
    public const string TunnelNone = "none";

    /// <summary>
    /// Filled by InitTunnel with the "none", "tunnel" and "agent" cards.
    /// </summary>
    public IReadOnlyList<ChoiceCard> TunnelMethods { get; private set; } = [];
    /// <summary>
    /// Never null after InitTunnel; IsTunnelVpn and IsTunnelAgent read its Id.
    /// </summary>
    private ChoiceCard _tunnelMethod;
    private TunnelPreset _tunnelPreset;
    /// <summary>
    /// Set when the user picks a preset, so that loading gateways does not replace an explicit
    /// choice.
    /// </summary>
    private bool _tunnelPresetChosen;
    public IReadOnlyList<TunnelPreset> TunnelPresetList { get; private set; } = [];
    /// <summary>
    /// Null means gateways have not been loaded yet; after a load, even a failed one, it holds a
    /// list, possibly empty.
    /// </summary>
    private List<GatewayStatus> _gateways;

    /// <summary>
    /// Sets the default method, builds the preset list, installs the default gateway and save
    /// delegates, and creates the import commands before applying the first preset.
    /// </summary>
    private void InitTunnel()
    {
        TunnelMethods =
        [
            new(TunnelNone, L.T("wizards.client.tunnelNone"), L.T("wizards.client.tunnelNoneText"), "\uE711"),
            new("tunnel", L.T("wizards.tunnel.methodTunnel"), L.T("wizards.tunnel.methodTunnelText"), "\uE968"),
            new("agent", L.T("wizards.tunnel.methodAgent"), L.T("wizards.tunnel.methodAgentText"), "\uE7F8")
        ];
        // The default method is "none", so by default no tunnel is created.
        _tunnelMethod = TunnelMethods[0];

        // bez agenta (osobna metoda) i bez schematów skryptowych
        var api = _host.Api;
        // Presets come from the API when one exists, otherwise from the static list; the agent
        // type and the two script keys are excluded because the agent has its own method card.
        TunnelPresetList = [.. (api is not null ? TunnelViewModel.AvailablePresets(api) : TunnelPresets.All)
            .Where(p => p.Type != TunnelType.Agent && p.Key is not ("script" or "gw-script"))];
        // Prefers the first server-located preset that is not a script type, otherwise takes the
        // first entry in the list.
        _tunnelPreset = TunnelPresetList.FirstOrDefault(p => p.Location == TunnelLocation.Server && p.Type != TunnelType.Script)
                        ?? TunnelPresetList[0];
        // Without an API the source yields an empty list, so the VPN step shows no gateways
        // instead of failing.
        GatewaysSource = () => _host.Api?.GetGateways() ?? [];
        // Without an API the default save throws InvalidOperationException, which SaveTunnelAsync
        // catches and reports as TunnelError.
        SaveTunnelCall = tunnel => (_host.Api ?? throw new InvalidOperationException(L.T("wizards.shell.failed"))).SaveTunnel(tunnel);

        // ładowanie konfiguracji z pliku i importy (jak w edytorze)
        TunnelConfigFileCommand = new RelayCommand(LoadTunnelConfigFile);
        TunnelFortiImportCommand = new RelayCommand(ImportFortiClient);
        TunnelStormshieldImportCommand = new RelayCommand(ImportStormshield);
        // Runs once at the end so field visibility, hint and extra-field label match the initial
        // preset.
        ApplyTunnelPreset();
    }

    /// <summary>Cała ścieżka tworzenia tunelu jest serwerowa.</summary>
    public bool HasTunnelStep => WizardAccess.CanUseServerWizards(_host);

    /// <summary>
    /// Null is ignored; a real change re-raises both method flags and calls RefreshSteps so the VPN
    /// step appears or disappears.
    /// </summary>
    public ChoiceCard TunnelMethod
    {
        get => _tunnelMethod;
        set { if (value is not null && Set(ref _tunnelMethod, value)) { OnPropertyChanged(nameof(IsTunnelVpn)); OnPropertyChanged(nameof(IsTunnelAgent)); RefreshSteps(); } }
    }

    /// <summary>
    /// Both flags are false when server wizards are unavailable, even if a method card is selected,
    /// so SaveTunnelAsync then creates nothing.
    /// </summary>
    public bool IsTunnelVpn => HasTunnelStep && _tunnelMethod.Id == "tunnel";
    public bool IsTunnelAgent => HasTunnelStep && _tunnelMethod.Id == "agent";

    /// <summary>Widoczność pól wg wybranego schematu (jak w edytorze tuneli).</summary>
    public VisibilityMap TunnelFields { get; } = new();

    public TunnelPreset TunnelPreset
    {
        get => _tunnelPreset;
        set
        {
            // Null or an unchanged preset returns early, without marking the preset as explicitly
            // chosen.
            if (value is null || !Set(ref _tunnelPreset, value)) return;
            _tunnelPresetChosen = true;
            ApplyTunnelPreset();
        }
    }

    /// <summary>
    /// An empty string when the preset has no hint, so the view never binds to null.
    /// </summary>
    public string TunnelHint => _tunnelPreset.Hint ?? "";

    /// <summary>Nazwa pola dodatkowego z wybranego schematu; domyślna, gdy schemat nie ma własnej.</summary>
    public string TunnelExtraLabel => _tunnelPreset.ExtraLabel ?? L.T("tunnels.edit.extraLabelDefault");

    /// <summary>
    /// Re-applies everything that depends on the preset: field visibility, hint, extra-field label,
    /// gateway labels, cleared field errors and the gateway fit warning.
    /// </summary>
    private void ApplyTunnelPreset()
    {
        var preset = _tunnelPreset;
        // Every key in TunnelFieldKeys gets a fresh visibility flag for the current preset;
        // ValidateTunnel and TunnelSummary read these flags.
        TunnelFields.Update(TunnelFieldKeys, key => TunnelViewModel.FieldVisible(preset, key));
        OnPropertyChanged(nameof(TunnelHint));
        OnPropertyChanged(nameof(TunnelExtraLabel));
        if (_gateways is not null)
        {
            var saved = _tunnelGatewayIndex;
            // Gateway labels depend on the preset, so they are rebuilt whenever the preset
            // changes.
            TunnelGatewayNames = _gateways.Select(g => TunnelViewModel.GatewayLabel(g, preset)).ToList();
            // Writing -1 straight to the field and then setting the saved index through the
            // property makes Set see a change; for example, with saved index 2, the property goes
            // from -1 to 2 and raises its notice, so the view re-selects the item after the list
            // was replaced.
            _tunnelGatewayIndex = -1; // przeładowanie pozycji zebrało zaznaczenie — przywróć ręcznie
            TunnelGatewayIndex = saved;
        }
        // Errors raised under the previous preset no longer apply; "TunnelGateway" is a plain key
        // because no property has that name.
        foreach (var key in new[] { nameof(TunnelServer), nameof(TunnelEntry), nameof(TunnelConfig), "TunnelGateway" })
            Errors.Clear(key);
        UpdateGatewayWarning();
    }

    /// <summary>
    /// Null from the fit check becomes an empty string, which means no warning.
    /// </summary>
    private void UpdateGatewayWarning() =>
        TunnelGatewayWarning = TunnelGatewayFit.Problem(_tunnelPreset, SelectedGateway, null) ?? "";

    private IReadOnlyList<string> _tunnelGatewayNames = [];
    private int _tunnelGatewayIndex = -1;

    /// <summary>Gotowe opisy bramek wg aktualnego wyboru metody/schematu (jak <c>GatewayItems</c> w edytorze).</summary>
    public IReadOnlyList<string> TunnelGatewayNames { get => _tunnelGatewayNames; private set => Set(ref _tunnelGatewayNames, value); }

    public int TunnelGatewayIndex
    {
        get => _tunnelGatewayIndex;
        set
        {
            // An unchanged index returns early; a change clears the gateway error and recomputes
            // the fit warning for the new gateway.
            if (!Set(ref _tunnelGatewayIndex, value)) return;
            Errors.Clear("TunnelGateway");
            UpdateGatewayWarning();
        }
    }

    private string _tunnelGatewayWarning = "";
    public string TunnelGatewayWarning { get => _tunnelGatewayWarning; private set => Set(ref _tunnelGatewayWarning, value); }

    /// <summary>
    /// Null when gateways were not loaded or the index is outside the list, for example index -1
    /// after an empty load.
    /// </summary>
    private GatewayStatus SelectedGateway =>
        _gateways is not null && _tunnelGatewayIndex >= 0 && _tunnelGatewayIndex < _gateways.Count
            ? _gateways[_tunnelGatewayIndex] : null;

    private string _tunnelServer = "";
    private string _tunnelEntry = "";
    private string _tunnelUser = "";
    private string _tunnelPassword = "";
    private string _tunnelExtra = "";
    private string _tunnelPsk = "";
    private string _tunnelConfig = "";
    private string _tunnelRoutes = "";
    private string _tunnelDns = "";

    public string TunnelServer { get => _tunnelServer; set { if (Set(ref _tunnelServer, value ?? "")) Errors.Clear(nameof(TunnelServer)); } }
    public string TunnelEntry { get => _tunnelEntry; set { if (Set(ref _tunnelEntry, value ?? "")) Errors.Clear(nameof(TunnelEntry)); } }
    /// <summary>
    /// User, password, extra field and PSK setters clear no errors because ValidateTunnel never
    /// checks them.
    /// </summary>
    public string TunnelUser { get => _tunnelUser; set => Set(ref _tunnelUser, value ?? ""); }
    /// <summary>
    /// Kept untrimmed, as are PSK and config text, because BuildTunnel passes them through as
    /// typed.
    /// </summary>
    public string TunnelPassword { get => _tunnelPassword; set => Set(ref _tunnelPassword, value ?? ""); }
    public string TunnelExtra { get => _tunnelExtra; set => Set(ref _tunnelExtra, value ?? ""); }
    public string TunnelPsk { get => _tunnelPsk; set => Set(ref _tunnelPsk, value ?? ""); }
    public string TunnelConfig { get => _tunnelConfig; set { if (Set(ref _tunnelConfig, value ?? "")) Errors.Clear(nameof(TunnelConfig)); } }
    public string TunnelRoutes { get => _tunnelRoutes; set => Set(ref _tunnelRoutes, value ?? ""); }
    public string TunnelDns { get => _tunnelDns; set => Set(ref _tunnelDns, value ?? ""); }

    /// <summary>Po utworzeniu klienta i tunelu okno tunelu otwiera się po zamknięciu kreatora.</summary>
    public bool OpenTunnelWindow { get => _openTunnelWindow; set => Set(ref _openTunnelWindow, value); }

    /// <summary>
    /// Assigned in InitTunnel, which runs from the constructor, so the view always finds these
    /// commands set.
    /// </summary>
    public ICommand TunnelConfigFileCommand { get; private set; }

    public ICommand TunnelFortiImportCommand { get; private set; }

    public ICommand TunnelStormshieldImportCommand { get; private set; }

    /// <summary>Nowo zapisany tunel (null przy pominięciu kroku albo błędzie zapisu).</summary>
    public TunnelDefinition CreatedTunnel { get; private set; }

    /// <summary>Komunikat błędu zapisu tunelu — klient i poświadczenie zostają zapisane.</summary>
    public string TunnelError { get; private set; }

    /// <summary>
    /// Set only by the FortiClient import; BuildTunnel uses them only when the preset lists the
    /// "proposals" field.
    /// </summary>
    private string _tunnelIke;
    private string _tunnelEsp;
    private bool _openTunnelWindow;

    /// <summary>
    /// Fetches gateways on a thread pool thread; any store or network failure, or a cancellation,
    /// produces an empty list instead of an error.
    /// </summary>
    private async Task LoadGatewaysAsync()
    {
        List<GatewayStatus> gateways;
        try
        {
            gateways = await Task.Run(GatewaysSource);
        }
        catch (Exception ex) when (IsStoreError(ex) || ex is TaskCanceledException)
        {
            gateways = [];
        }
        // Storing the list, even an empty one, blocks further fetches through LeaveStepAsync.
        _gateways = gateways;
        // Written to the field directly, with the notice raised at the end; the first gateway is
        // preselected, or -1 when there is none.
        _tunnelGatewayIndex = gateways.Count > 0 ? 0 : -1;
        // bez jawnego wyboru schematu start na bramce, jeśli jest dostępna; jawny wybór wygrywa
        if (!_tunnelPresetChosen && gateways.Count > 0)
        {
            var gw = TunnelPresetList.FirstOrDefault(p => p.Location == TunnelLocation.Gateway);
            if (gw is not null) { _tunnelPreset = gw; OnPropertyChanged(nameof(TunnelPreset)); }
        }
        // Rebuilds the gateway labels for the now current preset and recomputes the warning.
        ApplyTunnelPreset();
        OnPropertyChanged(nameof(TunnelGatewayIndex));
    }

    /// <summary>
    /// Uses &amp;= so every visible field is checked and all errors show together; for example, a
    /// gateway preset with an empty gateway list fails with the "pair a gateway first" message.
    /// </summary>
    private bool ValidateTunnel()
    {
        var preset = _tunnelPreset;
        var ok = true;
        if (preset.Location == TunnelLocation.Gateway)
            ok &= Errors.Set("TunnelGateway", SelectedGateway is null ? L.T("tunnels.edit.pairGatewayFirst") : null);
        // Server and entry are required only when the current preset shows them.
        if (TunnelFields["server"])
            ok &= Required(nameof(TunnelServer), _tunnelServer);
        if (TunnelFields["entry"])
            ok &= Required(nameof(TunnelEntry), _tunnelEntry);
        // Config text is required only for OpenVPN and WireGuard presets that show the config
        // field, and a value of only whitespace counts as empty.
        if (TunnelFields["config"] && preset.Type is TunnelType.OpenVpn or TunnelType.WireGuard)
            ok &= Errors.Set(nameof(TunnelConfig), _tunnelConfig.Trim().Length == 0 ? L.T("wizards.client.tunnelConfigRequired") : null);
        return ok;
    }

    /// <summary>
    /// Same rule as T: blank becomes null, anything else is trimmed.
    /// </summary>
    private static string Clean(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Wartość <see cref="TunnelDefinition"/> z pól wybranego schematu — te same znaczenia co w edytorze.</summary>
    public TunnelDefinition BuildTunnel(string nodeId, string name)
    {
        // The agent method ignores all VPN fields and builds a fixed agent definition with a
        // 30-second connect timeout.
        if (IsTunnelAgent)
            return new TunnelDefinition { NodeId = nodeId, Name = name, Type = TunnelType.Agent, Preset = "agent", ConnectTimeoutSeconds = 30 };
        var preset = _tunnelPreset;
        // Checks the preset's own field list rather than the visibility map, which also covers
        // "proposals", a key not in TunnelFieldKeys.
        bool F(string key) => preset.Fields.Contains(key);
        // Fields the preset does not use are stored as null, so values typed under an earlier
        // preset are dropped.
        return new TunnelDefinition
        {
            NodeId = nodeId,
            Name = name,
            Type = preset.Type,
            Preset = preset.Key,
            VpnProtocol = preset.Protocol,
            Server = F("server") ? Clean(_tunnelServer) : null,
            VpnEntry = F("entry") ? Clean(_tunnelEntry) : null,
            Username = F("user") ? Clean(_tunnelUser) : null,
            Password = F("password") && _tunnelPassword.Length > 0 ? _tunnelPassword : null,
            Extra = F("extra") ? Clean(_tunnelExtra) : null,
            PreSharedKey = F("psk") && _tunnelPsk.Length > 0 ? _tunnelPsk : null,
            ConfigText = F("config") && _tunnelConfig.Trim().Length > 0 ? _tunnelConfig : null,
            IkeProposals = F("proposals") && _tunnelIke is not null ? _tunnelIke : null,
            EspProposals = F("proposals") && _tunnelEsp is not null ? _tunnelEsp : null,
            StartCommand = preset.Type == TunnelType.Script ? preset.StartCommand?.Replace("\n", "\r\n") : null,
            StopCommand = preset.Type == TunnelType.Script ? preset.StopCommand?.Replace("\n", "\r\n") : null,
            Routes = F("routes") ? Clean(_tunnelRoutes) : null,
            Dns = F("dns") ? Clean(_tunnelDns) : null,
            Location = preset.Location,
            GatewayId = preset.Location == TunnelLocation.Gateway ? SelectedGateway?.Gateway.Id : null,
            OtpMode = OtpMode.None,
            ConnectTimeoutSeconds = 45
        };
    }

    /// <summary>
    /// Reads a configuration file chosen by the user into TunnelConfig, refusing files larger than
    /// 256 KiB.
    /// </summary>
    private void LoadTunnelConfigFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("tunnels.window.configFile"),
            Filter = L.T("wizards.client.tunnelConfigFilter")
        };
        // Returns without any change when the dialog is cancelled.
        if (!TunnelFileDialogs.Show(dialog, Dialogs.Owner)) return;
        try
        {
            // The size limit is thrown as InvalidOperationException so that the same catch below
            // reports it along with read errors.
            if (new FileInfo(dialog.FileName).Length > 256 * 1024)
                throw new InvalidOperationException(L.T("wizards.client.tunnelConfigTooLarge"));
            // Line endings are normalised to CRLF, and the setter clears any config error.
            TunnelConfig = File.ReadAllText(dialog.FileName).ReplaceLineEndings("\r\n");
            Info.Show(InfoBarSeverity.Success, L.F("wizards.client.tunnelConfigLoaded", ("file", Path.GetFileName(dialog.FileName))), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("wizards.client.tunnelConfigFailed"), ex.Message);
        }
    }

    /// <summary>Import profilu z FortiClient (jak w edytorze tuneli): schemat, serwer, trasy, IKE/ESP.</summary>
    private void ImportFortiClient()
    {
        // Fills the tunnel fields from a profile picked in the FortiClient import window; nothing
        // changes when the window is cancelled or returns no selection.
        var dialog = new Views.Tunnels.FortiClientImportWindow();
        if (Dialogs.ShowDialog(dialog) != true || dialog.Selected is not { } connection) return;
        var preset = TunnelPresetList.FirstOrDefault(p => p.Key == connection.Preset);
        // The preset changes only when the profile's preset key is in the list; going through the
        // setter marks it as explicitly chosen and re-applies field visibility.
        if (preset is not null) TunnelPreset = preset;
        // The server is always overwritten, while routes and the extra field change only when the
        // profile provides them.
        TunnelServer = connection.Server;
        if (connection.Routes is not null) TunnelRoutes = connection.Routes;
        if (connection.LocalId is not null) TunnelExtra = connection.LocalId;
        // The proposals are assigned even when null, replacing any values from an earlier import.
        _tunnelIke = connection.IkeProposals;
        _tunnelEsp = connection.EspProposals;
        // For IPsec profiles the message asks for the PSK, and an IPsec profile without routes
        // also notes that all traffic goes through the tunnel.
        Info.Show(InfoBarSeverity.Success,
            L.F("tunnels.edit.fortiLoaded", ("name", connection.Name)),
            (connection.Kind == "IPsec" ? L.T("tunnels.edit.fortiFillInPsk") : L.T("tunnels.edit.fortiFillIn"))
                + (connection.Routes is null && connection.Kind == "IPsec" ? " " + L.T("tunnels.edit.fortiAllTraffic") : ""));
    }

    /// <summary>Import konfiguracji Stormshield do pola konfiguracji (jak w edytorze tuneli).</summary>
    private void ImportStormshield()
    {
        // Places the Stormshield configuration in the config field with CRLF line endings; a
        // cancelled window or a null config changes nothing.
        var dialog = new Views.Tunnels.StormshieldImportWindow();
        if (Dialogs.ShowDialog(dialog) != true || dialog.Config is null) return;
        TunnelConfig = dialog.Config.ReplaceLineEndings("\r\n");
        Info.Show(InfoBarSeverity.Success, L.F("tunnels.edit.stormshieldLoaded", ("address", dialog.Address)),
            L.T("tunnels.edit.stormshieldFillIn"));
    }

    /// <summary>
    /// Returns no section without the tunnel step, only the method section for "none" and the
    /// agent, and a second VPN section only for the VPN method.
    /// </summary>
    private IEnumerable<SummarySection> TunnelSummary()
    {
        if (!HasTunnelStep) yield break;
        var rows = new List<SummaryRow> { new(L.T("wizards.tunnel.method"), _tunnelMethod.Title) };
        // For the agent method, a row notes what follows after the wizard closes.
        if (IsTunnelAgent) rows.Add(new SummaryRow(L.T("wizards.tunnel.nextWindow"), L.T("wizards.client.tunnelAgentAfter")));
        yield return new SummarySection(Step("tunnel"), rows);
        if (!IsTunnelVpn) yield break;

        var vpn = new List<SummaryRow> { new(L.T("tunnels.window.type"), _tunnelPreset.Name) };
        // The gateway row appears only for gateway-located presets and is skipped by Add when no
        // gateway is selected.
        if (_tunnelPreset.Location == TunnelLocation.Gateway) Add(vpn, L.T("tunnels.window.gateway"), SelectedGateway?.Gateway.Name, mono: false);
        if (TunnelFields["server"]) Add(vpn, L.T("tunnels.window.server"), _tunnelServer, mono: true);
        if (TunnelFields["entry"]) Add(vpn, L.T("tunnels.window.entry"), _tunnelEntry, mono: false);
        if (TunnelFields["user"]) Add(vpn, L.T("tunnels.window.user"), _tunnelUser, mono: true);
        // Shows only whether a password was entered, never its value.
        if (TunnelFields["password"]) Add(vpn, L.T("tunnels.window.password"), L.T(_tunnelPassword.Length > 0 ? "wizards.client.passwordSet" : "wizards.client.passwordEmpty"));
        if (TunnelFields["extra"]) Add(vpn, TunnelExtraLabel, _tunnelExtra, mono: true);
        // The PSK and the config each get a row only when present, again without showing their
        // content.
        if (TunnelFields["psk"] && _tunnelPsk.Length > 0) Add(vpn, L.T("tunnels.window.psk"), L.T("wizards.client.passwordSet"));
        if (TunnelFields["config"] && _tunnelConfig.Trim().Length > 0) Add(vpn, L.T("tunnels.window.configFile"), L.T("wizards.client.tunnelConfigSet"));
        if (TunnelFields["routes"]) Add(vpn, L.T("tunnels.window.routes"), _tunnelRoutes, mono: true);
        if (TunnelFields["dns"]) Add(vpn, L.T("tunnels.window.dns"), _tunnelDns, mono: true);
        if (_openTunnelWindow) Add(vpn, L.T("wizards.client.tunnelOpenWindow"), L.T("common.yes"));
        yield return new SummarySection(Step("tunnelvpn"), vpn);
    }

    /// <summary>
    /// Creates the chosen tunnel through SaveTunnelCall and records either the result or the error,
    /// leaving the client and credential saved either way.
    /// </summary>
    private async Task SaveTunnelAsync(ConnectionNode node)
    {
        // Cleared first so results from an earlier client created with this instance do not carry
        // over.
        CreatedTunnel = null;
        TunnelError = null;
        // Method "none" and an unavailable tunnel step both end here without saving anything.
        if (!IsTunnelVpn && !IsTunnelAgent) return;
        var definition = BuildTunnel(node.Id, node.Name);
        // The definition is built before the secrets are cleared, and it keeps its own references
        // to the strings, so clearing the fields does not affect what is sent.
        _tunnelPassword = _tunnelPsk = "";
        // The delegate is copied to a local before Task.Run, so the call uses the delegate set at
        // this moment.
        var save = SaveTunnelCall;
        try
        {
            CreatedTunnel = await Task.Run(() => save(definition));
        }
        catch (Exception ex) when (IsStoreError(ex) || ex is TaskCanceledException)
        {
            // Only the message is kept; TunnelSuccess turns it into a retry action and a line in
            // the success text.
            TunnelError = ex.Message;
        }
        // Tunnels are reloaded whether or not the save succeeded.
        _host.LoadTunnels();
    }

    /// <summary>
    /// Picks the follow-up for one of five cases: no tunnel step, a failed save, method "none", a
    /// created agent tunnel, or a created VPN tunnel; it returns text to append to the success
    /// message.
    /// </summary>
    private string TunnelSuccess(ConnectionNode node)
    {
        if (!HasTunnelStep) return "";
        if (TunnelError is { } error)
        {
            // The method is copied to a local so the retry action opens the agent or the tunnel
            // editor as chosen now, even if the method is reset before the action runs.
            var agent = IsTunnelAgent;
            SuccessActions.Add(CloseAction("tunnel", L.T(agent ? "wizards.client.nextAgent" : "wizards.client.nextTunnel"), L.T("wizards.client.nextTunnelRetryText"), "\uE968",
                () => { if (agent) TunnelActions.ShowAgentFor(_host, node, null); else TunnelActions.EditTunnelOf(_host, node, null); }));
            return "\n\n" + L.F("wizards.client.tunnelFailed", ("error", error));
        }
        var tunnel = CreatedTunnel;
        // A null tunnel without an error means the "none" method was chosen, so an action offers
        // the tunnel wizard for later.
        if (tunnel is null)
        {
            SuccessActions.Add(CloseAction("tunnel", L.T("wizards.client.nextTunnel"), L.T("wizards.client.nextTunnelText"), "\uE968",
                () => Features.Open("wizards.tunnel", new FeatureContext(_host, node))));
            return "";
        }
        // utworzono tunel: agent czeka na sparowanie — dalej „Pobierz agenta”, inaczej sprawdzenie/edycja
        if (tunnel.Type == TunnelType.Agent)
        {
            // Inserted at index 0 so the agent action comes first, and AfterClose also opens the
            // agent window when the wizard closes.
            SuccessActions.Insert(0, CloseAction("agent", L.T("wizards.client.nextAgent"), L.T("wizards.client.nextAgentText"), "\uE7F8",
                () => TunnelActions.ShowAgentFor(_host, node, tunnel), true));
            AfterClose = () => TunnelActions.ShowAgentFor(_host, node, tunnel);
            return "\n\n" + L.F("wizards.client.tunnelDone", ("name", tunnel.Name));
        }
        // A VPN tunnel gets a connection check action and an editor action, appended after the
        // earlier actions.
        SuccessActions.Add(CloseAction("tunnelcheck", L.T("wizards.client.nextTunnelCheck"), L.T("wizards.client.nextTunnelCheckText"), "\uE9D9",
            () => Features.Open("vpn.tunnel.check", new FeatureContext(_host, node, null, tunnel))));
        SuccessActions.Add(CloseAction("tunnelwindow", L.T("wizards.client.nextTunnelWindow"), L.T("wizards.client.nextTunnelWindowText"), "\uE713",
            () => TunnelActions.EditTunnelOf(_host, node, tunnel)));
        // The editor opens automatically on close only when the user asked for it.
        if (_openTunnelWindow)
            AfterClose = () => TunnelActions.EditTunnelOf(_host, node, tunnel);
        return "\n\n" + L.F("wizards.client.tunnelDone", ("name", tunnel.Name));
    }

    /// <summary>
    /// Loaded gateways, the chosen preset and the preset-chosen flag are kept for the next client;
    /// only the method, the field values, the proposals and the created results are cleared.
    /// </summary>
    private void ResetTunnel()
    {
        CreatedTunnel = null;
        TunnelError = null;
        // Goes through the setter, so the method flags are re-raised and the steps refreshed back
        // to "no tunnel".
        TunnelMethod = TunnelMethods[0];
        TunnelServer = TunnelEntry = TunnelUser = TunnelPassword = TunnelExtra = TunnelPsk = TunnelConfig = TunnelRoutes = TunnelDns = "";
        _tunnelIke = _tunnelEsp = null;
        OpenTunnelWindow = false;
        // oczekujące okno tunelu (rejestracja agenta) musi wygasnąć wraz z sesją kreatora, nie wystrzelić przy innym zamknięciu
        AfterClose = null;
    }

    // ===== zestawy polityki =====

    /// <summary>Zestaw polityki sesji klienta. <see cref="Custom"/> — ręczne warunki.</summary>
    public enum PolicyPreset
    {
        /// <summary>
        /// The default preset; ApplyPreset turns every toggle off.
        /// </summary>
        Standard,
        /// <summary>
        /// ApplyPreset turns on recording, connect code, connect-only passwords and work notes.
        /// </summary>
        Strict,
        /// <summary>
        /// No toggles change when this is chosen; the current values are kept for manual editing.
        /// </summary>
        Custom
    }

    /// <summary>Kafelek wyboru zestawu polityki dla <see cref="ChoiceBar"/>.</summary>
    public sealed record PresetCard(PolicyPreset Preset, string Title, string Description, string Glyph);

    /// <summary>Kolor brandingu klienta: klucz koloru z katalogu (nazwa + próbka);
    /// <see cref="Key"/> null = domyślny motyw.</summary>
    public sealed record ColorChoice(string Key, string Name, Brush Brush);
}
