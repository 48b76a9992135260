using System.Collections.ObjectModel;
using System.Data.Common;
using System.Windows.Input;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>Strona zarządzania dostępem użytkowników do elementów. Stan ekranu: LISTA GRUP oraz
/// PANEL WYBRANEJ GRUPY (nazwa, opis, DRZEWO DOSTĘPU, CZŁONKOWIE), przyciski i pasek stanu.
/// Teksty dynamiczne budowane w ViewModelu, stałe zdania przez klucze <see cref="L"/>.
/// Inna grupa / opuszczenie strony przy niezapisanych zmianach → pytanie (Zapisz, nie zapisuj, anuluj).</summary>
public sealed class GroupsViewModel : AdminPageViewModel {
    private readonly DatabaseSession _db;
    private readonly NodeTree _tree;
    private readonly List<AppUser> _users;
    private List<AccessGroup> _groups = new();
    private AccessGroup? _current;
    private bool _dirty;
    private bool _loading;
    private GroupRow? _selectedRow;
    private bool _isEmptyPanel;
    /// <summary>Zestaw członków w pamięci: zmiany zaznaczeń trafiają najpierw tutaj, a do bazy
    /// dopiero przy zapisie grupy.</summary>
    private readonly HashSet<string> _memberIds = new();
    private string _countText = "0", _name = "", _description = "", _titleText = "", _nodesSummary = "";
    private string _membersSummary = "", _statusText = "";
    private string _memberSearch = "", _membersInfo = "";
    private bool _membersEmpty;
    private string? _membersEmptyDescription;
    private string? _membersBadge;
    private bool _focusName;
    /// <summary>Tytuł okien pytań strony (niezapisane zmiany, usuwanie).</summary>
    private static string WindowTitle => L.T("admin.groups.title");

    /// <summary>Pasek komunikatów formularza.</summary>
    public InfoBarState Info { get; } = new();
    /// <summary>Drzewo dostępu wybranej grupy.</summary>
    public AccessTreeViewModel AccessTree { get; } = new();
    public ObservableCollection<GroupRow> Rows { get; } = new();
    /// <summary>Aktywni użytkownicy (wg filtra) z zaznaczeniem członkostwa w wybranej grupie.</summary>
    public ObservableCollection<MemberCheck> MemberChecks { get; } = new();

    public GroupsViewModel(DatabaseSession db, NodeTree tree, string? selectGroupId = null) {
        _db = db; _tree = tree;
        AccessTree.GroupMode = true;
        // Any change in the access tree made by the user marks the form as changed and updates the
        // item count.
        AccessTree.Changed += (_, _) => { MarkDirty(); UpdateSummary(); };
        NewCommand = new RelayCommand(NewGroup);
        DuplicateCommand = new RelayCommand(DuplicateGroup, () => CanEditSaved);
        DeleteCommand = new RelayCommand(DeleteGroup, () => CanEditSaved);
        RevertCommand = new RelayCommand(Revert);
        SaveCommand = new RelayCommand(() => SaveCurrent());
        AllCommand = new RelayCommand(() => SetAllMembers(true));
        NoneCommand = new RelayCommand(() => SetAllMembers(false));
        AccessTree.Build(tree);
        // Only active users are listed. _memberIds is seeded from all of the group's UserIds, so
        // inactive members are not shown but are still written back on save.
        _users = db.Store.GetUsers().Where(u => u.IsActive).OrderBy(u => u.DisplayName ?? u.Login, StringComparer.CurrentCultureIgnoreCase).ToList();
        LoadGroups(selectGroupId);
    }

    /// <summary>Wiersz wybrany na liście. Zmiana wiersza pyta o niezapisane zmiany; po anulowaniu
    /// zaznaczenie wraca do bieżącej grupy.</summary>
    public GroupRow? SelectedRow {
        get => _selectedRow;
        set {
            // Set returns false when the same row is set again, so nothing below runs. Rows set
            // while _loading is true, and the row of the group already shown, never go through the
            // unsaved-changes prompt.
            if (!Set(ref _selectedRow, value)) return;
            if (!_loading && value != null && !ReferenceEquals(value.Group, _current)) SelectGroup(value.Group);
        }
    }
    /// <summary>Liczba grup w tekście na listę.</summary>
    public string CountText { get => _countText; private set => Set(ref _countText, value); }

    /// <summary>Stan pusty: brak grup i brak wybranej grupy.</summary>
    public bool IsEmptyPanel { get => _isEmptyPanel; private set => Set(ref _isEmptyPanel, value); }

    public string Name {
        get => _name;
        set { if (!Set(ref _name, value ?? "")) return; MarkDirty(); UpdateTitle(); }
    }

    public string Description {
        get => _description;
        set { if (Set(ref _description, value ?? "")) MarkDirty(); }
    }

    public string TitleText { get => _titleText; private set => Set(ref _titleText, value); }
    public bool IsDirty => _dirty;

    /// <summary>Liczba elementów w drzewie dostępu (pasek stanu).</summary>
    public string NodesSummary { get => _nodesSummary; private set => Set(ref _nodesSummary, value); }
    /// <summary>Liczba członków grupy (pasek stanu).</summary>
    public string MembersSummary { get => _membersSummary; private set => Set(ref _membersSummary, value); }
    /// <summary>Tekst stanu (pasek stanu).</summary>
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    /// <summary>Filtr listy użytkowników; każda zmiana odświeża listę.</summary>
    public string MemberSearch {
        get => _memberSearch;
        set { if (Set(ref _memberSearch, value ?? "")) FillMembers(); }
    }

    /// <summary>Lista użytkowników jest pusta.</summary>
    public bool IsMembersEmpty { get => _membersEmpty; private set => Set(ref _membersEmpty, value); }
    /// <summary>Opis pustej listy użytkowników.</summary>
    public string? MembersEmptyDescription { get => _membersEmptyDescription; private set => Set(ref _membersEmptyDescription, value); }

    /// <summary>Tekst informacyjny listy członków.</summary>
    public string MembersInfo { get => _membersInfo; private set => Set(ref _membersInfo, value); }
    /// <summary>Liczba zaznaczonych członków.</summary>
    public string? MembersBadge { get => _membersBadge; private set => Set(ref _membersBadge, value); }
    /// <summary>Prośba do widoku o przeniesienie focusu na pole nazwy (przełączenie false → true).</summary>
    public bool FocusName {
        get => _focusName;
        private set => Set(ref _focusName, value);
    }

    public ICommand NewCommand { get; }
    public ICommand DuplicateCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand RevertCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand AllCommand { get; }
    public ICommand NoneCommand { get; }
    /// <summary>Zgłaszane po pokazaniu grupy w formularzu.</summary>
    public event Action? GroupShown;
    public override bool CanClose() => ConfirmDiscard();
    public override bool CanLeave() => ConfirmDiscard();
    /// <summary>
    /// A group not in _groups is a new or duplicated group that has never been saved. Duplicate and
    /// delete act only on saved groups.
    /// </summary>
    private bool CanEditSaved => _current != null && _groups.Contains(_current);

    /// <summary>Krótka lista nazw: "a, b, c +N".</summary>
    private static string Summary(IEnumerable<string> names, int max = 3) {
        var all = names.ToList();
        // For example, with max 3, the names a, b, c, d, e give "a, b, c +2", and a, b give "a,
        // b".
        return all.Count <= max ? string.Join(", ", all) : $"{string.Join(", ", all.Take(max))} +{all.Count - max}";
    }

    /// <summary>
    /// Setting false and then true gives the view a real change every time, even when the flag was
    /// already true after an earlier request.
    /// </summary>
    private void RequestNameFocus() { FocusName = false; FocusName = true; }

    /// <summary>Wczytuje listę grup i wybiera grupę o <paramref name="selectId"/> albo pierwszą.</summary>
    private void LoadGroups(string? selectId) {
        _groups = _db.Store.GetGroups();
        _loading = true;
        Rows.Clear();
        foreach (var group in _groups) {
            // Ids that _tree does not resolve to a ConnectionNode are dropped, so the counts and
            // tooltip show only existing connections.
            var nodes = group.NodeIds.Select(_tree.Get).OfType<ConnectionNode>().ToList();
            var members = _users.Where(u => group.UserIds.Contains(u.Id)).ToList();
            Rows.Add(new GroupRow {
                Group = group,
                Nodes = nodes.Count == 0 ? L.T("admin.groups.row.empty") : Summary(nodes.Select(n => n.Name)),
                Members = members.Count == 0 ? L.T("admin.groups.row.noMembers") : Summary(members.Select(u => u.DisplayName ?? u.Login)),
                NodeCount = L.N("admin.groups.count.items", nodes.Count),
                MemberCount = L.N("admin.groups.count.people", members.Count),
                Avatars = members.Take(4)
                    .Select(u => new MemberAvatar(u.Login, u.DisplayName ?? u.Login)).ToList(),
                ToolTip = (group.Description is { Length: > 0 } desc ? desc + "\n" : "")
                    + string.Join("\n", nodes.Select(_tree.PathOf))
            });
        }
        _loading = false;
        CountText = _groups.Count.ToString();
        // An unsaved new group stays on screen even when there are no saved groups, so the empty
        // panel needs both conditions.
        IsEmptyPanel = _groups.Count == 0 && _current == null;
        // A null or unknown selectId falls back to the first row. With no rows, the current form
        // is left as it is.
        var row = Rows.FirstOrDefault(r => r.Group.Id == selectId) ?? Rows.FirstOrDefault();
        if (row != null) {
            // _current = null: wybór wiersza pokaże grupę bez pytania o niezapisane zmiany.
            _current = null;
            SelectedRow = row;
        }
        RelayCommand.Refresh();
    }

    /// <summary>Wybór grupy z listy: najpierw pytanie o niezapisane zmiany.</summary>
    private void SelectGroup(AccessGroup group) {
        if (!ConfirmDiscard()) { ReselectCurrent(); return; }
        if (!_groups.Contains(group)) {
            // Saving reloaded the list, so the chosen group is taken from the new list and the
            // list selection is matched to the group shown afterwards.
            var fresh = _groups.FirstOrDefault(g => g.Id == group.Id);
            if (fresh != null) ShowGroup(fresh);
            ReselectCurrent();
            return;
        }
        ShowGroup(group);
    }

    /// <summary>Wypełnia formularz danymi grupy.</summary>
    private void ShowGroup(AccessGroup group) {
        _loading = true;                            // wypełnianie formularza nie oznacza zmian
        _current = group;
        IsEmptyPanel = false;
        Name = group.Name;
        // A null description is shown as an empty string. Saving turns it back into null.
        Description = group.Description ?? "";
        AccessTree.SetExplicit(group.NodeIds);
        _memberIds.Clear(); foreach (var id in group.UserIds) _memberIds.Add(id);
        MemberSearch = "";
        FillMembers();
        StatusText = "";
        Info.Close();
        _loading = false;
        // This comes after _loading is reset, because the property setters above would otherwise
        // have marked the form as changed.
        SetDirty(false);
        UpdateTitle();
        UpdateSummary();
        RelayCommand.Refresh();
        GroupShown?.Invoke();
    }

    /// <summary>Odbudowuje listę użytkowników wg filtra; zaznaczenie pochodzi z <see cref="_memberIds"/>.</summary>
    private void FillMembers() {
        // The previous value is restored rather than cleared, because ShowGroup calls this while
        // it is still loading and must stay in loading mode.
        var restore = _loading;
        _loading = true;                            // tworzenie wierszy nie zmienia zestawu członków
        var filter = _memberSearch.Trim();
        MemberChecks.Clear();
        foreach (var u in _users.Where(u => filter.Length == 0 || u.Login.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                                       || (u.DisplayName?.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ?? false)))
            MemberChecks.Add(new MemberCheck(this, u, _memberIds.Contains(u.Id)));
        _loading = restore;
        IsMembersEmpty = MemberChecks.Count == 0;
        MembersEmptyDescription = filter.Length > 0 ? L.F("admin.groups.members.noMatch", ("filter", filter)) : L.T("admin.groups.members.noAccounts");
        UpdateMembersInfo();
    }

    /// <summary>Zmiana zaznaczenia użytkownika: aktualizuje zestaw członków.</summary>
    internal void MemberChanged(MemberCheck check) {
        if (_loading) return;
        // The HashSet ignores a duplicate add or the removal of an id that is not present.
        if (check.IsChecked) _memberIds.Add(check.User.Id); else _memberIds.Remove(check.User.Id);
        MarkDirty();
        UpdateMembersInfo();
    }

    /// <summary>Zaznacza lub odznacza wszystkich widocznych użytkowników.</summary>
    private void SetAllMembers(bool value) {
        // Only rows that pass the current filter are touched. Each change goes through
        // MemberChanged, so members hidden by the filter stay in _memberIds.
        foreach (var check in MemberChecks) check.IsChecked = value;
    }

    private void UpdateMembersInfo() {
        MembersInfo = L.T("admin.groups.members.info");
        MembersBadge = _memberIds.Count.ToString();
        UpdateSummary();
    }

    private void UpdateSummary() {
        NodesSummary = L.N("admin.groups.count.items", AccessTree.Explicit.Count);
        MembersSummary = L.N("admin.groups.count.people", _memberIds.Count);
    }

    private void UpdateTitle() {
        var name = _name.Trim();
        TitleText = name.Length == 0 ? L.T("admin.groups.newGroup") : name;
        OnPropertyChanged(nameof(IsDirty));
    }

    // --- Polecenia ---------------------------------------------------

    private void NewGroup() {
        if (!ConfirmDiscard()) return;
        _loading = true;                            // odznaczenie wiersza bez ponownego pytania
        SelectedRow = null;
        _loading = false;
        // ShowGroup clears dirty, so the new group is marked dirty again afterwards. Leaving it
        // then prompts even if nothing was typed.
        ShowGroup(new AccessGroup());
        SetDirty(true);
        UpdateTitle();
        RelayCommand.Refresh();
        RequestNameFocus();
    }

    private void DuplicateGroup() {
        if (_current == null || !ConfirmDiscard()) return;
        var copy = new AccessGroup {
            Name = L.F("admin.groups.copyName", ("name", _current.Name)),
            Description = _current.Description,
            NodeIds = _current.NodeIds.ToList(),
            UserIds = _current.UserIds.ToList()
        };
        _loading = true;                            // jak przy NewGroup
        SelectedRow = null;
        _loading = false;
        // Like a new group, the copy has not been saved, so it is not in _groups until SaveCurrent
        // reloads the list.
        ShowGroup(copy);
        SetDirty(true);
        UpdateTitle();
        RelayCommand.Refresh();
        RequestNameFocus();
    }

    private void Revert() {
        if (_current == null) return;
        var saved = _groups.FirstOrDefault(g => g.Id == _current.Id);
        if (saved != null) {
            ShowGroup(saved);
        } else {                                    // nigdy nie była zapisana — znika z widoku
            // The unsaved group is dropped and dirty is cleared first, so LoadGroups selects the
            // first saved group without a prompt.
            _current = null;
            SetDirty(false);
            LoadGroups(null);
        }
    }

    /// <summary>
    /// The list is reselected after the current selection change has finished. Setting SelectedRow
    /// inside that change would be overwritten by the control that started it. _loading keeps this
    /// reselection from asking about unsaved changes again.
    /// </summary>
    private void ReselectCurrent() => Deferred.Run(() => {
        _loading = true;
        SelectedRow = Rows.FirstOrDefault(r => ReferenceEquals(r.Group, _current));
        _loading = false;
    });

    private void SetDirty(bool dirty) {
        _dirty = dirty;
        OnPropertyChanged(nameof(IsDirty));
    }

    private void MarkDirty() {
        if (_loading) return;
        SetDirty(true);
        UpdateTitle();
    }

    /// <summary>Pyta o niezapisane zmiany: tak zapisuje, nie odrzuca zmiany, anuluj przerywa.</summary>
    private bool ConfirmDiscard() {
        // With nothing changed or no group shown, leaving is always allowed without a prompt.
        if (!_dirty || _current == null) return true;
        var choice = Dialogs.AskYesNoCancel(L.F("admin.groups.saveQuestion", ("name", _name.Trim())), WindowTitle);
        if (choice == null) return false;
        // A failed save returns false, so the selection change or navigation is cancelled and the
        // edits stay in the form.
        if ((bool)choice) return SaveCurrent();
        // Choosing "no" only clears the flag. The caller shows another group or leaves, which
        // drops the edits.
        SetDirty(false);
        return true;
    }

    /// <summary>Zapisuje bieżącą grupę; zwraca true, gdy zapis się udał.</summary>
    private bool SaveCurrent() {
        // With no group shown there is nothing to save, and callers treat this as success.
        if (_current == null) return true;
        var name = _name.Trim();
        if (name.Length == 0) {
            Info.Show(InfoBarSeverity.Error, L.T("admin.groups.notSaved"), L.T("admin.groups.nameRequired"));
            RequestNameFocus();
            return false;
        }
        var updated = new AccessGroup {
            Id = _current.Id,
            Name = name,
            Description = string.IsNullOrWhiteSpace(_description) ? null : _description.Trim(),
            NodeIds = AccessTree.Explicit.ToList(),
            UserIds = _memberIds.ToList()
        };
        try {
            _db.Store.SaveGroup(updated);
            // An audit entry is written only when the store is not ApiConnectionStore.
            if (_db.Store is not Data.Api.ApiConnectionStore)
                _db.Audit("group.save", null, $"{updated.Name}: elementów {updated.NodeIds.Count}, członków {updated.UserIds.Count}");
            SetDirty(false);
            // This reloads from the store and selects the saved id. Dirty is already false, so the
            // selection shows the group without a prompt.
            LoadGroups(updated.Id);
            Info.Show(InfoBarSeverity.Success, L.F("admin.groups.saved.title", ("time", DateTime.Now)), L.T("admin.groups.saved.text"));
            return true;
        } catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException or DbException) {
            Info.Show(InfoBarSeverity.Error, L.T("admin.groups.saveError"), ex.Message);
            return false;
        }
    }

    private void DeleteGroup() {
        if (_current == null || !_groups.Contains(_current)) return;
        // The member count comes from the saved group, not from unsaved checkbox changes.
        var n = _current.UserIds.Count;
        if (!Dialogs.Ask(n > 0 ? L.N("admin.groups.delete.questionMembers", n, ("name", _current.Name)) : L.F("admin.groups.delete.question", ("name", _current.Name)),
                WindowTitle, true, DialogKind.Warning)) return;
        try {
            _db.Store.DeleteGroup(_current.Id);
            if (_db.Store is not Data.Api.ApiConnectionStore) _db.Audit("group.delete", null, _current.Name);
            // The name is captured before _current is cleared, for the message shown after the
            // reload.
            var deleted = _current.Name;
            // Usunięta grupa nie jest już bieżąca; lista wczytywana od nowa.
            _current = null;
            SetDirty(false);
            LoadGroups(null);
            // When the last group is deleted, no success bar is shown, and the empty panel appears
            // instead.
            if (_groups.Count > 0) Info.Show(InfoBarSeverity.Success, L.T("admin.groups.delete.done"), L.F("admin.groups.quoted", ("name", deleted)));
        } catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or NotSupportedException or DbException) {
            Info.Show(InfoBarSeverity.Error, L.T("admin.groups.delete.failed"), ex.Message);
        }
    }

    /// <summary>Wiersz listy grup. Teksty budowane w ViewModelu; Avatars to miniatury pierwszych członków.</summary>
    public sealed class GroupRow : RDPConnManager.Wpf.Views.Admin.ToneRow {
        public required AccessGroup Group { get; init; }
        public string Name => Group.Name;
        public string? Description => Group.Description;
        public string Nodes { get; init; } = "";
        public string Members { get; init; } = "";
        public string NodeCount { get; init; } = "";
        public string MemberCount { get; init; } = "";
        /// <summary>Pierwsi członkowie grupy (najwyżej czterech) jako miniatury.</summary>
        public List<MemberAvatar> Avatars { get; init; } = new();
    }

    /// <summary>Miniatura członka na liście grup.</summary>
    public sealed record MemberAvatar(string Login, string DisplayName);

    /// <summary>Użytkownik z polem wyboru członkostwa w grupie.</summary>
    public sealed class MemberCheck : ObservableObject {
        public MemberCheck(GroupsViewModel owner, AppUser user, bool isChecked) {
            _owner = owner;
            _isChecked = isChecked;
            User = user;
        }

        public AppUser User { get; }
        public string Name => User.DisplayName is { Length: > 0 } name ? name : User.Login;
        public bool IsAdmin => User.Role == UserRole.Admin;
        /// <summary>Tekst wiersza: "nazwa (login)", administrator oznaczony osobnym tekstem.</summary>
        public string Text => User.Role == UserRole.Admin ? L.F("admin.groups.member.admin", ("name", BaseText)) : BaseText;

        /// <summary>
        /// For example, display name "Jan" with login "jk" gives "Jan (jk)". An empty display name
        /// gives the login alone.
        /// </summary>
        private string BaseText => User.DisplayName is { Length: > 0 } name ? $"{name} ({User.Login})" : User.Login;
        private readonly GroupsViewModel _owner;

        private bool _isChecked;
        public bool IsChecked {
            get => _isChecked;
            set { if (Set(ref _isChecked, value)) _owner.MemberChanged(this); }
        }
    }
}
