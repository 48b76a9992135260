/*
 * Edits the layout of a connection tree: it loads ConnectionNode records into a mutable State
 * holding names, parents, per-folder child order, touched folders and a change log, and lets
 * commands, drag-and-drop and cut/paste rename, create folders, delete, move and reorder entries.
 * Each edit first calls Checkpoint so Undo can restore a full snapshot, then logs a change text
 * and calls Rebuild, which regenerates the LayoutItem tree and the Changes collection from State.
 * Permissions for loaded nodes come from AccessPolicy, while folders created in this session are
 * always editable and movable. Saving diffs State against the loaded nodes through BuildChanges
 * and passes the result to the save delegate, which returns an error text or null.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Main;

public sealed class TreeLayoutViewModel : WindowViewModel
{
    /// <summary>
    /// Key for root-level children in State.Order and State.Touched, because a null folder id can't
    /// be a dictionary key.
    /// </summary>
    private const string RootKey = "";

    /// <summary>
    /// Loaded nodes by Id; the baseline for diffing and the source of permissions, icons and stored
    /// SortOrder values.
    /// </summary>
    private readonly Dictionary<string, ConnectionNode> _original;
    private readonly AccessPolicy _access;
    /// <summary>
    /// Receives the computed changes and returns null on success or an error text to show the user.
    /// </summary>
    private readonly Func<TreeLayoutChanges, string?> _save;

    /// <summary>
    /// Replaced as a whole by Undo, so everything undoable must live inside State.
    /// </summary>
    private State _state;
    /// <summary>
    /// Ids of folders created in this session, which have no entry in _original; Undo prunes ids
    /// missing from the restored state.
    /// </summary>
    private readonly HashSet<string> _newFolders = new();
    /// <summary>
    /// Snapshots taken before each edit, newest on top.
    /// </summary>
    private readonly Stack<State> _undo = new();
    /// <summary>
    /// Maps ids to the LayoutItems of the current tree; cleared and refilled by every Rebuild.
    /// </summary>
    private readonly Dictionary<string, LayoutItem> _items = new();

    private LayoutItem? _selected;
    private string _searchText = "";
    /// <summary>
    /// Id marked by Cut; kept across rebuilds so the new item gets IsCut again.
    /// </summary>
    private string? _cutId;
    private string _status = "";

    public ObservableCollection<LayoutItem> Roots { get; } = new();
    public ObservableCollection<string> Changes { get; } = new();

    public TreeLayoutViewModel(IEnumerable<ConnectionNode> nodes, AccessPolicy access,
        Func<TreeLayoutChanges, string?> save, string? selectId = null)
    {
        _access = access;
        _save = save;
        // ToDictionary throws if two nodes share an Id.
        _original = nodes.ToDictionary(n => n.Id);

        _state = new State();
        // ParentOf maps a parent missing from the loaded set to null, so such nodes appear at the
        // root.
        foreach (var n in _original.Values)
            _state.Entries[n.Id] = (n.Name, ParentOf(n));

        // Initial sibling order is folders first, then SortOrder, then name ignoring case; e.g.
        // connection "b" (1), folder "z" (5), connection "a" (1) gives z, a, b.
        foreach (var group in _original.Values.GroupBy(n => ParentOf(n) ?? RootKey))
            _state.Order[group.Key] = group.OrderBy(n => n.IsFolder ? 0 : 1)
                .ThenBy(n => n.SortOrder)
                .ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(n => n.Id).ToList();

        // Same rule as CanInsertInto applied to the folder a new item would go into.
        NewFolderCommand = new RelayCommand(NewFolder, () => _access.CanCreateIn(TargetFolderFor(_selected)) || IsNewFolder(TargetFolderFor(_selected)));
        RenameCommand = new RelayCommand(BeginRename, () => _selected is not null && CanEdit(_selected.Id));
        DeleteCommand = new RelayCommand(DeleteSelected, () => _selected?.CanMove == true);
        UpCommand = new RelayCommand(() => MoveBy(-1), () => CanMoveBy(-1));
        DownCommand = new RelayCommand(() => MoveBy(1), () => CanMoveBy(1));
        SortCommand = new RelayCommand(SortSelectedFolder, () => _selected is not null);
        CutCommand = new RelayCommand(Cut, () => _selected?.CanMove == true);
        // Only checks that something is cut and selected; Paste decides through DropAllowed
        // whether the move is permitted.
        PasteCommand = new RelayCommand(Paste, () => _cutId is not null && _selected is not null);
        UndoCommand = new RelayCommand(Undo, () => _undo.Count > 0);
        SaveCommand = new RelayCommand(Save, () => HasChanges);
        FindNextCommand = new RelayCommand(() => Find(next: true));

        Rebuild(selectId);
    }

    /// <summary>
    /// Counts logged change texts, not the real diff; a rename and a rename back leave two entries
    /// but nothing to save.
    /// </summary>
    public bool HasChanges => Changes.Count > 0;
    public bool NoChanges => Changes.Count == 0;

    public LayoutItem? Selected
    {
        get => _selected;
        set
        {
            // Set returns false for an unchanged value, so nothing else runs; otherwise the item
            // is highlighted and command states refreshed.
            if (!Set(ref _selected, value)) return;
            if (value is not null) value.IsSelected = true;
            RelayCommand.Refresh();
        }
    }

    public string Status { get => _status; private set => Set(ref _status, value); }

    public string SearchText
    {
        get => _searchText;
        // Each edit of the search text restarts the search from the top of the tree.
        set { if (Set(ref _searchText, value)) Find(next: false); }
    }

    public event Action<LayoutItem>? ScrollIntoViewRequested;

    public ICommand NewFolderCommand { get; }
    public ICommand RenameCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand UpCommand { get; }
    public ICommand DownCommand { get; }
    public ICommand SortCommand { get; }
    public ICommand CutCommand { get; }
    public ICommand PasteCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand FindNextCommand { get; }

    public LayoutItem? ItemOf(string? id) => id is not null && _items.TryGetValue(id, out var item) ? item : null;

    /// <summary>
    /// A parent id counts only if that node was loaded; otherwise the node is treated as top-level.
    /// </summary>
    private string? ParentOf(ConnectionNode node) =>
        node.ParentId is not null && _original.ContainsKey(node.ParentId) ? node.ParentId : null;

    private bool IsNewFolder(string? id) => id is not null && _newFolders.Contains(id);

    /// <summary>
    /// Null (the root) counts as a folder, as do session folders and loaded folder nodes; any other
    /// id is a connection.
    /// </summary>
    private bool IsFolderId(string? id) => id is null || IsNewFolder(id) || (_original.TryGetValue(id, out var n) && n.IsFolder);

    private bool CanEdit(string? id) => IsNewFolder(id) || (_original.TryGetValue(id!, out var n) && _access.CanEdit(n));

    private bool CanMoveId(string? id) => IsNewFolder(id) || (_original.TryGetValue(id!, out var n) && _access.CanDeleteOrMove(n));

    private bool CanInsertInto(string? folderId) => IsNewFolder(folderId) || _access.CanCreateIn(folderId);

    /// <summary>
    /// Falls back to the id itself when no entry exists, and to a localized label for the root.
    /// </summary>
    private string NameOf(string? id) => id is null ? L.T("main.layout.root") : _state.Entries.TryGetValue(id, out var e) ? e.Name : id;

    /// <summary>
    /// Creates and stores an empty list on first access, so callers can mutate the returned list
    /// and the change stays in State.
    /// </summary>
    private List<string> ChildrenOf(string? folderId)
    {
        var key = folderId ?? RootKey;
        if (!_state.Order.TryGetValue(key, out var list)) _state.Order[key] = list = new();
        return list;
    }

    /// <summary>
    /// Walks up the parent chain from folderId; with A&gt;B&gt;C, IsInside("C", "A") visits C, B, A
    /// and returns true, which blocks dropping A into its own subtree.
    /// </summary>
    private bool IsInside(string? folderId, string id)
    {
        for (string? cur = folderId; cur is not null;
             cur = _state.Entries.TryGetValue(cur, out var e) ? e.Parent : null)
            if (cur == id) return true;
        return false;
    }

    /// <summary>
    /// A selected folder is its own target, a selected connection targets its parent, and no
    /// selection targets the root.
    /// </summary>
    private string? TargetFolderFor(LayoutItem? item) =>
        item is null ? null : item.IsFolder ? item.Id : _state.Entries.TryGetValue(item.Id, out var e) ? e.Parent : null;

    private bool CanReorder(string? folderId)
    {
        // Explicit ordering marks the folder touched, and BuildChanges then rewrites every child's
        // SortOrder, so all children must be editable.
        if (ChildrenOf(folderId).All(CanEdit)) return true;
        Status = L.F("main.layout.noReorder", ("folder", NameOf(folderId)));
        return false;
    }

    private void Normalize(string? folderId)
    {
        var list = ChildrenOf(folderId);
        // Stable partition: folders move before connections while each group keeps its relative
        // order.
        var sorted = list.Where(IsFolderId).Concat(list.Where(id => !IsFolderId(id))).ToList();
        list.Clear();
        list.AddRange(sorted);
    }

    private void Change(string text)
    {
        _state.Changes.Add(text);
        // Clears any earlier hint or denial message once an edit succeeds.
        Status = "";
    }

    private void Checkpoint() => _undo.Push(_state.Copy());

    // ---------- Drag-and-drop ----------

    public LayoutDrop DropAllowed(LayoutItem dragged, LayoutItem? target, LayoutDrop wanted)
    {
        // Returns the drop position actually allowed, which may differ from the one asked for, or
        // None.
        if (!dragged.CanMove) return LayoutDrop.None;
        // A null target means the empty area of the tree, which only accepts a drop into the root.
        if (target is null) return CanInsertInto(null) ? LayoutDrop.Into : LayoutDrop.None;
        if (target.Id == dragged.Id) return LayoutDrop.None;
        // Dropping onto a connection is turned into placing after it.
        if (wanted == LayoutDrop.Into && !target.IsFolder) wanted = LayoutDrop.After;

        // The destination folder is the target itself for Into, else the target's parent.
        var into = wanted == LayoutDrop.Into ? target.Id : _state.Entries[target.Id].Parent;
        // Rejects dropping an item onto itself-as-ancestor or any of its descendants.
        if (IsInside(into, dragged.Id)) return LayoutDrop.None;
        // Moving within the same parent needs no create permission; moving elsewhere does.
        if (_state.Entries[dragged.Id].Parent != into && !CanInsertInto(into)) return LayoutDrop.None;
        return wanted;
    }

    public bool Drop(LayoutItem dragged, LayoutItem? target, LayoutDrop wanted)
    {
        var allowed = DropAllowed(dragged, target, wanted);
        if (allowed == LayoutDrop.None) return false;

        string? into;
        int index;
        // Into and root drops append at the end; Before and After use the target's position, plus
        // one for After.
        if (target is null) { into = null; index = ChildrenOf(null).Count; }
        else if (allowed == LayoutDrop.Into) { into = target.Id; index = ChildrenOf(into).Count; }
        else
        {
            into = _state.Entries[target.Id].Parent;
            index = ChildrenOf(into).IndexOf(target.Id) + (allowed == LayoutDrop.After ? 1 : 0);
        }
        // Only Before/After on an item is an explicit order; appending into a folder leaves
        // placement to MoveTo.
        return MoveTo(dragged.Id, into, index, explicitOrder: allowed != LayoutDrop.Into && target is not null);
    }

    // ---------- Reorder ----------

    private bool MoveTo(string id, string? folder, int index, bool explicitOrder)
    {
        var from = _state.Entries[id].Parent;
        if (explicitOrder && !CanReorder(folder)) return false;

        Checkpoint();
        var source = ChildrenOf(from);
        var sourceIndex = source.IndexOf(id);
        source.Remove(id);

        var target = ChildrenOf(folder);
        // The index was computed before removal, so a forward move in the same list shifts by one;
        // in [a,b,c,d], a after c gives 3, then 2 after removing a, yielding [b,c,a,d].
        if (from == folder && sourceIndex >= 0 && sourceIndex < index) index--;

        // With no explicit position, a folder that was never reordered and holds connections
        // that can't be edited keeps the item on its natural spot.
        if (!explicitOrder && !_state.Touched.Contains(folder ?? RootKey) && !target.All(CanEdit))
            index = NaturalIndex(target, id);

        // Clamp keeps the index in range; Normalize may still move the item if it landed on the
        // wrong side of the folder/connection boundary.
        target.Insert(Math.Clamp(index, 0, target.Count), id);
        Normalize(folder);
        _state.Entries[id] = _state.Entries[id] with { Parent = folder };

        // Touched folders get their current indices written as SortOrder at save, so this happens
        // only when explicit or when every child may be edited.
        if (explicitOrder || target.All(CanEdit)) _state.Touched.Add(folder ?? RootKey);
        Change(from == folder
            ? L.F("main.layout.changeOrder", ("name", NameOf(id)), ("folder", NameOf(folder)))
            : L.F("main.layout.changeMove", ("name", NameOf(id)), ("folder", NameOf(folder))));
        // Rebuild selects the moved item.
        Rebuild(id);
        return true;
    }

    /// <summary>Where a connection would sit with no explicit order: folders first, then by sort_order and name.</summary>
    private int NaturalIndex(List<string> siblings, string id)
    {
        // Session folders have no stored SortOrder and sort as 0.
        int SortOf(string x) => _original.TryGetValue(x, out var n) ? n.SortOrder : 0;
        var isFolder = IsFolderId(id);
        // Returns the first sibling that should come after id; e.g. [folder, c(2), d(5)] with a
        // connection of sort 3 skips the folder, passes c and returns 2, before d.
        for (var i = 0; i < siblings.Count; i++)
        {
            var other = siblings[i];
            if (IsFolderId(other) != isFolder)
            {
                // A folder goes before the first connection; a connection skips past folders.
                if (isFolder) return i;
                continue;
            }
            var compare = SortOf(other).CompareTo(SortOf(id));
            if (compare > 0 || (compare == 0 && StringComparer.CurrentCultureIgnoreCase.Compare(NameOf(other), NameOf(id)) > 0)) return i;
        }
        return siblings.Count;
    }

    private bool CanMoveBy(int delta)
    {
        if (_selected is not { CanMove: true } item || !_state.Entries.TryGetValue(item.Id, out var e)) return false;
        var siblings = ChildrenOf(e.Parent);
        var target = siblings.IndexOf(item.Id) + delta;
        // Steps only within the sibling list and never across the folder/connection boundary.
        return target >= 0 && target < siblings.Count && IsFolderId(siblings[target]) == item.IsFolder;
    }

    public void MoveBy(int delta)
    {
        if (!CanMoveBy(delta) || _selected is null) return;
        var folder = _state.Entries[_selected.Id].Parent;
        var index = ChildrenOf(folder).IndexOf(_selected.Id) + delta;
        // Passing index+1 when moving down offsets the decrement in MoveTo; a in [a,b,c] with
        // delta 1 passes 2, becomes 1 after removal and gives [b,a,c].
        MoveTo(_selected.Id, folder, delta > 0 ? index + 1 : index, explicitOrder: true);
    }

    public void SortSelectedFolder()
    {
        var folder = TargetFolderFor(_selected);
        if (!CanReorder(folder)) return;
        Checkpoint();
        var list = ChildrenOf(folder);
        // Sorts by current names, not stored SortOrder, folders first.
        var sorted = list.OrderBy(id => IsFolderId(id) ? 0 : 1)
            .ThenBy(NameOf, StringComparer.CurrentCultureIgnoreCase).ToList();
        list.Clear(); list.AddRange(sorted);
        // Marking the folder touched makes the new order persist as SortOrder values.
        _state.Touched.Add(folder ?? RootKey);
        Change(L.F("main.layout.changeSort", ("folder", NameOf(folder))));
        Rebuild(_selected?.Id);
    }

    // ---------- Edit ----------

    public void NewFolder()
    {
        var folder = TargetFolderFor(_selected);
        if (!CanInsertInto(folder)) return;

        Checkpoint();
        // The random id is recorded in _newFolders so the folder counts as a folder and as
        // editable.
        var id = Guid.NewGuid().ToString();
        _newFolders.Add(id);
        var name = L.T("main.tree.newFolderName");
        _state.Entries[id] = (name, folder);
        var siblings = ChildrenOf(folder);
        // Inserts at the end of the leading block of folders.
        siblings.Insert(siblings.Count(IsFolderId), id);
        if (siblings.All(CanEdit)) _state.Touched.Add(folder ?? RootKey);
        Change(L.F("main.layout.changeNewFolder", ("folder", NameOf(folder))));
        Rebuild(id);
        // Rebuild selected the new folder, so the rename opens on it.
        BeginRename();
    }

    public void BeginRename()
    {
        if (_selected is not { } item || !CanEdit(item.Id)) return;
        item.EditText = item.Name;
        item.IsEditing = true;
    }

    public void CancelRename(LayoutItem item) => item.IsEditing = false;

    public void CommitRename(LayoutItem item)
    {
        if (!item.IsEditing) return;
        item.IsEditing = false;
        var name = item.EditText.Trim();
        // Empty, over 200 characters after trimming, unchanged or deleted meanwhile ends the edit
        // without a change.
        if (name.Length == 0 || name.Length > 200 || name == item.Name || !_state.Entries.ContainsKey(item.Id)) return;

        Checkpoint();
        var old = item.Name;
        _state.Entries[item.Id] = _state.Entries[item.Id] with { Name = name };
        Change(L.F("main.layout.changeRename", ("old", old), ("name", name)));
        Rebuild(item.Id);
    }

    public void DeleteSelected()
    {
        if (_selected is not { CanMove: true } item) return;

        var all = new List<string>();
        // Gathers the item and all descendants depth-first; a folder with two connections and a
        // subfolder holding one more gives five ids, three connections and one subfolder.
        void Collect(string id) { all.Add(id); foreach (var child in ChildrenOf(id).ToList()) Collect(child); }
        Collect(item.Id);
        var connections = all.Count(id => !IsFolderId(id));
        var message = item.IsFolder
            ? L.F("main.tree.deleteFolderQuestion", ("name", item.Name),
                ("connections", L.N("main.tree.deleteConnections", connections)),
                ("subfolders", L.N("main.tree.deleteSubfolders", all.Count - connections - 1)))
            : L.F("main.tree.deleteConnectionQuestion", ("name", item.Name));
        // The user may cancel before anything is changed.
        if (!Dialogs.Ask(message, L.T("common.delete"), destructive: true)) return;

        Checkpoint();
        var parent = _state.Entries[item.Id].Parent;
        ChildrenOf(parent).Remove(item.Id);
        // Entries and order lists of the whole subtree go; loaded ids missing from Entries become
        // deletions in BuildChanges.
        foreach (var id in all) { _state.Entries.Remove(id); _state.Order.Remove(id); }
        Change(L.F("main.layout.changeDelete", ("name", item.Name), ("count", all.Count)));
        Rebuild(parent);
    }

    public void Cut()
    {
        if (_selected is not { CanMove: true } item) return;
        // Clears the cut mark of the previously cut item if it is still in the tree.
        if (_items.TryGetValue(_cutId ?? "", out var previous)) previous.IsCut = false;
        _cutId = item.Id;
        item.IsCut = true;
        Status = L.F("main.layout.cutHint", ("name", item.Name));
        RelayCommand.Refresh();
    }

    public void Paste()
    {
        // The cut item must still exist in the current tree.
        if (_cutId is null || !_items.TryGetValue(_cutId, out var item)) return;
        var folder = TargetFolderFor(_selected);
        var target = folder is null ? null : ItemOf(folder);
        // Uses the same rules as dragging onto a folder.
        if (DropAllowed(item, target, LayoutDrop.Into) != LayoutDrop.Into)
        {
            Status = L.F("main.layout.pasteDenied", ("name", item.Name), ("folder", NameOf(folder)));
            return;
        }
        _cutId = null;
        // Appends at the end, or at the natural spot under MoveTo's rule for folders with
        // non-editable connections.
        MoveTo(item.Id, folder, ChildrenOf(folder).Count, explicitOrder: false);
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        _state = _undo.Pop();
        // Forgets session folders that no longer exist in the restored state.
        foreach (var id in _newFolders.Where(id => !_state.Entries.ContainsKey(id)).ToList()) _newFolders.Remove(id);
        Rebuild(_selected?.Id);
    }

    private void Find(bool next)
    {
        var term = _searchText.Trim();
        if (term.Length == 0) return;
        var flat = Flatten(Roots).ToList();
        // The flattened list is pre-order and includes collapsed children; with [a,b,c] and b
        // selected, Find Next checks c, a, then b.
        var start = next && _selected is not null ? flat.IndexOf(_selected) + 1 : 0;
        var found = flat.Skip(start).Concat(flat.Take(start))
            .FirstOrDefault(i => i.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase));
        if (found is null) return;
        // Expands every ancestor so the found item is visible.
        for (var parent = found.Parent; parent is not null; parent = parent.Parent) parent.IsExpanded = true;
        Selected = found;
        ScrollIntoViewRequested?.Invoke(found);
    }

    private static IEnumerable<LayoutItem> Flatten(IEnumerable<LayoutItem> items)
    {
        foreach (var item in items)
        {
            yield return item;
            foreach (var child in Flatten(item.Children)) yield return child;
        }
    }

    // ---------- save ----------

    public TreeLayoutChanges BuildChanges()
    {
        // Walks the current tree depth-first and collects new folders and existing nodes whose
        // name, effective parent or SortOrder differ from the loaded values.
        var upserts = new List<ConnectionNode>();
        void Diff(string? folder, int depth)
        {
            var touched = _state.Touched.Contains(folder ?? RootKey);
            var list = ChildrenOf(folder);
            for (var index = 0; index < list.Count; index++)
            {
                var id = list[index];
                var (name, parent) = _state.Entries[id];
                // Session folders are always upserted, with their position as SortOrder and
                // inheriting credentials.
                if (IsNewFolder(id))
                    upserts.Add(new ConnectionNode
                    {
                        Id = id, Kind = NodeKind.Folder, Name = name, ParentId = parent,
                        SortOrder = index, InheritCredentials = true,
                    });
                else
                {
                    var original = _original[id];
                    // Position becomes SortOrder only in touched folders; elsewhere the stored
                    // value is kept.
                    var sortOrder = touched ? index : original.SortOrder;
                    if (original.Name != name || ParentOf(original) != parent || original.SortOrder != sortOrder)
                    {
                        var copy = original.Copy();
                        copy.Name = name;
                        copy.ParentId = parent;
                        copy.SortOrder = sortOrder;
                        upserts.Add(copy);
                    }
                }
                // Recursion stops below 64 levels.
                if (depth < 64) Diff(id, depth + 1);
            }
        }
        Diff(null, 0);

        // Loaded ids no longer in Entries were deleted, including every member of deleted
        // subtrees.
        var deleted = _original.Keys.Where(id => !_state.Entries.ContainsKey(id)).ToList();
        // Count of changes plus at most the first 20 change texts, cut to 900 characters.
        var summary = L.F("main.layout.summary", ("changes", _state.Changes.Count)) + ": " +
                      string.Join("; ", _state.Changes.Take(20));
        return new TreeLayoutChanges(upserts, deleted, summary.Length > 900 ? summary[..900] : summary);
    }

    /// <summary>
    /// Closes with true only when saving succeeds.
    /// </summary>
    private void Save() { if (TrySave()) RequestClose(true); }

    /// <summary>Saves pending changes. Keeps the window open on failure.</summary>
    private bool TrySave()
    {
        // Skips the delegate when the log has entries but the diff is empty, as after renaming
        // something and back.
        if (HasRealChanges)
        {
            var error = _save(BuildChanges());
            if (error is not null) { Dialogs.Warning(error, L.T("main.layout.title")); return false; }
        }
        // On success the log is cleared whether or not anything was sent.
        _state.Changes.Clear();
        Changes.Clear();
        OnPropertyChanged(nameof(HasChanges)); OnPropertyChanged(nameof(NoChanges));
        RelayCommand.Refresh();
        return true;
    }

    private bool HasRealChanges
    {
        get { var changes = BuildChanges(); return changes is not null && (changes.Upserts.Count > 0 || changes.DeleteIds.Count > 0); }
    }

    public override bool CanClose()
    {
        // Closes freely when nothing real would be saved; Cancel keeps it open, Yes closes only if
        // saving succeeds, No discards.
        if (!HasChanges || !HasRealChanges) return true;
        var answer = Dialogs.AskYesNoCancel(L.F("main.layout.saveQuestion", ("changes", Changes.Count)), L.T("main.layout.title"));
        if (answer is null) return false;
        return answer.Value ? TrySave() : true;
    }

    // ---------- Rebuild ----------

    private void Rebuild(string? selectId)
    {
        // Expanded ids are remembered before the items are discarded so expansion survives; the
        // first build expands top-level items.
        var expanded = _items.Values.Where(i => i.IsExpanded).Select(i => i.Id).ToHashSet();
        var first = _items.Count == 0;
        // Highlighting comes from the real diff, so a move back to the original spot clears its
        // mark.
        var changes = BuildChangedIds();
        _items.Clear();
        Roots.Clear();

        LayoutItem? toSelect = null;
        void Fill(ObservableCollection<LayoutItem> target, LayoutItem? parent, string? folder, int depth)
        {
            foreach (var id in ChildrenOf(folder))
            {
                var entry = _state.Entries[id];
                var isNew = IsNewFolder(id);
                var original = isNew ? null : _original[id];
                // Session folders borrow the visuals of a plain folder node.
                var (glyph, brush) = original is null ? NodeVisuals.For(new ConnectionNode { Kind = NodeKind.Folder }) : NodeVisuals.For(original);
                var item = new LayoutItem(id, parent)
                {
                    Name = entry.Name,
                    Glyph = glyph,
                    IconBrush = brush,
                    IsFolder = isNew || original!.IsFolder,
                    CanMove = CanMoveId(id),
                    IsChanged = changes.Contains(id),
                    IsCut = id == _cutId,
                };
                _items[id] = item;
                target.Add(item);
                if (item.IsFolder && depth < 64) Fill(item.Children, item, id, depth + 1);
                if (expanded.Contains(id) || (first && depth == 0)) item.IsExpanded = true;
                if (id == selectId) toSelect = item;
            }
        }
        Fill(Roots, null, null, 0);

        Changes.Clear();
        foreach (var change in _state.Changes) Changes.Add(change);
        OnPropertyChanged(nameof(HasChanges));
        OnPropertyChanged(nameof(NoChanges));
        // The old selection belongs to the discarded tree; clearing the field makes the setter
        // treat the new item as a change and notify.
        _selected = null;
        if (toSelect is not null)
        {
            for (var parent = toSelect.Parent; parent is not null; parent = parent.Parent) parent.IsExpanded = true;
            Selected = toSelect;
            ScrollIntoViewRequested?.Invoke(toSelect);
        }
        else OnPropertyChanged(nameof(Selected));
        RelayCommand.Refresh();
    }

    /// <summary>
    /// Highlights only new folders and moved or renamed nodes; SortOrder-only changes stay
    /// unmarked.
    /// </summary>
    private HashSet<string> BuildChangedIds() =>
        BuildChanges().Upserts.Select(n => n.Id).Where(id => IsNewFolder(id) || IsMoveOrRename(id)).ToHashSet();

    private bool IsMoveOrRename(string id) =>
        _original.TryGetValue(id, out var original) && _state.Entries.TryGetValue(id, out var e)
            && (original.Name != e.Name || ParentOf(original) != e.Parent);

    /// <summary>
    /// Everything Undo restores: names and parents by id, child order per folder key, touched
    /// folders and change texts.
    /// </summary>
    private sealed class State
    {
        public Dictionary<string, (string Name, string? Parent)> Entries { get; init; } = new();
        public Dictionary<string, List<string>> Order { get; init; } = new();
        public HashSet<string> Touched { get; init; } = new();
        public List<string> Changes { get; init; } = new();

        /// <summary>
        /// Duplicates every dictionary, list and set, so edits to the current state leave snapshots
        /// unchanged.
        /// </summary>
        public State Copy() => new()
        {
            Entries = new Dictionary<string, (string, string?)>(Entries),
            Order = Order.ToDictionary(p => p.Key, p => new List<string>(p.Value)),
            Touched = new HashSet<string>(Touched),
            Changes = Changes.ToList(),
        };
    }
}
