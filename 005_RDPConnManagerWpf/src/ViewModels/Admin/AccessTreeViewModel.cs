using System.Collections.ObjectModel;
using System.Windows.Input;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Views.Admin;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// State and behaviour behind the manage-access tree.
///
/// The filter prunes the rendered tree to matches and their ancestors like everywhere
/// else, but the explicit-count summary still counts every explicit node in the tree.
/// SelectAll/ClearAll under a filter add/remove only the visible nodes.
/// </summary>
public sealed class AccessTreeViewModel : ObservableObject
{
    /// <summary>Filter debounce like everywhere else.</summary>
    private readonly System.Windows.Threading.DispatcherTimer _filterTimer = new()
    { Interval = TimeSpan.FromMilliseconds(250) };

    public ObservableCollection<AccessItem> Roots { get; } = new();

    /// <summary>Persisted ids the admin explicitly checked (writeback view).</summary>
    public HashSet<string> Explicit { get; } = new();

    private NodeTree? _tree;
    /// <summary>Ids any other group already covers, with the group's name.</summary>
    private Dictionary<string, string> _covered = new();
    private string _filter = "";
    private bool _isEditable = true;
    private bool _isEmpty;
    private string _emptyDescription = L.T("admin.accessTree.empty.description");
    private string _explicitText = "";
    private string _coveredText = "";
    private bool _hasCovered;
    private string _hostsText = "";

    public AccessTreeViewModel()
    {
        // The tick stops the timer before rebuilding, so each pause in typing triggers one
        // rebuild.
        _filterTimer.Tick += (_, _) => { _filterTimer.Stop(); Rebuild(); };
        SelectAllCommand = new RelayCommand(SelectAll, () => IsEditable && Roots.Count > 0);
        ClearAllCommand = new RelayCommand(ClearAll, () => IsEditable && Explicit.Count > 0);
    }

    public ICommand SelectAllCommand { get; }
    public ICommand ClearAllCommand { get; }

    /// <summary>Every currently visible item (filtered rows and descendants).</summary>
    private IEnumerable<AccessItem> Visible()
    {
        static IEnumerable<AccessItem> Walk(IEnumerable<AccessItem> items)
        {
            foreach (var item in items)
            {
                yield return item;
                foreach (var child in Walk(item.Children)) yield return child;
            }
        }
        return Walk(Roots);
    }

    private void SelectAll()
    {
        if (_tree == null) return;
        // With no filter, every root becomes explicit and all other ids are dropped. Descendants
        // are then inherited from the roots.
        if (_filter.Trim().Length == 0)
        {
            Explicit.Clear();
            foreach (var root in Roots) Explicit.Add(root.Node.Id);
        }
        else
        {
            // Under a filter, only visible hosts that are not already checked are added. Folders
            // are skipped, so nothing hidden by the filter is granted along with a folder.
            foreach (var item in Visible().Where(i => !i.Node.IsFolder))
                if (!item.IsChecked) Explicit.Add(item.Node.Id);
        }
        RefreshChecks();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void ClearAll()
    {
        // Under a filter, only the visible ids whose whole subtree is shown are removed. An
        // explicit ancestor that the filter hides, or shows with part of its subtree hidden,
        // keeps its check, and its subtree stays inherited.
        if (_filter.Trim().Length == 0) Explicit.Clear();
        else
        {
            var shown = Visible().Select(i => i.Node.Id).ToHashSet();
            foreach (var item in Visible())
                if (_tree != null && _tree.DescendantsAndSelf(item.Node).All(d => shown.Contains(d.Id)))
                    Explicit.Remove(item.Node.Id);
        }
        RefreshChecks();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Changed;
    public bool GroupMode { get; set; }

    /// <summary>Chip label for an explicit check; the per-user tree keeps the v6.2.0
    /// words, the group tree names what gets stored there.</summary>
    public string ExplicitLabel =>
        GroupMode ? L.T("admin.accessTree.chip.inGroup") : L.T("admin.accessTree.chip.assigned");

    public string Filter
    {
        get => _filter;
        set
        {
            // The timer restarts only when the value actually changes. A null value is stored as
            // an empty string.
            if (!Set(ref _filter, value ?? "")) return;
            _filterTimer.Stop();
            _filterTimer.Start();
        }
    }

    public bool IsEditable { get => _isEditable; set => Set(ref _isEditable, value); }

    public bool IsEmpty { get => _isEmpty; private set => Set(ref _isEmpty, value); }
    public string EmptyDescription { get => _emptyDescription; private set => Set(ref _emptyDescription, value); }

    public string ExplicitText { get => _explicitText; private set => Set(ref _explicitText, value); }
    public string CoveredText { get => _coveredText; private set => Set(ref _coveredText, value); }
    public bool HasCovered { get => _hasCovered; private set => Set(ref _hasCovered, value); }
    public string HostsText { get => _hostsText; private set => Set(ref _hostsText, value); }

    public void Build(NodeTree tree)
    {
        _tree = tree;
        Rebuild();
    }

    /// <summary>Replace the checked-id set and refresh check states.</summary>
    public void SetExplicit(IEnumerable<string> ids)
    {
        Explicit.Clear();
        foreach (var id in ids) Explicit.Add(id);
        RefreshChecks();
    }

    /// <summary>The ids every other group already covers, with the group's name.</summary>
    public void SetCovered(IEnumerable<AccessGroup> groups)
    {
        _covered = new Dictionary<string, string>();
        if (_tree != null)
            foreach (var group in groups)
                foreach (var root in group.NodeIds)
                {
                    var node = _tree.Get(root);
                    if (node == null) continue;
                    // A node covered through several groups gets a comma-separated list of names.
                    // Splitting on ", " keeps one group from being listed twice; a group name that
                    // itself contains ", " would break this check.
                    foreach (var d in _tree.DescendantsAndSelf(node))
                        if (!_covered.TryGetValue(d.Id, out var names))
                            _covered[d.Id] = group.Name;
                        else if (!names.Split(", ").Contains(group.Name))
                            _covered[d.Id] = names + ", " + group.Name;
                }
        RefreshChecks();
    }

    /// <summary>Escape: clear the filter first; true when something was cleared.</summary>
    public bool ClearFilter()
    {
        // When the filter is already empty, this returns false so the caller can handle Escape
        // otherwise.
        if (_filter.Length == 0) return false;
        Filter = "";
        return true;
    }

    /// <summary>A click on a row checkbox. Clearing a node below an explicit
    /// ancestor replaces that ancestor's check with explicit checks on the
    /// siblings along the path down to the clicked node, so everything else stays
    /// included. Nodes below an explicit ancestor or covered only by another group
    /// cannot be toggled.</summary>
    internal void Toggle(AccessItem item, bool value)
    {
        // Unchecking below an explicit ancestor splits that check. The ancestor's id is dropped
        // and every sibling along the path down to the clicked node gets its own explicit check. A
        // node that another group covers and that is not itself explicit goes on to the locked
        // branch below instead.
        if (!value && _tree != null
            && ExplicitAncestor(item) is { } explicitAncestor
            && (!_covered.ContainsKey(item.Node.Id) || Explicit.Contains(item.Node.Id)))
        {
            Explicit.Remove(explicitAncestor.Node.Id);
            var below = new HashSet<string>();
            // This collects the ids from the clicked node up to, but not including, the explicit
            // ancestor. At each level, exactly these ids mark the child to descend into rather
            // than check.
            for (var n = item; n != null && n != explicitAncestor; n = n.Parent)
                below.Add(n.Node.Id);
            var lookup = _tree.Nodes.Values.ToLookup(_tree.EffectiveParentId);
            // The walk goes one level at a time from the ancestor toward the clicked node. The
            // clicked node itself is never added, so it ends up unchecked while everything else
            // under the old ancestor stays included.
            for (var parent = explicitAncestor.Node.Id; parent != item.Node.Id;)
            {
                string? next = null;
                foreach (var child in lookup[parent])
                {
                    if (below.Contains(child.Id)) next = child.Id;
                    else Explicit.Add(child.Id);
                }
                // This stops when no child at this level lies on the path, so the walk cannot loop
                // without end.
                if (next == null) break;
                parent = next;
            }
            item.SetChecked(false);
            // The refresh is deferred until the current click event has finished.
            Deferred.Run(() => RefreshChecks());
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }
        // These rows cannot change: a row under an explicit ancestor, or a row covered only by
        // another group. Re-asserting the current state on the next dispatch reverts the checkbox
        // the click just flipped.
        if (HasExplicitAncestor(item) || (_covered.ContainsKey(item.Node.Id) && !Explicit.Contains(item.Node.Id))
            || _tree == null)
        {
            Deferred.Run(() => item.SetChecked(item.IsChecked));
            return;
        }
        if (value)
        {
            // An explicit check on a node makes explicit checks below it redundant, so they are
            // removed. This keeps Explicit down to the topmost checked ids.
            Explicit.Add(item.Node.Id);
            foreach (var d in _tree.DescendantsAndSelf(item.Node).Skip(1))
                Explicit.Remove(d.Id);
        }
        else
        {
            Explicit.Remove(item.Node.Id);
        }
        item.SetChecked(value);
        Deferred.Run(() => RefreshChecks());
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The nearest ancestor carrying an explicit check, if any.</summary>
    private AccessItem? ExplicitAncestor(AccessItem item)
    {
        for (var p = item.Parent; p != null; p = p.Parent)
            if (Explicit.Contains(p.Node.Id)) return p;
        return null;
    }

    private bool HasExplicitAncestor(AccessItem item)
    {
        for (var p = item.Parent; p != null; p = p.Parent)
            if (Explicit.Contains(p.Node.Id)) return true;
        return false;
    }

    /// <summary>The filter matches name and host (hosts only). Only parents whose
    /// subtree matched are rendered.</summary>
    private void Rebuild()
    {
        if (_tree == null) return;
        var tree = _tree;
        var filter = _filter.Trim();
        var lookup = tree.Nodes.Values.ToLookup(tree.EffectiveParentId);

        // A folder matches by name only, while a host matches by name or by host address. The name
        // is compared by culture and the host ordinally, both ignoring case.
        bool Matches(ConnectionNode n) => filter.Length == 0 ||
            n.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase) ||
            (!n.IsFolder && (n.Host?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false));

        bool BuildLevel(ICollection<AccessItem> target, AccessItem? parent, string? parentId, bool parentMatched)
        {
            var any = false;
            // Within a level, clients come first, then folders, then hosts, each group ordered by
            // name.
            foreach (var n in lookup[parentId].OrderBy(n => n.IsClient ? 0 : n.IsFolder ? 1 : 2)
                                              .ThenBy(n => n.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // Once an ancestor matches, its whole subtree is rendered.
                var match = parentMatched || Matches(n);
                var (letter, brush) = NodeVisuals.For(n);
                var item = new AccessItem(this, n, n.IsFolder ? n.Name : $"{n.Name}  ({n.Host})", letter, brush)
                {
                    Parent = parent
                };
                // Children are built first, so their match decides whether this folder is kept as
                // an ancestor of a match.
                var childMatch = n.IsFolder && BuildLevel(item.Children, item, n.Id, match);
                if (match || childMatch)
                {
                    target.Add(item);
                    // Under a filter, only folders that contain a match are expanded. With no
                    // filter, the tree expands just the roots, further down.
                    if (filter.Length > 0 && childMatch) item.IsExpanded = true;
                    any = true;
                }
            }
            return any;
        }

        Roots.Clear();
        var roots = new List<AccessItem>();
        BuildLevel(roots, null, null, false);
        if (filter.Length == 0)
            foreach (var r in roots) r.IsExpanded = true;
        foreach (var r in roots) Roots.Add(r);

        // The empty state shows only when a filter leaves nothing. An empty tree with no filter
        // keeps IsEmpty false.
        IsEmpty = roots.Count == 0 && filter.Length > 0;
        EmptyDescription = L.F("admin.accessTree.empty.noMatch", ("filter", filter));
        RefreshChecks();
    }

    private void RefreshChecks()
    {
        // Tone: explicit = green, covered-only = blue, inherited = red ancestor
        // chain.
        void Walk(IEnumerable<AccessItem> items, bool inherited)
        {
            foreach (var item in items)
            {
                var ownExplicit = Explicit.Contains(item.Node.Id);
                var coveringGroup = _covered.GetValueOrDefault(item.Node.Id);
                // Each row is checked if it is explicit, inherited from an explicit ancestor, or
                // covered by another group.
                var isChecked = ownExplicit || inherited || coveringGroup != null;
                item.SetChecked(isChecked);
                item.Tone = ownExplicit ? Tone.Success : coveringGroup != null ? Tone.Info : inherited ? Tone.Error : Tone.Normal;
                item.ToolTip = coveringGroup != null
                    ? L.F(ownExplicit ? "admin.accessTree.tip.fromGroupAndHere" : "admin.accessTree.tip.fromGroup",
                        ("group", coveringGroup))
                    : inherited ? L.T("admin.accessTree.tip.fromParent")
                    : ownExplicit ? L.T("admin.accessTree.tip.assignedHere") : null;
                // The group chip shows only at the top of a group's covered chain.
                var coveredHere = coveringGroup != null && (item.Parent == null ||
                    _covered.GetValueOrDefault(item.Parent.Node.Id) != coveringGroup);
                if (!ownExplicit && !coveredHere)
                {
                    item.Chip = null;
                    item.ChipGlyph = null;
                }
                else if (!ownExplicit)
                {
                    item.Chip = L.F("admin.accessTree.chip.group", ("group", coveringGroup));
                    item.ChipGlyph = "\uE902";
                }
                else
                {
                    item.Chip = ExplicitLabel;
                    item.ChipGlyph = "\uE73E";
                }
                // Inheritance passes downward from every explicit node.
                Walk(item.Children, inherited || ownExplicit);
            }
        }
        Walk(Roots, false);
        if (_tree != null)
        {
            var tree = _tree;
            // The count takes in every host in the full tree, not just the filtered view. A host
            // counts once whether it is explicit, covered, or under an explicit ancestor.
            var hosts = tree.Nodes.Values.Count(n => !n.IsFolder &&
                (Explicit.Contains(n.Id) || _covered.ContainsKey(n.Id) ||
                 tree.Ancestors(n).Any(a => Explicit.Contains(a.Id))));
            // This count covers every explicit id, including ones the filter hides.
            ExplicitText = L.F(GroupMode ? "admin.accessTree.summary.inGroup" : "admin.accessTree.summary.assignedHere",
                ("count", Explicit.Count));
            CoveredText = L.N("admin.accessTree.summary.fromGroups", _covered.Count);
            HasCovered = _covered.Count > 0;
            HostsText = L.N("admin.accessTree.summary.hosts", hosts);
        }
    }
}

/// <summary>Run on the next dispatch, after the current input event has finished.</summary>
internal static class Deferred
{
    /// <summary>
    /// async void is used because callers fire and forget this; an exception thrown by the action
    /// surfaces on the dispatcher. Task.Yield posts the continuation, so the action runs after the
    /// current input event.
    /// </summary>
    public static async void Run(Action action)
    {
        await System.Threading.Tasks.Task.Yield();
        action();
    }
}
