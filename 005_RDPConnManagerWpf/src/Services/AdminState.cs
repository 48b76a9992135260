using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Administration state the main window shows beside the tree: which access groups hold each
/// node (tree tooltips), the signed-in user's groups (account menu) and the pending access
/// requests (status line).
/// </summary>
public static class AdminState
{
    /// <summary>Node id → names of the groups that hold it, comma separated.</summary>
    public static IReadOnlyDictionary<string, string> GroupHints { get; private set; } = new Dictionary<string, string>();

    /// <summary>Names of the groups the signed-in user belongs to.</summary>
    public static IReadOnlyList<string> MyGroups { get; private set; } = [];

    /// <summary>Raised after <see cref="LoadGroupHints"/> replaced the hints.</summary>
    public static event Action? GroupHintsChanged;

    /// <summary>Runs once the main window is up: loads the group hints and the grant status.</summary>
    public static void Attach(IMainHost host)
    {
        LoadGroupHints(host);
        UpdateGrantStatus(host);
    }

    /// <summary>
    /// Reads the groups of a shared store. A store that has none, is offline or refuses the
    /// call leaves no hints.
    /// </summary>
    public static void LoadGroupHints(IMainHost host)
    {
        var store = host.Db.Store;
        List<AccessGroup> groups = [];
        if (store.IsShared && store.IsOnline)
        {
            try { groups = store.GetGroups(); }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or UnauthorizedAccessException)
            {
                ErrorLog.Write("AdminState – groups", ex);
            }
        }
        GroupHints = groups
            .SelectMany(g => g.NodeIds.Select(id => (Id: id, g.Name)))
            .GroupBy(x => x.Id)
            .ToDictionary(x => x.Key, x => string.Join(", ", x.Select(y => y.Name).Distinct()));
        var userId = host.Db.User?.Id;
        MyGroups = groups.Where(g => userId is not null && g.UserIds.Contains(userId)).Select(g => g.Name).ToList();
        GroupHintsChanged?.Invoke();
    }

    /// <summary>
    /// For an admin on a server: the number of access requests waiting for a decision, shown in
    /// the status line.
    /// </summary>
    public static void UpdateGrantStatus(IMainHost host)
    {
        if (host.Api is not { } api || !host.IsAdmin) return;
        try
        {
            int pending = api.GetAccessGrants().Count(g => g.Status == AccessGrantStatus.Pending);
            if (pending > 0) host.SetStatus(L.N("admin.grants.pendingStatus", pending));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.Net.Http.HttpRequestException)
        {
            ErrorLog.Write("AdminState – access grants", ex);
        }
    }
}
