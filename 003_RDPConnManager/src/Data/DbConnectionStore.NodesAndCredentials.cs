/*
 * Persists connection-tree nodes, per-client items and shared credentials with Dapper, writes a
 * history row for each stored change and restores entities from those history snapshots. Saves
 * follow one pattern. They read the current row inside a transaction and compare versions for
 * optimistic concurrency. They then insert at Version 1, or update with a WHERE on the old
 * version, and record history through AddHistory in the same transaction. A non-null forcedAction
 * such as "restore" skips the version checks, so an old snapshot can overwrite or recreate a row.
 * Node deletion clears dependent tables in one transaction, and session and recording-directory
 * members sit alongside these.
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
    /// Inserts or updates one node within the caller's connection and transaction, and returns
    /// false when nothing was written. It neither commits nor raises NodesChanged, so the caller
    /// owns both. A null forcedAction means a normal edit with version checks; any other value
    /// skips them and becomes the history action.
    /// </summary>
    private bool SaveNodeIn(DbConnection connection, DbTransaction transaction, ConnectionNode node, string? forcedAction)
    {
        // Called with the current actor before the stored row is read, so whatever it sets on the
        // node takes part in the diff and the write.
        node.PrepareForSave(this.Actor);
        // Reading inside the transaction gives the version and values that the checks and
        // HistoryDiff compare against.
        var old = connection.QueryFirstOrDefault<ConnectionNode>("SELECT Id, ParentId, Kind, Name, SortOrder, Host, Port, Username, Domain, PasswordEnc, InheritCredentials, SettingsJson, Notes, ClientJson, Version, ModifiedAt, ModifiedBy FROM RcmNodes WHERE Id = @Id", new { node.Id }, transaction);
        string action, summary;
        if (old == null)
        {
            // A missing row with Version above 0 means the node was stored before and has since
            // been deleted; a Version of 0 or less is treated as a new node.
            if (node.Version > 0 && forcedAction == null)
                throw new ConcurrencyException(RDPConnManager.Localization.L.T("core.store.nodeDeleted"), null, null, deleted: true);
            // New rows and rows restored after deletion always start again at version 1, whatever
            // version the object or snapshot held.
            node.Version = 1;
            connection.Execute(
                "INSERT INTO RcmNodes (Id, ParentId, Kind, Name, SortOrder, Host, Port, Username, Domain, PasswordEnc, InheritCredentials, SettingsJson, Notes, ClientJson, Version, ModifiedAt, ModifiedBy) VALUES (@Id, @ParentId, @Kind, @Name, @SortOrder, @Host, @Port, @Username, @Domain, @PasswordEnc, @InheritCredentials, @SettingsJson, @Notes, @ClientJson, @Version, @ModifiedAt, @ModifiedBy)",
                node, transaction);
            action = forcedAction ?? "create";
            summary = (action == "restore" ? "Przywrócono usunięty element" : "Nowy element");
        }
        else
        {
            // The caller must hold the version it last read. For example, node.Version 3 against a
            // stored 4 throws, with who changed the row and when.
            if (forcedAction == null && old.Version != node.Version)
                throw new ConcurrencyException(RDPConnManager.Localization.L.T("core.store.nodeChanged"), old.ModifiedBy, old.ModifiedAt);
            var changes = HistoryDiff.Nodes(old, node);
            // With no field differences, a normal save writes nothing and leaves no history, while
            // a forced save still proceeds and bumps the version.
            if (changes.Count == 0 && forcedAction == null) return false;
            // The version is bumped before the write. For example, a stored 3 becomes 4, and the
            // UPDATE only matches while the row is still at 3.
            node.Version = old.Version + 1;
            var parameters = new DynamicParameters(node);
            parameters.Add("OldVersion", old.Version);
            // Zero affected rows means another writer changed or removed the row between the
            // SELECT above and this UPDATE.
            if (connection.Execute(
                @"UPDATE RcmNodes SET ParentId = @ParentId, Kind = @Kind, Name = @Name, SortOrder = @SortOrder,
    Host = @Host, Port = @Port, Username = @Username, Domain = @Domain, PasswordEnc = @PasswordEnc,
    InheritCredentials = @InheritCredentials, SettingsJson = @SettingsJson, Notes = @Notes,
    ClientJson = @ClientJson, Version = @Version, ModifiedAt = @ModifiedAt, ModifiedBy = @ModifiedBy
WHERE Id = @Id AND Version = @OldVersion", parameters, transaction) == 0)
                throw new ConcurrencyException(RDPConnManager.Localization.L.T("core.store.nodeChanged"), old.ModifiedBy, old.ModifiedAt);
            action = forcedAction ?? "update";
            // The summary is the diff list joined by commas; only a forced save with no
            // differences gets the fixed no-change text.
            summary = (changes.Count == 0 ? "Bez zmian" : string.Join(", ", changes));
        }
        // A client node is its own owner; any other node takes the nearest client ancestor, or
        // null when there is none.
        var ownerClientId = node.IsClient ? node.Id : FindClientId(connection, transaction, node.ParentId);
        this.AddHistory(connection, transaction, "node", node.Id, ownerClientId, action, summary, node.Name, Snapshot(node), merge: true);
        return true;
    }

    /// <summary>
    /// Deletes the given node ids and their directly keyed dependents in a single transaction,
    /// writing history first so snapshots show the rows before removal. Only the listed ids leave
    /// RcmNodes, and child nodes are not looked up here. Empty input returns before a connection is
    /// opened.
    /// </summary>
    public void Delete(IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0) return;
        using DbConnection connection = this.Open();
        using DbTransaction transaction = connection.BeginTransaction();
        // Ids are processed in chunks of 500 to bound the size of each IN list and its parameter
        // count.
        foreach (var chunk in ids.Chunk(500))
        {
            // No-op updates touch every affected row before anything is read. In databases that
            // lock rows on update, the transaction then holds write locks, and concurrent saves
            // wait until commit.
            connection.Execute("UPDATE RcmNodes SET Version = Version WHERE " + InList("Id", "ids"), new { ids = chunk }, transaction);
            connection.Execute("UPDATE RcmClientItems SET Version = Version WHERE " + InList("ClientId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("UPDATE RcmCredentials SET Version = Version WHERE " + InList("ClientId", "ids"), new { ids = chunk }, transaction);
        }
        // Ids with no stored node get no history row, but they still pass through the deletes
        // below.
        foreach (var id in ids)
        {
            var node = connection.QueryFirstOrDefault<ConnectionNode>("SELECT Id, ParentId, Kind, Name, SortOrder, Host, Port, Username, Domain, PasswordEnc, InheritCredentials, SettingsJson, Notes, ClientJson, Version, ModifiedAt, ModifiedBy FROM RcmNodes WHERE Id = @id", new { id }, transaction);
            if (node != null)
            {
                var clientId = node.IsClient ? node.Id : FindClientId(connection, transaction, node.ParentId);
                // merge is false here: a deletion always adds its own history row.
                this.AddHistory(connection, transaction, "node", node.Id, clientId, "delete", "Usunięto element", node.Name, Snapshot(node), merge: false);
                if (node.IsClient)
                {
                    // For a client, each of its items and credentials gets its own delete history
                    // row tied to the client. Buffering loads all rows before AddHistory runs
                    // further commands on the same connection.
                    foreach (var it in connection.Query<ClientItem>("SELECT Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, ValidUntil, Description, SortOrder, Version, ModifiedAt, ModifiedBy FROM RcmClientItems WHERE ClientId = @id", new { id }, transaction, buffered: true))
                        this.AddHistory(connection, transaction, "item", it.Id, node.Id, "delete", "Usunięto razem z klientem", it.Title, Snapshot(it), merge: false);
                    foreach (var cr in connection.Query<SharedCredential>("SELECT Id, ClientId, Name, Username, Domain, PasswordEnc, Description, Version, ModifiedAt, ModifiedBy FROM RcmCredentials WHERE ClientId = @id", new { id }, transaction, buffered: true))
                        this.AddHistory(connection, transaction, "credential", cr.Id, node.Id, "delete", "Usunięto razem z klientem", cr.Name, Snapshot(cr), merge: false);
                }
            }
        }
        // Dependent tables are cleared before RcmNodes: user and group assignments, items,
        // credentials, inventory, inventory status and stations keyed by these ids.
        foreach (var chunk in ids.Chunk(500))
        {
            connection.Execute("DELETE FROM RcmUserNodes WHERE " + InList("NodeId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("DELETE FROM RcmGroupNodes WHERE " + InList("NodeId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("DELETE FROM RcmClientItems WHERE " + InList("ClientId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("DELETE FROM RcmCredentials WHERE " + InList("ClientId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("DELETE FROM RcmInventory WHERE " + InList("NodeId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("DELETE FROM RcmInventoryStatus WHERE " + InList("NodeId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("DELETE FROM RcmStations WHERE " + InList("ClientId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("DELETE FROM RcmNodes WHERE " + InList("Id", "ids"), new { ids = chunk }, transaction);
        }
        // The commit comes before NodesChanged, so listeners only hear of a deletion that has been
        // stored.
        transaction.Commit();
        NodesChanged();
    }

    /// <summary>
    /// Walks up the parent chain from parentId and returns the first client node's id. It returns
    /// null for a null parentId, a missing ancestor or a chain deeper than 64 levels, and that
    /// limit also stops a cyclic ParentId loop.
    /// </summary>
    private static string? FindClientId(DbConnection connection, DbTransaction transaction, string? parentId)
    {
        for (var i = 0; parentId != null && i < 64; i++)
        {
            // Only Id, Kind and ParentId are selected, so the loaded objects are partial and serve
            // just this walk.
            var parent = connection.QueryFirstOrDefault<ConnectionNode>("SELECT Id, Kind, ParentId FROM RcmNodes WHERE Id = @parentId", new { parentId }, transaction);
            if (parent == null) return null;
            if (parent.IsClient) return parent.Id;
            parentId = parent.ParentId;
        }
        return null;
    }

    /// <summary>
    /// Sorting happens in memory: by Category, then SortOrder, then Title ignoring case in the
    /// current culture.
    /// </summary>
    public List<ClientItem> GetClientItems(string clientId)
    {
        using DbConnection connection = this.Open();
        return connection.Query<ClientItem>("SELECT Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, ValidUntil, Description, SortOrder, Version, ModifiedAt, ModifiedBy FROM RcmClientItems WHERE ClientId = @clientId", new { clientId }, buffered: true)
            .OrderBy(i => i.Category).ThenBy(i => i.SortOrder).ThenBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public void SaveClientItem(ClientItem item) => this.SaveItem(item, null);

    /// <summary>
    /// Uses the same optimistic-concurrency flow as SaveNodeIn, but owns its connection and
    /// transaction and commits itself.
    /// </summary>
    private void SaveItem(ClientItem item, string? forcedAction)
    {
        // The timestamp is UTC in round-trip "o" format. It is stamped on the caller's object even
        // if the save later fails or finds no changes.
        item.ModifiedAt = DateTime.UtcNow.ToString("o");
        item.ModifiedBy = this.Actor;
        using var connection = this.Open();
        using var transaction = connection.BeginTransaction();
        var old = connection.QueryFirstOrDefault<ClientItem>("SELECT Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, ValidUntil, Description, SortOrder, Version, ModifiedAt, ModifiedBy FROM RcmClientItems WHERE Id = @Id", new { item.Id }, transaction);
        // Kept so that on any exception the caller's object gets back the version it came with and
        // can be retried or reconciled.
        var originalVersion = item.Version;
        try
        {
            string action, summary;
            if (old == null)
            {
                if (item.Version > 0 && forcedAction == null)
                    throw new ConcurrencyException(RDPConnManager.Localization.L.T("core.store.itemDeleted"), null, null, deleted: true);
                item.Version = 1;
                connection.Execute(
                    "INSERT INTO RcmClientItems (Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, ValidUntil, Description, SortOrder, Version, ModifiedAt, ModifiedBy) VALUES (@Id, @ClientId, @Category, @Title, @Login, @SecretEnc, @Address, @Phone, @Email, @ValidUntil, @Description, @SortOrder, @Version, @ModifiedAt, @ModifiedBy)",
                    item, transaction);
                action = forcedAction ?? "create";
                summary = (action == "restore" ? "Przywrócono usunięty wpis" : "Nowy wpis");
            }
            else
            {
                if (forcedAction == null && old.Version != item.Version)
                    throw new ConcurrencyException(RDPConnManager.Localization.L.T("core.store.itemChanged"), old.ModifiedBy, old.ModifiedAt);
                var changes = HistoryDiff.Items(old, item);
                // An explicit rollback and early return mean an unchanged item leaves neither a
                // version bump nor history.
                if (changes.Count == 0 && forcedAction == null) { transaction.Rollback(); return; }
                item.Version = old.Version + 1;
                var parameters = new DynamicParameters(item);
                parameters.Add("OldVersion", old.Version);
                if (connection.Execute(
                    @"UPDATE RcmClientItems SET ClientId = @ClientId, Category = @Category, Title = @Title, Login = @Login,
    SecretEnc = @SecretEnc, Address = @Address, Phone = @Phone, Email = @Email, ValidUntil = @ValidUntil,
    Description = @Description, SortOrder = @SortOrder, Version = @Version,
    ModifiedAt = @ModifiedAt, ModifiedBy = @ModifiedBy
WHERE Id = @Id AND Version = @OldVersion", parameters, transaction) == 0)
                    throw new ConcurrencyException(RDPConnManager.Localization.L.T("core.store.itemChanged"), old.ModifiedBy, old.ModifiedAt);
                action = forcedAction ?? "update";
                summary = (changes.Count == 0 ? "Bez zmian" : string.Join(", ", changes));
            }
            this.AddHistory(connection, transaction, "item", item.Id, item.ClientId, action, summary, item.Title, Snapshot(item), merge: true);
            transaction.Commit();
        }
        catch
        {
            // Only the version is put back; ModifiedAt and ModifiedBy keep the values set above.
            item.Version = originalVersion;
            throw;
        }
    }

    /// <summary>
    /// There is no version check: the item is removed by Id as it stands in the database, and a
    /// missing row just commits an empty transaction. The history snapshot comes from the stored
    /// row, not from the passed object.
    /// </summary>
    public void DeleteClientItem(ClientItem item)
    {
        using DbConnection connection = this.Open();
        using DbTransaction transaction = connection.BeginTransaction();
        var old = connection.QueryFirstOrDefault<ClientItem>("SELECT Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, ValidUntil, Description, SortOrder, Version, ModifiedAt, ModifiedBy FROM RcmClientItems WHERE Id = @Id", new { item.Id }, transaction);
        if (old != null)
        {
            this.AddHistory(connection, transaction, "item", old.Id, old.ClientId, "delete", "Usunięto wpis", old.Title, Snapshot(old), merge: false);
            connection.Execute("DELETE FROM RcmClientItems WHERE Id = @Id", new { item.Id }, transaction);
        }
        transaction.Commit();
    }

    /// <summary>
    /// Returns every credential whatever its ClientId, sorted by Name ignoring case.
    /// </summary>
    public List<SharedCredential> GetCredentials()
    {
        using var connection = this.Open();
        return connection.Query<SharedCredential>("SELECT Id, ClientId, Name, Username, Domain, PasswordEnc, Description, Version, ModifiedAt, ModifiedBy FROM RcmCredentials", buffered: true)
            .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public SharedCredential? GetCredential(string id)
    {
        using DbConnection connection = this.Open();
        return connection.QueryFirstOrDefault<SharedCredential>("SELECT Id, ClientId, Name, Username, Domain, PasswordEnc, Description, Version, ModifiedAt, ModifiedBy FROM RcmCredentials WHERE Id = @id", new { id });
    }

    public void SaveCredential(SharedCredential credential) => this.SaveCredential(credential, null);

    /// <summary>
    /// Follows the SaveItem flow. It then raises NodesChanged after commit and writes an audit
    /// entry when an update changed the password.
    /// </summary>
    private void SaveCredential(SharedCredential credential, string? forcedAction)
    {
        // A blank or whitespace ClientId is stored as null, so empty strings never reach the
        // column.
        credential.ClientId = string.IsNullOrWhiteSpace(credential.ClientId) ? null : credential.ClientId;
        credential.ModifiedAt = DateTime.UtcNow.ToString("o");
        credential.ModifiedBy = this.Actor;
        using var connection = this.Open();
        using var transaction = connection.BeginTransaction();
        var old = connection.QueryFirstOrDefault<SharedCredential>("SELECT Id, ClientId, Name, Username, Domain, PasswordEnc, Description, Version, ModifiedAt, ModifiedBy FROM RcmCredentials WHERE Id = @Id", new { credential.Id }, transaction);
        // Assigned on every path that reaches the audit check; the no-change early return leaves
        // before it is read.
        bool passwordChanged;
        var originalVersion = credential.Version;
        try
        {
            string action, summary;
            if (old == null)
            {
                if (credential.Version > 0 && forcedAction == null)
                    throw new ConcurrencyException(RDPConnManager.Localization.L.T("core.store.credentialDeleted"), null, null, deleted: true);
                credential.Version = 1;
                connection.Execute(
                    "INSERT INTO RcmCredentials (Id, ClientId, Name, Username, Domain, PasswordEnc, Description, Version, ModifiedAt, ModifiedBy) VALUES (@Id, @ClientId, @Name, @Username, @Domain, @PasswordEnc, @Description, @Version, @ModifiedAt, @ModifiedBy)",
                    credential, transaction);
                action = forcedAction ?? "create";
                summary = (action == "restore" ? "Przywrócono usunięte poświadczenie" : "Nowe poświadczenie");
                // A new or recreated credential never produces the password-change audit.
                passwordChanged = false;
            }
            else
            {
                if (forcedAction == null && old.Version != credential.Version)
                    throw new ConcurrencyException(RDPConnManager.Localization.L.T("core.store.credentialChanged"), old.ModifiedBy, old.ModifiedAt);
                var changes = HistoryDiff.Credentials(old, credential);
                if (changes.Count == 0 && forcedAction == null) { transaction.Rollback(); return; }
                credential.Version = old.Version + 1;
                var parameters = new DynamicParameters(credential);
                parameters.Add("OldVersion", old.Version);
                if (connection.Execute(
                    @"UPDATE RcmCredentials SET ClientId = @ClientId, Name = @Name, Username = @Username, Domain = @Domain,
    PasswordEnc = @PasswordEnc, Description = @Description, Version = @Version,
    ModifiedAt = @ModifiedAt, ModifiedBy = @ModifiedBy
WHERE Id = @Id AND Version = @OldVersion", parameters, transaction) == 0)
                    throw new ConcurrencyException(RDPConnManager.Localization.L.T("core.store.credentialChanged"), old.ModifiedBy, old.ModifiedAt);
                action = forcedAction ?? "update";
                summary = (changes.Count == 0 ? "Bez zmian" : string.Join(", ", changes));
                // Blank and null count as equal, and the ordinal comparison is on the stored
                // PasswordEnc strings. For example, null against "" gives no change.
                passwordChanged = !string.Equals(string.IsNullOrWhiteSpace(old.PasswordEnc) ? null : old.PasswordEnc,
                    string.IsNullOrWhiteSpace(credential.PasswordEnc) ? null : credential.PasswordEnc, StringComparison.Ordinal);
            }
            this.AddHistory(connection, transaction, "credential", credential.Id, credential.ClientId, action, summary, credential.Name, Snapshot(credential), merge: true);
            transaction.Commit();
            NodesChanged();
        }
        catch
        {
            credential.Version = originalVersion;
            throw;
        }
        // The audit runs after the commit and outside the transaction, so a failure here cannot
        // undo the saved credential.
        if (passwordChanged)
            this.AddAudit(this.Actor, "credential.password", credential.ClientId, "Poświadczenie „" + credential.Name + "”: zmieniono hasło");
    }

    /// <summary>
    /// Deletes by id without a version check, and raises NodesChanged after commit even when no row
    /// existed.
    /// </summary>
    public void DeleteCredential(string credentialId)
    {
        using DbConnection connection = this.Open();
        using DbTransaction transaction = connection.BeginTransaction();
        var old = connection.QueryFirstOrDefault<SharedCredential>("SELECT Id, ClientId, Name, Username, Domain, PasswordEnc, Description, Version, ModifiedAt, ModifiedBy FROM RcmCredentials WHERE Id = @credentialId", new { credentialId }, transaction);
        if (old != null)
        {
            this.AddHistory(connection, transaction, "credential", old.Id, old.ClientId, "delete", "Usunięto poświadczenie", old.Name, Snapshot(old), merge: false);
            connection.Execute("DELETE FROM RcmCredentials WHERE Id = @credentialId", new { credentialId }, transaction);
        }
        transaction.Commit();
        NodesChanged();
    }

    public List<HistoryEntry> GetHistory(string entityType, string entityId)
    {
        using DbConnection connection = this.Open();
        // Newest entries come first, ordered by descending Id.
        return connection.Query<HistoryEntry>("SELECT Id, EntityType, EntityId, ClientId, Action, ChangedAt, ChangedBy, Summary, Title, DataJson FROM RcmHistory WHERE EntityType = @entityType AND EntityId = @entityId ORDER BY Id DESC", new { entityType, entityId }, buffered: true).ToList();
    }

    public List<HistoryEntry> GetClientHistory(string clientId)
    {
        using DbConnection connection = this.Open();
        // Returns rows tagged with this client plus rows for the node whose id equals clientId,
        // whatever ClientId those carry, newest first.
        return connection.Query<HistoryEntry>("SELECT Id, EntityType, EntityId, ClientId, Action, ChangedAt, ChangedBy, Summary, Title, DataJson FROM RcmHistory WHERE ClientId = @clientId OR (EntityType = @node AND EntityId = @clientId) ORDER BY Id DESC", new { clientId, node = "node" }, buffered: true).ToList();
    }

    /// <summary>
    /// Rebuilds an entity from a history snapshot and saves it with action "restore". That skips
    /// the version checks, so the stored row is overwritten or recreated. Any EntityType other than
    /// credential or item is read as a node. The returned object carries its new version.
    /// </summary>
    public object? Restore(HistoryEntry entry)
    {
        if (entry.EntityType == "credential")
        {
            // A snapshot that deserializes to null throws instead of saving an empty object.
            var credential = JsonSerializer.Deserialize<SharedCredential>(entry.DataJson, SnapshotOptions) ?? throw new InvalidOperationException(RDPConnManager.Localization.L.T("core.store.damagedCredentialVersion"));
            this.SaveCredential(credential, "restore");
            return credential;
        }
        if (entry.EntityType == "item")
        {
            var item = JsonSerializer.Deserialize<ClientItem>(entry.DataJson, SnapshotOptions) ?? throw new InvalidOperationException(RDPConnManager.Localization.L.T("core.store.damagedItemVersion"));
            this.SaveItem(item, "restore");
            return item;
        }
        var node = JsonSerializer.Deserialize<ConnectionNode>(entry.DataJson, SnapshotOptions) ?? throw new InvalidOperationException(RDPConnManager.Localization.L.T("core.store.damagedNodeVersion"));
        node.ResetCachedJson();
        this.SaveNode(node, "restore");
        return node;
    }

    public void StartSession(SessionInfo session)
    {
        // One timestamp serves both fields, so a fresh session has StartedAt equal to LastSeen.
        var now = DateTime.UtcNow.ToString("o");
        session.StartedAt = now;
        session.LastSeen = now;
        using var connection = this.Open();
        connection.Execute(
            "INSERT INTO RcmSessions (Id, NodeId, ClientId, NodeName, ClientName, Host, UserLogin, UserName, RdpUser, Machine, Mode, StartedAt, LastSeen, EndedAt, Reason, WorkNote) VALUES (@Id, @NodeId, @ClientId, @NodeName, @ClientName, @Host, @UserLogin, @UserName, @RdpUser, @Machine, @Mode, @StartedAt, @LastSeen, @EndedAt, @Reason, @WorkNote)",
            session);
    }

    /// <summary>
    /// An unknown sessionId updates no row and raises nothing.
    /// </summary>
    public void SetSessionNote(string sessionId, string workNote)
    {
        using var connection = this.Open();
        // The note is cut to MaxWorkNoteLength before it is stored.
        connection.Execute("UPDATE RcmSessions SET WorkNote = @workNote WHERE Id = @sessionId",
            new { sessionId, workNote = Truncate(workNote, MaxWorkNoteLength) });
    }

    /// <summary>Katalog nagrań sesji – nagrywanie dostępne tylko gdy jest ustawiony; w pozostałych przypadkach NotSupported.</summary>
    public virtual string? RecordingsDirectory { get; set; }

    /// <summary>
    /// True whenever RecordingsDirectory is non-null; the path itself is not checked here.
    /// </summary>
    public bool SupportsRecording => this.RecordingsDirectory != null;

    /// <summary>
    /// Callers reach the directory through this, so a missing directory fails with
    /// NotSupportedException instead of handing back a null path.
    /// </summary>
    private string RecordingsRoot => this.RecordingsDirectory ?? throw new NotSupportedException(RDPConnManager.Localization.L.T("core.store.recordingsNeedApi"));

    /// <summary>Sprawdza identyfikator sesji: 1–64 znaki, wyłącznie litery i cyfry ASCII oraz '-'; innych znaków nie przyjmuje.</summary>
    private static string SafeSessionId(string sessionId)
    {
        var length = sessionId.Length;
        // The allowed set excludes '.', '/' and '\', so a valid id cannot form a path separator or
        // parent segment. For example, "ab-12" passes and "../x" throws.
        if (length <= 0 || length > 64 || !sessionId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            throw new ArgumentException(RDPConnManager.Localization.L.T("core.store.badSessionId"));
        // Returning the input lets callers validate and use the id in one expression.
        return sessionId;
    }
}
