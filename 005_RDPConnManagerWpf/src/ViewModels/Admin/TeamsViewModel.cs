/*
 * A master-detail editor for teams: a left-hand list of rows, and a right-hand editor for the
 * selected team's name, description, manager, calendar flag, members and groups. Teams, users and
 * groups come from the API store. Edits are kept in this view model's fields and the two id sets
 * until SaveCurrent copies them onto a clone of the current team and sends it. After each save,
 * revert-to-new or delete, LoadTeams rebuilds the list and selects a row again. The _loading flag
 * is raised during programmatic updates, so property setters and checkbox callbacks don't treat
 * them as user edits.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Správa týmů v režimu master‑detail: levý seznam, vpravo odškrtávací seznamy
/// členů a skupin. Data se načítají a ukládají přes <see cref="ApiConnectionStore"/>.
/// Změny se shromažďují do rozpracovaného týmu a uloží se spolu tlačítkem Uložit.
/// </summary>
public sealed class TeamsViewModel : AdminPageViewModel
{
    private readonly ApiConnectionStore _api;
    /// <summary>
    /// Active users only, sorted by display name or login; reused for member checks, manager
    /// choices, row avatars and name lookups.
    /// </summary>
    private readonly List<AppUser> _users;
    private readonly List<AccessGroup> _groups;

    /// <summary>
    /// Sorted snapshot of the server's teams, replaced with new instances on every LoadTeams.
    /// </summary>
    private List<Team> _teams = [];
    /// <summary>Tým právě zobrazený v editoru; <c>null</c> u nového, dosud neuloženého.</summary>
    private Team? _current;
    /// <summary>
    /// Set while the editor holds unsaved edits; ConfirmDiscard asks before these are lost.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// While true, SelectedRow, MarkDirty and CheckChanged ignore changes because the code itself
    /// is making them.
    /// </summary>
    private bool _loading;

    /// <summary>Identifikátory členů zatržených v rozpracovaném týmu.</summary>
    private readonly HashSet<string> _memberIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of the groups checked for the team being edited; it pairs with _memberIds and is copied
    /// into the saved team.
    /// </summary>
    private readonly HashSet<string> _groupIds = new(StringComparer.Ordinal);

    private static string WindowTitle => L.T("teams.title");

    public InfoBarState Info { get; } = new();

    public ObservableCollection<TeamRow> Rows { get; } = [];

    /// <summary>Členové týmu — plný seznam uživatelů, zatržené ti, kteří v týmu jsou.</summary>
    public ObservableCollection<Check> MemberChecks { get; } = [];

    /// <summary>Skupiny uživatelů, které může tým přidružit.</summary>
    public ObservableCollection<Check> GroupChecks { get; } = [];

    /// <summary>Vedoucí týmu; první položka s identifikátorem <c>null</c> znamená žádného.</summary>
    public IReadOnlyList<ManagerChoice> Managers { get; }

    /// <summary>
    /// Groups are added once in the constructor, so this value doesn't change afterwards.
    /// </summary>
    public bool HasGroups => GroupChecks.Count > 0;

    private string _countText = "0";
    private TeamRow? _selectedRow;
    private bool _isEmptyPanel;
    private string _name = "";
    private string _description = "";
    private ManagerChoice? _manager;
    private bool _hasCalendar;
    private string _titleText = "";
    private string _memberSearch = "";
    private string _membersBadge = "";
    private string _groupsBadge = "";
    private bool _focusName;

    public event Action? TeamShown;

    public TeamRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            // Nothing happens unless Set reports a real change; null or loading-time selections
            // only move the highlight.
            if (!Set(ref _selectedRow, value))
                return;
            if (_loading || value is null)
                return;
            var team = value.Team;
            // Re-selecting the row of the team already shown doesn't reload the editor or prompt
            // about changes.
            if (!ReferenceEquals(team, _current))
                SelectTeam(team);
        }
    }

    public string CountText
    {
        get => _countText;
        private set => Set(ref _countText, value);
    }

    public bool IsEmptyPanel
    {
        get => _isEmptyPanel;
        private set => Set(ref _isEmptyPanel, value);
    }

    public string Name
    {
        get => _name;
        set
        {
            // Null is stored as empty, so the trims done later in saving and titles never see
            // null.
            if (!Set(ref _name, value ?? string.Empty))
                return;
            MarkDirty();
            UpdateTitle();
        }
    }

    public string Description
    {
        get => _description;
        set
        {
            if (Set(ref _description, value ?? string.Empty))
                MarkDirty();
        }
    }

    public ManagerChoice? Manager
    {
        get => _manager;
        set
        {
            if (Set(ref _manager, value))
                MarkDirty();
        }
    }

    public bool HasCalendar
    {
        get => _hasCalendar;
        set
        {
            if (Set(ref _hasCalendar, value))
                MarkDirty();
        }
    }

    public string TitleText
    {
        get => _titleText;
        private set => Set(ref _titleText, value);
    }

    /// <summary>Rozpracovaný tým má neuložené změny.</summary>
    public bool IsDirty => _dirty;

    /// <summary>Filtr seznamu členů podle přihlašovacího jména nebo celého jména.</summary>
    public string MemberSearch
    {
        get => _memberSearch;
        set
        {
            if (Set(ref _memberSearch, value ?? string.Empty))
                FillMembers();
        }
    }

    public string MembersBadge
    {
        get => _membersBadge;
        private set => Set(ref _membersBadge, value);
    }

    public string GroupsBadge
    {
        get => _groupsBadge;
        private set => Set(ref _groupsBadge, value);
    }

    /// <summary>Požadavek na přesun kurzoru do pole názvu.</summary>
    public bool FocusName
    {
        get => _focusName;
        private set => Set(ref _focusName, value);
    }

    public ICommand NewCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RevertCommand { get; }
    public ICommand SaveCommand { get; }

    public TeamsViewModel(ApiConnectionStore api, string? selectTeamId = null)
    {
        _api = api;
        NewCommand = new RelayCommand(NewTeam);
        // Enabled only when the current team is in the loaded list, so an unsaved new team can't
        // be deleted.
        DeleteCommand = new RelayCommand(DeleteTeam, () => _current is not null && _teams.Contains(_current));
        RevertCommand = new RelayCommand(Revert);
        SaveCommand = new RelayCommand(() => SaveCurrent());

        // Inactive users are left out of every list, so they can't be picked as members or as
        // manager.
        _users = api.GetUsers().Where(u => u.IsActive)
            .OrderBy(u => u.DisplayName ?? u.Login, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        _groups = api.GetGroups();

        // The first entry, with a null id, stands for no manager; ShowTeam falls back to it when a
        // team's manager id matches no active user.
        List<ManagerChoice> managers = [new(null, L.T("teams.editor.noManager"))];
        managers.AddRange(_users.Select(u => new ManagerChoice(u.Id, NameOf(u))));
        Managers = managers.AsReadOnly();

        // Group checkboxes are built once here; ShowTeam only changes their IsChecked state.
        foreach (var group in _groups)
            GroupChecks.Add(new Check(this, group.Id, group.Name, group.Description, false, isGroup: true));

        LoadTeams(selectTeamId);
    }

    /// <summary>Zavření stránky — s neuloženými změnami se nejdřív nabídne uložení.</summary>
    public override bool CanClose() => ConfirmDiscard();

    /// <summary>Přechod na jinou stránku — s rozpracovaným týmem se neodejde bez dotazu na uložení.</summary>
    public override bool CanLeave() => ConfirmDiscard();

    private static string NameOf(AppUser user)
        => !string.IsNullOrEmpty(user.DisplayName) ? $"{user.DisplayName} ({user.Login})" : user.Login;

    /// <summary>
    /// Returns the display name, falling back to the login, or an empty string for an id that
    /// matches no active user.
    /// </summary>
    private string UserName(string? id)
        => _users.FirstOrDefault(u => u.Id == id)?.DisplayName ?? _users.FirstOrDefault(u => u.Id == id)?.Login ?? "";

    private void RequestNameFocus()
    {
        // Změna se v UI projeví jen při změně hodnoty; proto se
        // nejdřív vrací k false.
        FocusName = false;
        FocusName = true;
    }

    // ---- Načtení a výběr ---------------------------------------------------

    private void LoadTeams(string? selectId)
    {
        // Teams are sorted by name, ignoring case, in the current culture; the rows follow that
        // order.
        _teams = _api.GetTeams().OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // _loading keeps any change to SelectedRow caused by Rows.Clear from starting SelectTeam.
        _loading = true;
        Rows.Clear();
        foreach (var team in _teams)
        {
            // Member ids without an active user become null in FirstOrDefault and are dropped by
            // OfType, so counts and avatars include only resolved users.
            var members = team.AllUserIds().Select(id => _users.FirstOrDefault(u => u.Id == id))
                .OfType<AppUser>().ToList();
            Rows.Add(new TeamRow
            {
                Team = team,
                Manager = team.ManagerUserId is null
                    ? L.T("teams.row.noManager")
                    : L.F("teams.row.manager", ("name", UserName(team.ManagerUserId))),
                MemberCount = L.N("teams.count.people", members.Count),
                GroupCount = L.N("teams.count.groups", team.GroupIds.Count),
                Avatars = [.. members.Take(4).Select(u => new MemberAvatar(u.Login, u.DisplayName ?? u.Login))],
                ToolTip = team.Description,
            });
        }
        _loading = false;

        CountText = _teams.Count.ToString();
        // The empty panel shows only when there are no teams and nothing is being edited; callers
        // clear _current first when they want it.
        IsEmptyPanel = _teams.Count == 0 && _current is null;

        var select = Rows.FirstOrDefault(r => r.Team.Id == selectId) ?? Rows.FirstOrDefault();
        if (select is not null)
        {
            // Clearing _current makes the setter's ReferenceEquals check fail, so SelectTeam runs
            // and ConfirmDiscard passes without asking.
            _current = null;
            // If selectId matches no row, the first row is used; with no rows the editor keeps its
            // current state.
            SelectedRow = select;
        }
        RelayCommand.Refresh();
    }

    private void SelectTeam(Team team)
    {
        // When the user cancels the prompt, the highlight moves back to the team still being
        // edited.
        if (!ConfirmDiscard())
        {
            ReselectCurrent();
            return;
        }
        // Saving reloads the list with new instances, so the chosen team is looked up again by id.
        var fresh = _teams.FirstOrDefault(t => t.Id == team.Id) ?? team;
        ShowTeam(fresh);
        // Example: team A is dirty and row B is clicked. Saving A reloads the list, and the nested
        // selection leaves A's new row highlighted. B's new instance is then shown, and
        // ReselectCurrent moves the highlight to B's row.
        if (!ReferenceEquals(fresh, team))
            ReselectCurrent();
    }

    /// <summary>Načte tým do editoru bez ptaní na rozpracované změny.</summary>
    private void ShowTeam(Team team)
    {
        // With _loading raised, the setters below don't mark the team as dirty.
        _loading = true;
        _current = team;
        IsEmptyPanel = false;

        Name = team.Name;
        Description = team.Description ?? string.Empty;
        Manager = Managers.FirstOrDefault(m => m.UserId == team.ManagerUserId) ?? Managers[0];
        HasCalendar = team.HasCalendar;

        _memberIds.Clear();
        _memberIds.UnionWith(team.MemberIds);
        _groupIds.Clear();
        _groupIds.UnionWith(team.GroupIds);
        // These IsChecked changes reach CheckChanged, but it returns at once because _loading is
        // set.
        foreach (var group in GroupChecks)
            group.IsChecked = _groupIds.Contains(group.Id);

        // This rebuilds only if a filter was active, so FillMembers is also called directly to
        // show the new team's checked members.
        MemberSearch = string.Empty;
        FillMembers();
        Info.Close();
        _loading = false;

        // Dirty is cleared after the setters have run, so the newly shown team starts clean.
        SetDirty(false);
        UpdateTitle();
        UpdateBadges();
        RelayCommand.Refresh();
        TeamShown?.Invoke();
    }

    /// <summary>Zatržítko člena nebo skupiny se promítne do rozpracovaného týmu a označí změny.</summary>
    internal void CheckChanged(Check check)
    {
        if (_loading)
            return;
        // Each checkbox updates its own id set; the item's IsGroup flag decides whether that is
        // the members or the groups set.
        var set = check.IsGroup ? _groupIds : _memberIds;
        if (check.IsChecked)
            set.Add(check.Id);
        else
            set.Remove(check.Id);
        MarkDirty();
        UpdateBadges();
    }

    /// <summary>Naplní filtrovaný seznam členů; stav zatržítek se přebírá z rozpracovaného týmu.</summary>
    private void FillMembers()
    {
        // The caller's _loading value is restored at the end, so FillMembers called from ShowTeam
        // doesn't end ShowTeam's loading phase early.
        bool loading = _loading;
        _loading = true;
        // Example: the search " jan " becomes "jan" and matches any user whose login or display
        // name contains it, ignoring case.
        string filter = _memberSearch.Trim();
        MemberChecks.Clear();
        foreach (var user in _users.Where(u => filter.Length == 0
                     || u.Login.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                     || (u.DisplayName?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false)))
        {
            // Checked state comes from _memberIds, so hidden members stay in the team and are
            // checked again when the filter shows them.
            MemberChecks.Add(new Check(this, user.Id,
                !string.IsNullOrEmpty(user.DisplayName) ? user.DisplayName! : user.Login,
                user.Login, _memberIds.Contains(user.Id), isGroup: false));
        }
        _loading = loading;
    }

    private void UpdateBadges()
    {
        MembersBadge = _memberIds.Count.ToString();
        GroupsBadge = _groupIds.Count.ToString();
    }

    private void UpdateTitle()
    {
        string name = _name.Trim();
        TitleText = name.Length == 0 ? L.T("teams.newTeam") : name;
        // IsDirty is raised here too, because a name edit changes both the title and the dirty
        // state.
        OnPropertyChanged(nameof(IsDirty));
    }

    // ---- Akce --------------------------------------------------------------

    /// <summary>Založí nový, dosud neuložený tým a přesune kurzor do pole názvu.</summary>
    private void NewTeam()
    {
        if (!ConfirmDiscard())
            return;
        // Výběr v seznamu se zruší bez přepnutí týmu.
        _loading = true;
        // A null value never triggers SelectTeam; this only removes the highlight.
        SelectedRow = null;
        _loading = false;

        ShowTeam(new Team());
        // ShowTeam cleared dirty; setting it again makes the unsaved new team prompt before it is
        // left or closed.
        SetDirty(true);
        UpdateTitle();
        RelayCommand.Refresh();
        RequestNameFocus();
    }

    /// <summary>Vrátí editor zpět na uložené hodnoty rozpracovaného týmu.</summary>
    private void Revert()
    {
        if (_current is null)
            return;
        // The saved version is looked up by id, because _current may be an instance from an
        // earlier load.
        var saved = _teams.FirstOrDefault(t => t.Id == _current.Id);
        if (saved is not null)
        {
            ShowTeam(saved);
            return;
        }
        // Nový, ještě neuložený tým — zahodí se a levý seznam zvýrazní první po třídění.
        _current = null;
        SetDirty(false);
        LoadTeams(null);
    }

    /// <summary>Znovu zvýrazní v seznamu vlevo dosavadní tým — po odmítnutí přechodu na jiný.</summary>
    private void ReselectCurrent() => Deferred.Run(() =>
    {
        _loading = true;
        SelectedRow = Rows.FirstOrDefault(r => ReferenceEquals(r.Team, _current));
        _loading = false;
    });

    /// <summary>
    /// Sets the flag without the _loading check, for programmatic resets and saves.
    /// </summary>
    private void SetDirty(bool dirty)
    {
        _dirty = dirty;
        OnPropertyChanged(nameof(IsDirty));
    }

    /// <summary>Vlastní změnu editoru zapíše jako rozpracovanou.</summary>
    private void MarkDirty()
    {
        if (_loading)
            return;
        SetDirty(true);
        UpdateTitle();
    }

    /// <summary>Ověří, že neuložené změny nevadí; nabídne uložit. <see langword="false"/> = zůstane se.</summary>
    private bool ConfirmDiscard()
    {
        // Clean editors, and an editor with no team, let the caller continue without a prompt.
        if (!_dirty || _current is null)
            return true;
        var fetch = Dialogs.AskYesNoCancel(
            L.F("teams.saveQuestion", ("name", _name.Trim())), WindowTitle);
        // Null means Cancel, so the caller stays; true saves, and the answer follows the save
        // result; false discards the edits.
        if (fetch is null)
            return false;
        if (fetch == true)
            return SaveCurrent();
        SetDirty(false);
        return true;
    }

    /// <summary>Uloží rozpracovaný tým; <see langword="false"/>, nedá-li se to udělat.</summary>
    private bool SaveCurrent()
    {
        // With no team in the editor there is nothing to save, and callers are allowed to
        // continue.
        if (_current is null)
            return true;
        string name = _name.Trim();
        if (name.Length == 0)
        {
            Info.Show(InfoBarSeverity.Error, L.T("teams.notSaved"), L.T("teams.errors.nameRequired"));
            RequestNameFocus();
            return false;
        }
        // Odebrání kalendáře uloženého týmu se musí potvrdit.
        if (_current.HasCalendar && !_hasCalendar && _teams.Contains(_current)
            && !Dialogs.Ask(L.F("teams.calendarRemoveQuestion", ("name", name)), WindowTitle, true, DialogKind.Warning))
        {
            return false;
        }

        // Edits go onto a clone, so _current keeps its old values if the save fails or is
        // cancelled.
        var team = _current.Clone();
        team.Name = name;
        // A blank or whitespace-only description is stored as null; any other description is
        // trimmed.
        team.Description = string.IsNullOrWhiteSpace(_description) ? null : _description.Trim();
        team.ManagerUserId = _manager?.UserId;
        team.MemberIds = [.. _memberIds];
        team.GroupIds = [.. _groupIds];
        team.HasCalendar = _hasCalendar;

        try
        {
            var saved = _api.SaveTeam(team);
            SetDirty(false);
            // The list reloads with the id the API returned, so a newly created team is found and
            // selected.
            LoadTeams(saved.Id);
            Info.Show(InfoBarSeverity.Success, L.F("teams.saved.title", ("time", DateTime.Now)), L.T("teams.saved.text"));
            return true;
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException
                                     or NotSupportedException or HttpRequestException)
        {
            Info.Show(InfoBarSeverity.Error, L.T("teams.saveError"), e.Message);
            return false;
        }
    }

    private void DeleteTeam()
    {
        if (_current is null || !_teams.Contains(_current))
            return;
        // Teams with a calendar get a different confirmation text.
        string question = _current.HasCalendar ? "teams.delete.questionCalendar" : "teams.delete.question";
        if (!Dialogs.Ask(L.F(question, ("name", _current.Name)), WindowTitle, true, DialogKind.Warning))
            return;

        try
        {
            _api.DeleteTeam(_current.Id);
            // The name is kept before _current is cleared, for the success message.
            string name = _current.Name;
            // Clearing _current lets LoadTeams show the empty panel when the last team is gone.
            _current = null;
            SetDirty(false);
            LoadTeams(null);
            Info.Show(InfoBarSeverity.Success, L.T("teams.delete.done"), L.F("teams.quoted", ("name", name)));
        }
        catch (Exception e) when (e is InvalidOperationException or UnauthorizedAccessException
                                     or NotSupportedException or HttpRequestException)
        {
            // On failure _current and the editor stay as they were, so the user can try again.
            Info.Show(InfoBarSeverity.Error, L.T("teams.delete.failed"), e.Message);
        }
    }

    // ---- Datové třídy ------------------------------------------------------

    /// <summary>Řádek seznamu týmů.</summary>
    public sealed class TeamRow : ToneRow
    {
        /// <summary>
        /// The team instance the row was built from; SelectTeam and ReselectCurrent compare it with
        /// _current.
        /// </summary>
        public required Team Team { get; init; }
        public string Name => Team.Name;
        public string? Description => Team.Description;
        public bool HasCalendar => Team.HasCalendar;
        public string Manager { get; init; } = "";
        public string MemberCount { get; init; } = "";
        public string GroupCount { get; init; } = "";
        public List<MemberAvatar> Avatars { get; init; } = [];
    }

    /// <summary>
    /// A member shown in a row's avatar strip; DisplayName falls back to the login.
    /// </summary>
    public sealed record MemberAvatar(string Login, string DisplayName);

    /// <summary>Položka seznamu s odškrtávacím políčkem — člen nebo skupina.</summary>
    public sealed class Check : ObservableObject
    {
        /// <summary>
        /// The view model that is told about every real change to IsChecked.
        /// </summary>
        private TeamsViewModel? owner;
        private bool _isChecked;

        /// <summary>
        /// The starting state goes straight into the field, so building an item never calls
        /// CheckChanged.
        /// </summary>
        public Check(TeamsViewModel owner, string id, string name, string? detail, bool isChecked, bool isGroup)
        {
            this.owner = owner;
            _isChecked = isChecked;
            Id = id;
            Name = name;
            Detail = detail;
            IsGroup = isGroup;
        }

        public string Id { get; }
        /// <summary>Jméno uživatele, nebo název skupiny.</summary>
        public string Name { get; }
        /// <summary>Přihlašovací jméno členů; u skupiny popis.</summary>
        public string? Detail { get; }
        public bool IsGroup { get; }
        /// <summary>Přihlašovací jméno člena; u skupiny prázdné.</summary>
        public string Login => IsGroup ? "" : Detail ?? "";

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // The owner is told only when the value actually changes.
                if (Set(ref _isChecked, value))
                    owner!.CheckChanged(this);
            }
        }
    }

    /// <summary>
    /// UserId is null for the no-manager entry; Text is the label shown in the picker.
    /// </summary>
    public sealed record ManagerChoice(string? UserId, string Text);
}
