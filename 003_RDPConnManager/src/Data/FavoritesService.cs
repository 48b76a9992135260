/*
 * Manages one profile's favorites, held in AppConfig as a flat id list plus a list of groups.
 * Normalize keeps these rules: each id appears once in the flat list, each group item also appears
 * in the flat list and belongs to at most one group, and the flat list holds ungrouped ids first,
 * followed by each group's items in group order. Most mutators first call Normalize and take a
 * fresh ungrouped list. They then edit that list or the groups, and Commit rebuilds the flat list
 * and saves. Reading Ids, Groups or Ungrouped also normalizes the config lists but does not save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

public sealed class FavoritesService
{
    private AppConfig _config;
    private string _profileKey;
    /// <summary>
    /// Called after every committed change; falls back to _config.Save when no delegate is given.
    /// </summary>
    private readonly Action _save;

    public FavoritesService(AppConfig config, string profileKey, Action? save = null)
    {
        _config = config;
        _profileKey = profileKey;
        _save = save ?? _config.Save;
    }

    /// <summary>
    /// Both lists are fetched from config on each access, and the methods below write into them
    /// directly.
    /// </summary>
    private List<string> All => _config.FavoritesFor(_profileKey);

    private List<FavoriteGroup> GroupList => _config.FavoriteGroupsFor(_profileKey);

    public IReadOnlyList<string> Ids
    {
        get
        {
            Normalize();
            return All;
        }
    }

    public IReadOnlyList<FavoriteGroup> Groups
    {
        get
        {
            Normalize();
            return GroupList;
        }
    }

    public IReadOnlyList<string> Ungrouped
    {
        get
        {
            Normalize();
            return UngroupedList();
        }
    }

    public bool IsEmpty => All.Count == 0 && GroupList.Count == 0;

    public bool Contains(string id) => All.Contains(id);

    /// <summary>
    /// A null or unknown id gives null, which callers treat as the ungrouped list.
    /// </summary>
    public FavoriteGroup? Group(string? groupId)
        => groupId is null ? null : GroupList.FirstOrDefault(g => g.Id == groupId);

    public FavoriteGroup? GroupOf(string id)
    {
        Normalize();
        return GroupList.FirstOrDefault(g => g.Items.Contains(id));
    }

    /// <summary>
    /// int.MaxValue is clamped in Move, so the id is appended; an existing id is moved to the end
    /// of the target.
    /// </summary>
    public void Add(string id, string? groupId = null) => Move(id, groupId, int.MaxValue);

    /// <summary>
    /// Returns true when the id is a favorite afterwards.
    /// </summary>
    public bool Toggle(string id)
    {
        if (Remove(id)) return false;
        Add(id);
        return true;
    }

    public bool Remove(string id)
    {
        Normalize();
        if (!All.Contains(id)) return false;
        var ungrouped = UngroupedList();
        ungrouped.Remove(id);
        foreach (var group in GroupList)
            group.Items.Remove(id);
        Commit(ungrouped);
        return true;
    }

    /// <summary>
    /// The id is removed from every list before it is inserted, so it never appears twice. An
    /// unknown groupId falls back to the ungrouped list. An index of 5 in a 3-item list clamps to 3
    /// and appends.
    /// </summary>
    public void Move(string id, string? groupId, int index)
    {
        if (string.IsNullOrEmpty(id)) return;
        Normalize();
        var ungrouped = UngroupedList();
        ungrouped.Remove(id);
        foreach (var group in GroupList)
            group.Items.Remove(id);
        var target = Group(groupId)?.Items ?? ungrouped;
        target.Insert(Math.Clamp(index, 0, target.Count), id);
        Commit(ungrouped);
    }

    /// <summary>
    /// Siblings exclude id, so the index matches the list after Move removes it. With ungrouped
    /// [a,b,c], moving a after c gives siblings [b,c] and index 2, and Move produces [b,c,a].
    /// </summary>
    public bool MoveNear(string id, string anchorId, bool after)
    {
        if (id == anchorId) return false;
        Normalize();
        if (!All.Contains(anchorId)) return false;
        var groupId = GroupOf(anchorId)?.Id;
        var siblings = (Group(groupId)?.Items ?? UngroupedList()).Where(x => x != id).ToList();
        var index = siblings.IndexOf(anchorId) + (after ? 1 : 0);
        Move(id, groupId, index);
        return true;
    }

    /// <summary>
    /// With [a,b,c], MoveBy(a, 1) gives index 1; Move removes a and inserts it there, giving
    /// [b,a,c]. Moving c by +1 gives index 3, which is rejected.
    /// </summary>
    public bool MoveBy(string id, int delta)
    {
        Normalize();
        if (!All.Contains(id)) return false;
        var group = GroupOf(id);
        var list = group?.Items ?? UngroupedList();
        var index = list.IndexOf(id) + delta;
        if (index < 0 || index >= list.Count) return false;
        Move(id, group?.Id, index);
        return true;
    }

    /// <summary>
    /// Ids not in the target are ignored and repeats are collapsed, and unmentioned items keep
    /// their order after the listed ones. For [a,b,c,d] with [c,x,a,c], the result is [c,a,b,d].
    /// </summary>
    public void Reorder(string? groupId, IEnumerable<string> orderedIds)
    {
        Normalize();
        var ungrouped = UngroupedList();
        var target = Group(groupId)?.Items ?? ungrouped;
        var wanted = orderedIds.Where(target.Contains).Distinct().ToList();
        var rest = target.Where(id => !wanted.Contains(id)).ToList();
        target.Clear();
        target.AddRange(wanted);
        target.AddRange(rest);
        Commit(ungrouped);
    }

    public FavoriteGroup CreateGroup(string? name)
    {
        Normalize();
        var ungrouped = UngroupedList();
        var group = new FavoriteGroup { Name = CleanName(name) };
        GroupList.Add(group);
        Commit(ungrouped);
        return group;
    }

    /// <summary>
    /// Returns false for a blank name or when the trimmed name already matches.
    /// </summary>
    public bool RenameGroup(string? groupId, string? name)
    {
        var group = Group(groupId);
        if (group is null || string.IsNullOrWhiteSpace(name) || group.Name == CleanName(name)) return false;
        Normalize();
        group.Name = CleanName(name);
        Commit(UngroupedList());
        return true;
    }

    /// <summary>
    /// The group's items move to the end of the ungrouped list rather than being dropped.
    /// </summary>
    public bool DeleteGroup(string? groupId)
    {
        Normalize();
        var group = Group(groupId);
        if (group is null) return false;
        var ungrouped = UngroupedList();
        ungrouped.AddRange(group.Items);
        GroupList.Remove(group);
        Commit(ungrouped);
        return true;
    }

    public bool MoveGroup(string? groupId, int index)
    {
        Normalize();
        var group = Group(groupId);
        if (group is null) return false;
        var ungrouped = UngroupedList();
        GroupList.Remove(group);
        // The index is clamped after removal, so it is measured against the list without the moved
        // group.
        GroupList.Insert(Math.Clamp(index, 0, GroupList.Count), group);
        Commit(ungrouped);
        return true;
    }

    /// <summary>
    /// Only the flag changes and the flat list is unaffected, so this saves without calling Commit.
    /// </summary>
    public void SetCollapsed(string? groupId, bool collapsed)
    {
        var group = Group(groupId);
        if (group is null || group.Collapsed == collapsed) return;
        group.Collapsed = collapsed;
        _save();
    }

    public int Prune(IEnumerable<string> existingIds)
    {
        // An ISet passed in is used as is, with its own comparer; an empty set removes nothing and
        // returns 0.
        var existing = existingIds as ISet<string> ?? existingIds.ToHashSet(StringComparer.Ordinal);
        if (existing.Count == 0) return 0;
        Normalize();
        var ungrouped = UngroupedList();
        var removed = ungrouped.RemoveAll(id => !existing.Contains(id));
        foreach (var group in GroupList)
            removed += group.Items.RemoveAll(id => !existing.Contains(id));
        if (removed > 0) Commit(ungrouped);
        return removed;
    }

    /// <summary>
    /// Does not save. For flat [x,a,b] with groups [b,z] and [b,a]: z is dropped because it is not
    /// in the flat list, the second b is dropped because the first group claims it, and the flat
    /// list becomes [x,b,a].
    /// </summary>
    public void Normalize()
    {
        var all = All;
        var groups = GroupList;
        groups.RemoveAll(g => g is null);

        var present = new HashSet<string>(StringComparer.Ordinal);
        // Iterates over a copy because the loop removes entries from all.
        foreach (var id in all.ToList())
        {
            if (string.IsNullOrEmpty(id) || !present.Add(id))
                all.Remove(id);
        }

        var grouped = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in groups)
        {
            group.Id = string.IsNullOrEmpty(group.Id) ? Guid.NewGuid().ToString("N") : group.Id;
            group.Name ??= "";
            group.Items = (group.Items ?? new List<string>())
                .Where(id => id != null && present.Contains(id) && grouped.Add(id))
                .ToList();
        }

        var ordered = all.Where(id => !grouped.Contains(id))
            .Concat(groups.SelectMany(g => g.Items))
            .ToList();
        // Rewrites the flat list only when its order actually changes.
        if (!ordered.SequenceEqual(all))
        {
            all.Clear();
            all.AddRange(ordered);
        }
    }

    /// <summary>
    /// Copies the groups and their item lists, so edits to the snapshot do not reach the config.
    /// </summary>
    public AccountFavorites Snapshot()
    {
        Normalize();
        return new AccountFavorites
        {
            Ids = All.ToList(),
            Groups = GroupList.Select(g => new FavoriteGroup
            {
                Id = g.Id,
                Name = g.Name,
                Items = g.Items.ToList(),
                Collapsed = g.Collapsed,
            }).ToList(),
        };
    }

    /// <summary>
    /// Returns false when the sanitized data matches the current snapshot; unlike Commit, this does
    /// not call _save.
    /// </summary>
    public bool Replace(AccountFavorites data)
    {
        var clean = data.Sanitized();
        if (Snapshot().SameAs(clean)) return false;
        var all = All;
        all.Clear();
        all.AddRange(clean.Ids);
        var groups = GroupList;
        groups.Clear();
        groups.AddRange(clean.Groups);
        Normalize();
        return true;
    }

    /// <summary>
    /// Returns a new list, so edits to it take effect only when it is passed to Commit.
    /// </summary>
    private List<string> UngroupedList()
    {
        var grouped = GroupList.SelectMany(g => g.Items).ToHashSet(StringComparer.Ordinal);
        return All.Where(id => !grouped.Contains(id)).ToList();
    }

    private void Commit(List<string> ungrouped)
    {
        var all = All;
        all.Clear();
        all.AddRange(ungrouped);
        foreach (var group in GroupList)
            all.AddRange(group.Items);
        _save();
    }

    /// <summary>
    /// A blank name gets the localized default group name; any other name is trimmed.
    /// </summary>
    private static string CleanName(string? name)
        => string.IsNullOrWhiteSpace(name) ? L.T("core.favorites.newGroup") : name.Trim();
}
