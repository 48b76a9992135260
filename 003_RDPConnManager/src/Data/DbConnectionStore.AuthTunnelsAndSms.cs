/*
 * Reads and writes authentication, tunnel, gateway, SMS, authenticator, call-log and security-key
 * records with Dapper. Each method opens its own connection with Open() and disposes it before
 * returning. Save methods delete the row by key and then insert it inside one transaction, so a
 * failed insert leaves the old row in place. Conditional updates return true only when exactly one
 * row changed, which lets callers reject replayed TOTP steps or stale key counters. Timestamps are
 * strings compared ordinally, so sorting depends on them sharing one sortable text format.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

public abstract partial class DbConnectionStore : IConnectionStore
{
    /// <summary>
    /// Reports, for every node, client item and credential that holds a non-empty secret, when its
    /// password last changed. The date comes from history when a matching row exists, and from the
    /// entity's own ModifiedAt otherwise.
    /// </summary>
    public virtual List<PasswordAge> GetPasswordAges()
    {
        using var conn = Open();
        // History counts as a password change when it is a create, a restore, or an update whose
        // Summary contains "Hasło". GROUP BY yields one row per (EntityType, EntityId), so
        // ToDictionary cannot meet a duplicate key, and MAX keeps the newest ChangedAt.
        var edits = conn.Query<(string EntityType, string EntityId, string ChangedAt)>(
                "SELECT EntityType, EntityId, MAX(ChangedAt) AS ChangedAt FROM RcmHistory " +
                "WHERE Action IN ('create', 'restore') OR (Action = 'update' AND Summary LIKE '%Hasło%') " +
                "GROUP BY EntityType, EntityId")
            .ToDictionary(r => (r.EntityType, r.EntityId), r => r.ChangedAt);
        var ages = new List<PasswordAge>();
        foreach (var n in conn.Query<(string Id, string Name, string? ModifiedAt)>(
                     "SELECT Id, Name, ModifiedAt FROM RcmNodes WHERE PasswordEnc IS NOT NULL AND PasswordEnc <> ''"))
        {
            // The last argument is true only when no history row exists and ModifiedAt was used
            // instead. For example, a node "n1" with an update in history gets that update's time
            // and false; a node with no history gets its ModifiedAt and true.
            var known = edits.TryGetValue(("node", n.Id), out var at);
            ages.Add(new PasswordAge("node", n.Id, null, n.Name, known ? at : n.ModifiedAt, !known));
        }
        foreach (var i in conn.Query<(string Id, string ClientId, string Title, string? ModifiedAt)>(
                     "SELECT Id, ClientId, Title, ModifiedAt FROM RcmClientItems WHERE SecretEnc IS NOT NULL AND SecretEnc <> ''"))
        {
            // Same lookup under the "item" key, which must match the EntityType text written to
            // RcmHistory for client items.
            var known = edits.TryGetValue(("item", i.Id), out var at);
            ages.Add(new PasswordAge("item", i.Id, i.ClientId, i.Title, known ? at : i.ModifiedAt, !known));
        }
        foreach (var c in conn.Query<(string Id, string ClientId, string Name, string? ModifiedAt)>(
                     "SELECT Id, ClientId, Name, ModifiedAt FROM RcmCredentials WHERE PasswordEnc IS NOT NULL AND PasswordEnc <> ''"))
        {
            // Same lookup under "credential". Client items and credentials carry their ClientId,
            // while nodes pass null.
            var known = edits.TryGetValue(("credential", c.Id), out var at);
            ages.Add(new PasswordAge("credential", c.Id, c.ClientId, c.Name, known ? at : c.ModifiedAt, !known));
        }
        return ages;
    }
    public HistoryEntry? GetHistoryEntry(long id)
    {
        using var conn = Open();
        // Returns null when no history row has this id.
        return conn.QueryFirstOrDefault<HistoryEntry>(
            "SELECT Id, EntityType, EntityId, ClientId, Action, ChangedAt, ChangedBy, Summary, Title, DataJson " +
            "FROM RcmHistory WHERE Id = @id", new { id });
    }

    public ApiAuthRow? GetApiAuth(string userId)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<ApiAuthRow>(
            "SELECT UserId, AuthSalt, AuthIterations, AuthKeyEnc FROM RcmApiAuth WHERE UserId = @userId", new { userId });
    }

    /// <summary>
    /// Acts as an upsert keyed on UserId. If the insert throws, Commit is never reached and
    /// disposing the transaction rolls back the delete, so the previous row survives.
    /// </summary>
    public void SetApiAuth(ApiAuthRow row)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmApiAuth WHERE UserId = @UserId", row, tx);
        conn.Execute("INSERT INTO RcmApiAuth (UserId, AuthSalt, AuthIterations, AuthKeyEnc) " +
                     "VALUES (@UserId, @AuthSalt, @AuthIterations, @AuthKeyEnc)", row, tx);
        tx.Commit();
    }

    public void DeleteApiAuth(string userId)
    {
        using var conn = Open();
        conn.Execute("DELETE FROM RcmApiAuth WHERE UserId = @userId", new { userId });
    }

    public ApiTotpRow? GetApiTotp(string userId)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<ApiTotpRow>(
            "SELECT UserId, SecretEnc, Enabled, LastStep, CreatedAt FROM RcmApiTotp WHERE UserId = @userId",
            new { userId });
    }

    public List<string> GetApiTotpEnabledUsers()
    {
        using var conn = Open();
        // Enabled is passed as a boolean parameter rather than a literal, so the provider maps it
        // to its own boolean column type.
        return conn.Query<string>(
            "SELECT UserId FROM RcmApiTotp WHERE Enabled = @on", new { on = true }).ToList();
    }

    public void SetApiTotp(ApiTotpRow row)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmApiTotp WHERE UserId = @UserId", row, tx);
        conn.Execute("INSERT INTO RcmApiTotp (UserId, SecretEnc, Enabled, LastStep, CreatedAt) " +
                     "VALUES (@UserId, @SecretEnc, @Enabled, @LastStep, @CreatedAt)", row, tx);
        tx.Commit();
    }

    /// <summary>
    /// Moves LastStep forward only. A step at or below the stored one updates no rows and returns
    /// false, so a TOTP step cannot be accepted twice. For example, with LastStep 100, step 100
    /// gives false and step 101 gives true. It also returns false when the user has no row.
    /// </summary>
    public bool MarkApiTotpStep(string userId, long step)
    {
        using var conn = Open();
        return conn.Execute(
            "UPDATE RcmApiTotp SET LastStep = @step WHERE UserId = @userId AND LastStep < @step",
            new { userId, step }) == 1;
    }

    public void DeleteApiTotp(string userId)
    {
        using var conn = Open();
        conn.Execute("DELETE FROM RcmApiTotp WHERE UserId = @userId", new { userId });
    }

    public List<SecurityKeyRow> GetSecurityKeys(string userId)
    {
        using var conn = Open();
        // Keys are returned oldest first by their CreatedAt text.
        return conn.Query<SecurityKeyRow>(
                "SELECT Id, UserId, CredentialId, CredentialHash, PublicKey, SignCount, Aaguid, Name, CreatedAt, LastUsedAt " +
                "FROM RcmSecurityKeys WHERE UserId = @userId ORDER BY CreatedAt", new { userId })
            .ToList();
    }

    /// <summary>
    /// Looks a key up by its CredentialHash alone, across all users. It returns null when no key
    /// matches.
    /// </summary>
    public SecurityKeyRow? FindSecurityKey(string credentialHash)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<SecurityKeyRow>(
            "SELECT Id, UserId, CredentialId, CredentialHash, PublicKey, SignCount, Aaguid, Name, CreatedAt, LastUsedAt " +
            "FROM RcmSecurityKeys WHERE CredentialHash = @credentialHash", new { credentialHash });
    }

    public Dictionary<string, int> CountSecurityKeys()
    {
        using var conn = Open();
        // COUNT is cast to bigint so it always maps to long before being narrowed to int. Users
        // with no keys are absent from the dictionary rather than mapped to zero.
        return conn.Query<(string UserId, long Count)>(
                "SELECT UserId, CAST(COUNT(*) AS bigint) FROM RcmSecurityKeys GROUP BY UserId")
            .ToDictionary(r => r.UserId, r => (int)r.Count);
    }

    public void AddSecurityKey(SecurityKeyRow row)
    {
        using var conn = Open();
        conn.Execute(
            "INSERT INTO RcmSecurityKeys (Id, UserId, CredentialId, CredentialHash, PublicKey, SignCount, Aaguid, Name, CreatedAt, LastUsedAt) " +
            "VALUES (@Id, @UserId, @CredentialId, @CredentialHash, @PublicKey, @SignCount, @Aaguid, @Name, @CreatedAt, @LastUsedAt)",
            row);
    }

    /// <summary>
    /// Accepts the new counter only if it is higher than the stored one, or if the stored one is 0.
    /// For example, stored 5 with given 5 returns false, while stored 0 with given 0 returns true.
    /// LastUsedAt is written as a UTC round-trip ("o") string.
    /// </summary>
    public bool MarkSecurityKeyUsed(string id, long signCount)
    {
        using var conn = Open();
        var at = DateTime.UtcNow.ToString("o");
        return conn.Execute(
            "UPDATE RcmSecurityKeys SET SignCount = @signCount, LastUsedAt = @at " +
            "WHERE Id = @id AND (SignCount < @signCount OR SignCount = 0)",
            new { id, signCount, at }) == 1;
    }

    /// <summary>
    /// Both Id and UserId must match, so a key id belonging to another user renames nothing and
    /// returns false.
    /// </summary>
    public bool RenameSecurityKey(string userId, string id, string name)
    {
        using var conn = Open();
        return conn.Execute(
            "UPDATE RcmSecurityKeys SET Name = @name WHERE Id = @id AND UserId = @userId",
            new { userId, id, name }) == 1;
    }

    /// <summary>
    /// Deletes only when the key belongs to userId. It returns false for an unknown or foreign id.
    /// </summary>
    public bool DeleteSecurityKey(string userId, string id)
    {
        using var conn = Open();
        return conn.Execute(
            "DELETE FROM RcmSecurityKeys WHERE Id = @id AND UserId = @userId", new { userId, id }) == 1;
    }

    public int DeleteSecurityKeys(string userId)
    {
        using var conn = Open();
        // Returns how many keys were removed, 0 if the user had none.
        return conn.Execute("DELETE FROM RcmSecurityKeys WHERE UserId = @userId", new { userId });
    }
    public void AddCallLog(CallLogRow row)
    {
        using var conn = Open();
        conn.Execute(
            "INSERT INTO RcmCallLog (Id, CallId, FromUserId, ParticipantIdsJson, StartedAt, DurationSeconds, Missed) " +
            "VALUES (@Id, @CallId, @FromUserId, @ParticipantIdsJson, @StartedAt, @DurationSeconds, @Missed)", row);
    }

    /// <summary>
    /// Finds calls whose participant JSON contains both ids as quoted strings, then filters and
    /// sorts in memory. It keeps the newest `limit` by StartedAt and reverses them to oldest first.
    /// For example, calls t1 to t5 with limit 3 become t5, t4, t3 and are returned as t3, t4, t5.
    /// </summary>
    public List<CallLogRow> GetCallLog(string userId, string otherUserId, int limit)
    {
        using var conn = Open();
        var rows = conn.Query<CallLogRow>(
            "SELECT Id, CallId, FromUserId, ParticipantIdsJson, StartedAt, DurationSeconds, Missed " +
            "FROM RcmCallLog WHERE ParticipantIdsJson LIKE @a AND ParticipantIdsJson LIKE @b",
            new { a = $"%\"{userId}\"%", b = $"%\"{otherUserId}\"%" });
        return rows.OrderByDescending(r => r.StartedAt, StringComparer.Ordinal)
            .Take(limit).Reverse().ToList();
    }
    public List<TunnelRow> GetTunnelRows()
    {
        using var conn = Open();
        // Tunnel rows are returned unsorted, with ConfigEnc still in its stored form.
        return conn.Query<TunnelRow>(
            "SELECT Id, NodeId, ConfigEnc, ModifiedAt, ModifiedBy FROM RcmTunnels").ToList();
    }

    /// <summary>
    /// Same delete-then-insert upsert as the other saves, keyed on Id.
    /// </summary>
    public void SaveTunnelRow(TunnelRow row)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmTunnels WHERE Id = @Id", row, tx);
        conn.Execute(
            "INSERT INTO RcmTunnels (Id, NodeId, ConfigEnc, ModifiedAt, ModifiedBy) " +
            "VALUES (@Id, @NodeId, @ConfigEnc, @ModifiedAt, @ModifiedBy)", row, tx);
        tx.Commit();
    }

    public void DeleteTunnelRow(string id)
    {
        using var conn = Open();
        conn.Execute("DELETE FROM RcmTunnels WHERE Id = @id", new { id });
    }
    public List<SmsInboxRow> GetSmsInboxRows()
    {
        using var conn = Open();
        return conn.Query<SmsInboxRow>(
            "SELECT Id, ConfigEnc, WebhookHash, ModifiedAt, ModifiedBy FROM RcmSmsInboxes").ToList();
    }

    public void SaveSmsInboxRow(SmsInboxRow row)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmSmsInboxes WHERE Id = @Id", row, tx);
        conn.Execute(
            "INSERT INTO RcmSmsInboxes (Id, ConfigEnc, WebhookHash, ModifiedAt, ModifiedBy) " +
            "VALUES (@Id, @ConfigEnc, @WebhookHash, @ModifiedAt, @ModifiedBy)", row, tx);
        tx.Commit();
    }

    /// <summary>
    /// Messages are deleted before their inbox in the same transaction, so either both go or
    /// neither does, and no message is left naming a missing inbox.
    /// </summary>
    public void DeleteSmsInboxRow(string id)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmSmsMessages WHERE InboxId = @id", new { id }, tx);
        conn.Execute("DELETE FROM RcmSmsInboxes WHERE Id = @id", new { id }, tx);
        tx.Commit();
    }

    public void AddSmsMessageRow(SmsMessageRow row)
    {
        using var conn = Open();
        conn.Execute(
            "INSERT INTO RcmSmsMessages (Id, InboxId, ReceivedAt, DataEnc) " +
            "VALUES (@Id, @InboxId, @ReceivedAt, @DataEnc)", row);
    }

    /// <summary>
    /// Pages messages newest first. A null `before` starts from the newest message; otherwise only
    /// messages strictly older than `before` are read.
    /// </summary>
    public List<SmsMessageRow> GetSmsMessageRows(string inboxId, string? before, int limit)
    {
        using var conn = Open();
        var rows = before is null
            ? conn.Query<SmsMessageRow>(
                "SELECT Id, InboxId, ReceivedAt, DataEnc FROM RcmSmsMessages WHERE InboxId = @inboxId",
                new { inboxId })
            : conn.Query<SmsMessageRow>(
                "SELECT Id, InboxId, ReceivedAt, DataEnc FROM RcmSmsMessages WHERE InboxId = @inboxId AND ReceivedAt < @before",
                new { inboxId, before });
        // Id breaks ties between messages with equal ReceivedAt, so the order stays the same from
        // call to call.
        return rows.OrderByDescending(r => r.ReceivedAt, StringComparer.Ordinal)
            .ThenByDescending(r => r.Id, StringComparer.Ordinal).Take(limit).ToList();
    }

    /// <summary>
    /// Unlike the strict `before` bound, `since` is inclusive. The rows come back in no particular
    /// order.
    /// </summary>
    public List<SmsMessageRow> GetSmsMessageRowsSince(string inboxId, string since)
    {
        using var conn = Open();
        return conn.Query<SmsMessageRow>(
            "SELECT Id, InboxId, ReceivedAt, DataEnc FROM RcmSmsMessages WHERE InboxId = @inboxId AND ReceivedAt >= @since",
            new { inboxId, since }).ToList();
    }

    public SmsMessageRow? GetSmsMessageRow(string id)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<SmsMessageRow>(
            "SELECT Id, InboxId, ReceivedAt, DataEnc FROM RcmSmsMessages WHERE Id = @id", new { id });
    }

    public void DeleteSmsMessageRow(string id)
    {
        using var conn = Open();
        conn.Execute("DELETE FROM RcmSmsMessages WHERE Id = @id", new { id });
    }

    public Dictionary<string, int> CountSmsMessages()
    {
        using var conn = Open();
        // The count is cast to int and aliased Count so Dapper can bind it to SmsCountRow. Inboxes
        // with no messages are absent.
        return conn.Query<SmsCountRow>(
                "SELECT InboxId, CAST(COUNT(*) AS int) AS Count FROM RcmSmsMessages GROUP BY InboxId")
            .ToDictionary(r => r.InboxId, r => r.Count);
    }

    /// <summary>
    /// Removes messages strictly older than `before` in a single inbox and returns how many were
    /// deleted.
    /// </summary>
    public int PurgeSmsMessages(string inboxId, string before)
    {
        using var conn = Open();
        return conn.Execute(
            "DELETE FROM RcmSmsMessages WHERE InboxId = @inboxId AND ReceivedAt < @before",
            new { inboxId, before });
    }
    public List<AuthenticatorRow> GetAuthenticatorRows()
    {
        using var conn = Open();
        return conn.Query<AuthenticatorRow>(
            "SELECT Id, NodeId, OwnerId, DataEnc, ModifiedAt, ModifiedBy FROM RcmAuthenticator").ToList();
    }

    /// <summary>
    /// Upsert keyed on Id, the same pattern as SaveTunnelRow, inside one transaction.
    /// </summary>
    public void SaveAuthenticatorRow(AuthenticatorRow row)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmAuthenticator WHERE Id = @Id", row, tx);
        conn.Execute(
            "INSERT INTO RcmAuthenticator (Id, NodeId, OwnerId, DataEnc, ModifiedAt, ModifiedBy) " +
            "VALUES (@Id, @NodeId, @OwnerId, @DataEnc, @ModifiedAt, @ModifiedBy)", row, tx);
        tx.Commit();
    }

    public void DeleteAuthenticatorRow(string id)
    {
        using var conn = Open();
        conn.Execute("DELETE FROM RcmAuthenticator WHERE Id = @id", new { id });
    }
    /// <summary>
    /// Gateways reuse the TunnelRow shape but live in their own table, RcmGateways.
    /// </summary>
    public List<TunnelRow> GetGatewayRows()
    {
        using var conn = Open();
        return conn.Query<TunnelRow>(
            "SELECT Id, NodeId, ConfigEnc, ModifiedAt, ModifiedBy FROM RcmGateways").ToList();
    }

    /// <summary>
    /// Upsert keyed on Id into RcmGateways, the same pattern as SaveTunnelRow.
    /// </summary>
    public void SaveGatewayRow(TunnelRow row)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmGateways WHERE Id = @Id", row, tx);
        conn.Execute(
            "INSERT INTO RcmGateways (Id, NodeId, ConfigEnc, ModifiedAt, ModifiedBy) " +
            "VALUES (@Id, @NodeId, @ConfigEnc, @ModifiedAt, @ModifiedBy)", row, tx);
        tx.Commit();
    }

    public void DeleteGatewayRow(string id)
    {
        using var conn = Open();
        conn.Execute("DELETE FROM RcmGateways WHERE Id = @id", new { id });
    }
    /// <summary>
    /// Dapper binds parameters by property name, so tunnelId and the point's members are flattened
    /// into one anonymous object whose names match the @ placeholders. The point carries no tunnel
    /// id itself.
    /// </summary>
    public void AddTunnelHistory(string tunnelId, TunnelHistoryPoint point)
    {
        using var conn = Open();
        conn.Execute(
            "INSERT INTO RcmTunnelStats (TunnelId, At, Received, Sent, Connections, Failed, ConnectMs, UpSeconds, Starts) " +
            "VALUES (@tunnelId, @At, @Received, @Sent, @Connections, @Failed, @ConnectMs, @UpSeconds, @Starts)",
            new { tunnelId, point.At, point.Received, point.Sent, point.Connections,
                  point.Failed, point.ConnectMs, point.UpSeconds, point.Starts });
    }
}
