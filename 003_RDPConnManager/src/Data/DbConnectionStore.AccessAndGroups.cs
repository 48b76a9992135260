/*
 * Stores access rules, groups, push subscriptions, avatars, timed access grants and chained audit
 * entries, opening one connection through Open for each public call. Changes with several steps
 * run in one transaction that commits at the end, so an exception before Commit leaves the earlier
 * statements uncommitted. Timestamps are written as UTC round-trip "o" strings and compared as
 * strings in SQL. Team data sits outside these tables: TeamDirectory is loaded to add team groups
 * to a user's access, and it is saved again after a user or group is deleted, once the database
 * transaction has committed.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

public abstract partial class DbConnectionStore : IConnectionStore
{
    private int SetMessageSide(string userId, string column, string value, string condition, IReadOnlyCollection<string>? ids = null, string? otherId = null)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        // Near is the user's own side and Far is the other party's side, which otherId is matched
        // against.
        var columns = new (string Near, string Far)[] { ("From", "To"), ("To", "From") };
        var args = new
        {
            userId,
            otherId,
            ids = ids?.ToArray() ?? Array.Empty<string>(),
            at = DateTime.UtcNow.ToString("o")
        };

        var n = 0;
        foreach (var (near, far) in columns)
        {
            // A null ids adds no Id filter. A null otherId adds no filter on the other party.
            var where = $"{near}UserId = @userId AND {string.Format(System.Globalization.CultureInfo.InvariantCulture, condition, near)}"
                        + (ids == null ? "" : " AND " + InList("Id", "ids"))
                        + (otherId == null ? "" : $" AND {far}UserId = @otherId");
            n += connection.Execute($"UPDATE RcmMessages SET {near}{column} = {value} WHERE {where}", args, tx);
        }

        // Both passes commit together, so a failure in the second pass also leaves the first
        // uncommitted.
        tx.Commit();
        return n;
    }

    /// <summary>
    /// Runs one statement on its own connection with no transaction and returns the affected row
    /// count.
    /// </summary>
    private int Execute(string sql, object args)
    {
        using var connection = Open();
        return connection.Execute(sql, args);
    }

    // ---------- Abonnements Web Push ----------

    public void SavePushSubscription(PushSubscriptionRecord subscription)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        // En SQL Server, un UPSERT serait plus propre, mais l'abonnement est rare : delete + insert reste lisible.
        connection.Execute("DELETE FROM RcmPushSubscriptions WHERE Id = @Id", new { subscription.Id }, tx);
        // Delete and insert share one transaction, so a failed insert never leaves the old
        // subscription removed.
        connection.Execute("""
            INSERT INTO RcmPushSubscriptions (Id, UserId, Endpoint, P256dh, Auth, Kinds, Device, CreatedAt, LastUsedAt)
            VALUES (@Id, @UserId, @Endpoint, @P256dh, @Auth, @Kinds, @Device, @CreatedAt, @LastUsedAt)
            """, subscription, tx);
        tx.Commit();
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public PushSubscriptionRecord? GetPushSubscription(string id)
    {
        using var connection = Open();
        return connection.QueryFirstOrDefault<PushSubscriptionRecord>(
            "SELECT Id, UserId, Endpoint, P256dh, Auth, Kinds, Device, CreatedAt, LastUsedAt FROM RcmPushSubscriptions WHERE Id = @id", new { id });
    }

    public List<PushSubscriptionRecord> GetPushSubscriptions(IReadOnlyCollection<string> userIds)
    {
        // Returns early on an empty set, so no query is built with an empty IN list.
        if (userIds.Count == 0)
            return new List<PushSubscriptionRecord>();
        using var connection = Open();
        return connection.Query<PushSubscriptionRecord>(
            "SELECT Id, UserId, Endpoint, P256dh, Auth, Kinds, Device, CreatedAt, LastUsedAt FROM RcmPushSubscriptions WHERE " + InList("UserId", "userIds"),
            new { userIds = userIds.ToArray() }).ToList();
    }

    /// <summary>
    /// When userId is given, only the owner's row matches, and 0 is returned for a missing id or a
    /// different owner.
    /// </summary>
    public int DeletePushSubscription(string id, string? userId = null)
    {
        return Execute("DELETE FROM RcmPushSubscriptions WHERE Id = @id" + (userId == null ? "" : " AND UserId = @userId"),
            new { id, userId });
    }

    public void TouchPushSubscription(string id)
    {
        // A missing id updates nothing and is not reported.
        Execute("UPDATE RcmPushSubscriptions SET LastUsedAt = @at WHERE Id = @id", new { id, at = DateTime.UtcNow.ToString("o") });
    }

    // ---------- Utilisateurs : suppression ----------

    public void DeleteUser(string userId)
    {
        // Removes the account and every row tied to it in one transaction.
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        // Les messages et pièces jointes sont effacés avec le compte, pour les deux destinataires.
        connection.Execute("DELETE FROM RcmMessageImages WHERE MessageId IN (SELECT Id FROM RcmMessages WHERE FromUserId = @userId OR ToUserId = @userId)", new { userId }, tx);
        connection.Execute("DELETE FROM RcmMessages WHERE FromUserId = @userId OR ToUserId = @userId", new { userId }, tx);
        connection.Execute("DELETE FROM RcmPushSubscriptions WHERE UserId = @userId", new { userId }, tx);
        connection.Execute("DELETE FROM RcmUserNodes WHERE UserId = @userId", new { userId }, tx);
        connection.Execute("DELETE FROM RcmGroupUsers WHERE UserId = @userId", new { userId }, tx);
        connection.Execute("DELETE FROM RcmEntraGroupUsers WHERE UserId = @userId", new { userId }, tx);
        connection.Execute("DELETE FROM RcmUsers WHERE Id = @userId", new { userId }, tx);
        tx.Commit();
        // Team data is cleaned up after the commit. It is saved only when some team includes the
        // user, and then the user is dropped from every team's members and as manager.
        var teams = TeamDirectory.Load(this);
        if (teams.Any(t => t.Includes(userId)))
        {
            foreach (var team in teams)
            {
                team.MemberIds.Remove(userId);
                if (team.ManagerUserId == userId)
                    team.ManagerUserId = null;
            }
            TeamDirectory.Save(this, teams);
        }
    }

    // ---------- Accès ----------

    public HashSet<string> GetUserNodes(string userId)
    {
        using var connection = Open();
        return connection.Query<string>("SELECT NodeId FROM RcmUserNodes WHERE UserId = @userId", new { userId }).ToHashSet();
    }

    /// <summary>
    /// Returns every node the user may reach: direct assignments, nodes of the user's groups, and
    /// approved grants whose Until is still later than now. Nodes of groups the user gets through a
    /// team are then added in a second query.
    /// </summary>
    public HashSet<string> GetAccessNodes(string userId)
    {
        using var connection = Open();
        const string sql = """
            SELECT NodeId FROM RcmUserNodes WHERE UserId = @userId
            UNION
            SELECT gn.NodeId FROM RcmGroupNodes gn JOIN RcmGroupUsers gu ON gu.GroupId = gn.GroupId WHERE gu.UserId = @userId
            UNION
            SELECT NodeId FROM RcmAccessGrants WHERE UserId = @userId AND Status = @approved AND Until > @now
            """;
        // A grant whose Until equals now is already excluded, which matches the <= test in
        // ExpireAccessGrants.
        var nodes = connection.Query<string>(sql,
            new { userId, approved = (int)AccessGrantStatus.Approved, now = DateTime.UtcNow.ToString("o") }).ToHashSet();
        var teamGroups = TeamDirectory.GroupIdsOf(TeamDirectory.Load(this), userId).ToList();
        // Skips the second query when the user has no team groups.
        if (teamGroups.Count > 0)
        {
            nodes.UnionWith(connection.Query<string>(
                "SELECT NodeId FROM RcmGroupNodes WHERE " + InList("GroupId", "ids"), new { ids = teamGroups }));
        }
        return nodes;
    }

    /// <summary>
    /// Joins direct group memberships with groups inherited through teams, matched by ordinal
    /// string comparison.
    /// </summary>
    public HashSet<string> GetEffectiveGroupIds(string userId)
    {
        using var connection = Open();
        var ids = connection.Query<string>("SELECT GroupId FROM RcmGroupUsers WHERE UserId = @userId", new { userId }).ToHashSet(StringComparer.Ordinal);
        ids.UnionWith(TeamDirectory.GroupIdsOf(TeamDirectory.Load(this), userId));
        return ids;
    }

    // ---------- Avatars ----------

    public void SetAvatar(string userId, byte[]? data)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        connection.Execute("DELETE FROM RcmUserAvatars WHERE UserId = @userId", new { userId }, tx);
        if (data != null)
        {
            connection.Execute("INSERT INTO RcmUserAvatars (UserId, Data, UpdatedAt) VALUES (@userId, @data, @at)",
                new { userId, data, at = DateTime.UtcNow.ToString("o") }, tx);
        }
        tx.Commit();
    }

    /// <summary>
    /// Maps login to avatar bytes for active users only. Keys ignore case, so ToDictionary throws
    /// if two active logins differ only by case.
    /// </summary>
    public Dictionary<string, byte[]> GetAvatars()
    {
        using var connection = Open();
        return connection.Query<(string Login, byte[] Data)>(
                "SELECT u.Login, a.Data FROM RcmUserAvatars a JOIN RcmUsers u ON u.Id = a.UserId WHERE u.IsActive = @active",
                new { active = true })
            .ToDictionary(r => r.Login, r => r.Data, StringComparer.OrdinalIgnoreCase);
    }

    // ---------- Demandes d'accès à la carte : l'utilisateur en fait une, un gestionnaire les juge ----------

    public void AddAccessGrant(AccessGrant grant)
    {
        using var connection = Open();
        // Status is stored as its integer value, and the other fields are written as given.
        connection.Execute("""
            INSERT INTO RcmAccessGrants (Id, UserId, UserLogin, UserName, NodeId, NodeName, Reason, Hours, Status, RequestedAt, DecidedAt, DecidedBy, DecisionNote, Until)
            VALUES (@Id, @UserId, @UserLogin, @UserName, @NodeId, @NodeName, @Reason, @Hours, @Status, @RequestedAt, @DecidedAt, @DecidedBy, @DecisionNote, @Until)
            """, new
        {
            grant.Id, grant.UserId, grant.UserLogin, grant.UserName, grant.NodeId, grant.NodeName,
            grant.Reason, grant.Hours, Status = (int)grant.Status, grant.RequestedAt,
            grant.DecidedAt, grant.DecidedBy, grant.DecisionNote, grant.Until
        });
    }

    /// <summary>
    /// Writes only Hours and the decision fields. The user, node and reason of the request keep
    /// their stored values.
    /// </summary>
    public void UpdateAccessGrant(AccessGrant grant)
    {
        using var connection = Open();
        connection.Execute("""
            UPDATE RcmAccessGrants SET Hours = @Hours, Status = @Status, DecidedAt = @DecidedAt, DecidedBy = @DecidedBy, DecisionNote = @DecisionNote, Until = @Until
            WHERE Id = @Id
            """, new { grant.Id, grant.Hours, Status = (int)grant.Status, grant.DecidedAt, grant.DecidedBy, grant.DecisionNote, grant.Until });
    }

    /// <summary>
    /// Returns null when no grant has this id.
    /// </summary>
    public AccessGrant? GetAccessGrant(string id)
    {
        using var connection = Open();
        return connection.QueryFirstOrDefault<AccessGrant>(
            "SELECT Id, UserId, UserLogin, UserName, NodeId, NodeName, Reason, Hours, Status, RequestedAt, DecidedAt, DecidedBy, DecisionNote, Until FROM RcmAccessGrants WHERE Id = @id", new { id });
    }

    /// <summary>
    /// Returns grants requested since sinceUtc, plus every pending grant whatever its age and every
    /// approved grant still in force. It covers one user, or all users when userId is null, sorted
    /// newest request first.
    /// </summary>
    public List<AccessGrant> GetAccessGrants(string? userId, DateTime sinceUtc)
    {
        using var connection = Open();
        var filter = "(RequestedAt >= @since OR Status = @pending OR (Status = @approved AND Until > @now))" + (userId == null ? "" : " AND UserId = @userId");
        return connection.Query<AccessGrant>(
                "SELECT Id, UserId, UserLogin, UserName, NodeId, NodeName, Reason, Hours, Status, RequestedAt, DecidedAt, DecidedBy, DecisionNote, Until FROM RcmAccessGrants WHERE " + filter,
                new
                {
                    since = sinceUtc.ToString("o"), pending = (int)AccessGrantStatus.Pending,
                    approved = (int)AccessGrantStatus.Approved, now = DateTime.UtcNow.ToString("o"), userId
                })
            .OrderByDescending(g => g.RequestedAt, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Marks approved grants whose Until has passed as Expired and returns them. The returned
    /// objects still hold the Approved status they were read with.
    /// </summary>
    public List<AccessGrant> ExpireAccessGrants()
    {
        using var connection = Open();
        var now = DateTime.UtcNow.ToString("o");
        var expired = connection.Query<AccessGrant>(
            "SELECT Id, UserId, UserLogin, UserName, NodeId, NodeName, Reason, Hours, Status, RequestedAt, DecidedAt, DecidedBy, DecisionNote, Until FROM RcmAccessGrants WHERE Status = @approved AND Until <= @now",
            new { approved = (int)AccessGrantStatus.Approved, now }).ToList();
        foreach (var grant in expired)
        {
            // The Status = @approved guard keeps a grant changed after the select from being
            // overwritten. The updates run one per row with no shared transaction.
            connection.Execute("UPDATE RcmAccessGrants SET Status = @expired WHERE Id = @Id AND Status = @approved",
                new { grant.Id, expired = (int)AccessGrantStatus.Expired, approved = (int)AccessGrantStatus.Approved });
        }
        return expired;
    }

    /// <summary>
    /// Loads groups, group nodes and group users in three queries, then attaches nodes and users
    /// through lookups. A group with no rows gets empty lists, because a lookup returns an empty
    /// sequence for a missing key.
    /// </summary>
    public List<AccessGroup> GetGroups()
    {
        using var connection = Open();
        var groups = connection.Query<AccessGroup>("SELECT Id, Name, Description FROM RcmGroups").ToList();
        var nodes = connection.Query<(string GroupId, string NodeId)>("SELECT GroupId, NodeId FROM RcmGroupNodes")
            .ToLookup(r => r.GroupId, r => r.NodeId);
        var users = connection.Query<(string GroupId, string UserId)>("SELECT GroupId, UserId FROM RcmGroupUsers")
            .ToLookup(r => r.GroupId, r => r.UserId);
        foreach (var group in groups)
        {
            group.NodeIds = nodes[group.Id].ToList();
            group.UserIds = users[group.Id].ToList();
        }
        // Groups come back sorted by name, ignoring case, under the current culture.
        return groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Returns the names of the user's effective groups, team groups included, sorted by name.
    /// </summary>
    public List<string> GetMyGroups(string userId)
    {
        var ids = GetEffectiveGroupIds(userId);
        if (ids.Count == 0)
            return new List<string>();
        using var connection = Open();
        return connection.Query<string>("SELECT Name FROM RcmGroups WHERE " + InList("Id", "ids"), new { ids = ids.ToList() })
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // ---------- Groupes et journal d'audit (écriture) ----------

    public void SaveGroup(AccessGroup group)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        connection.Execute("DELETE FROM RcmGroupNodes WHERE GroupId = @Id", group, tx);
        connection.Execute("DELETE FROM RcmGroupUsers WHERE GroupId = @Id", group, tx);
        connection.Execute("DELETE FROM RcmGroups WHERE Id = @Id", group, tx);
        InsertGroup(connection, tx, group);
        // Les rôles gérés par Entra suivent le périmètre de leur groupe : retirer un utilisateur retire son rôle.
        connection.Execute("DELETE FROM RcmEntraGroupUsers WHERE NOT EXISTS (SELECT 1 FROM RcmGroupUsers g WHERE g.GroupId = RcmEntraGroupUsers.GroupId AND g.UserId = RcmEntraGroupUsers.UserId)", null, tx);
        tx.Commit();
    }

    /// <summary>
    /// The caller supplies the transaction and commits it. Duplicate node and user ids are inserted
    /// only once.
    /// </summary>
    protected static void InsertGroup(DbConnection connection, DbTransaction transaction, AccessGroup group)
    {
        connection.Execute("INSERT INTO RcmGroups (Id, Name, Description) VALUES (@Id, @Name, @Description)", group, transaction);
        foreach (var nodeId in group.NodeIds.Distinct())
            connection.Execute("INSERT INTO RcmGroupNodes (GroupId, NodeId) VALUES (@groupId, @nodeId)", new { groupId = group.Id, nodeId }, transaction);
        foreach (var userId in group.UserIds.Distinct())
            connection.Execute("INSERT INTO RcmGroupUsers (GroupId, UserId) VALUES (@groupId, @userId)", new { groupId = group.Id, userId }, transaction);
    }

    /// <summary>
    /// Removes the group, its links and its Entra rows in one transaction. After the commit, the
    /// group id is removed from any team that lists it.
    /// </summary>
    public void DeleteGroup(string groupId)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        connection.Execute("DELETE FROM RcmGroupNodes WHERE GroupId = @groupId", new { groupId }, tx);
        connection.Execute("DELETE FROM RcmGroupUsers WHERE GroupId = @groupId", new { groupId }, tx);
        connection.Execute("DELETE FROM RcmEntraGroupUsers WHERE GroupId = @groupId", new { groupId }, tx);
        connection.Execute("DELETE FROM RcmGroups WHERE Id = @groupId", new { groupId }, tx);
        tx.Commit();
        var teams = TeamDirectory.Load(this);
        if (teams.Any(t => t.GroupIds.Contains(groupId)))
        {
            foreach (var team in teams)
                team.GroupIds.Remove(groupId);
            TeamDirectory.Save(this, teams);
        }
    }

    /// <summary>
    /// Replaces all of the user's direct group memberships. An empty sequence leaves the user in no
    /// group.
    /// </summary>
    public void SetUserGroups(string userId, IEnumerable<string> groupIds)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        connection.Execute("DELETE FROM RcmGroupUsers WHERE UserId = @userId", new { userId }, tx);
        foreach (var groupId in groupIds.Distinct())
            connection.Execute("INSERT INTO RcmGroupUsers (GroupId, UserId) VALUES (@groupId, @userId)", new { groupId, userId }, tx);
        // Same Entra clean-up as SaveGroup, so roles tied to groups the user just left are
        // dropped.
        connection.Execute("DELETE FROM RcmEntraGroupUsers WHERE NOT EXISTS (SELECT 1 FROM RcmGroupUsers g WHERE g.GroupId = RcmEntraGroupUsers.GroupId AND g.UserId = RcmEntraGroupUsers.UserId)", null, tx);
        tx.Commit();
    }

    /// <summary>
    /// Replaces all direct node assignments of the user. Duplicate ids are inserted once.
    /// </summary>
    public void SetUserNodes(string userId, IEnumerable<string> nodeIds)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        connection.Execute("DELETE FROM RcmUserNodes WHERE UserId = @userId", new { userId }, tx);
        foreach (var nodeId in nodeIds.Distinct())
            connection.Execute("INSERT INTO RcmUserNodes (UserId, NodeId) VALUES (@userId, @nodeId)", new { userId, nodeId }, tx);
        tx.Commit();
    }

    /// <summary>
    /// Writes a chained audit entry, with details cut to ContentSearchMaxInList characters when
    /// longer, and then notifies AuditWritten subscribers.
    /// </summary>
    public void AddAudit(string userLogin, string action, string? nodeId = null, string? details = null)
    {
        // Best-effort : la perte d'une ligne d'audit ne doit pas échouer l'opération réelle (bruit reconnu).
        Action<string, string, string?>? written;
        try
        {
            using var connection = Open();
            // Open is inside the try, so a connection failure is also treated as a lost audit
            // line.
            InsertChainedAudit(connection, DateTime.UtcNow.ToString("o"), userLogin, action, nodeId,
                details is { Length: > ContentSearchMaxInList } ? details[..ContentSearchMaxInList] : details);
        }
        catch (DbException)
        {
            // Best-effort : l'écriture d'audit ne doit pas interrompre l'action elle-même
            // (bruit reconnu). Seules les erreurs d'accès à la base sont attrapées ici ; les
            // autres exceptions doivent bien se propager pour rester visibles dans les logs.
        }
        // Les abonnés ne bloquent pas l'écriture déjà faite.
        written = AuditWritten;
        if (written != null)
        {
            // Any exception thrown by a subscriber is swallowed.
            try { written(userLogin, action, details); }
            catch (Exception) { }
        }
    }
}
