/*
 * Stores group chats, their messages, per-user trash state and attached images, and also runs
 * schema setup and connection-tree node reads and writes, all with Dapper on a connection that
 * Open creates for each call. Message reads filter rows with the ChatMessageVisible SQL condition,
 * which binds @userId, so every query using it must pass userId. Deletion is per user and in two
 * stages: TrashChatMessages and TrashChat insert RcmChatMessageStates rows, RestoreChatMessages
 * removes unpurged ones, and PurgeChatMessages stamps PurgedAt and then calls
 * DeletePurgedChatMessages to remove messages physically. Node writes go through SaveNodeIn inside
 * a transaction, bump a shared static version counter only when something changed, and put node
 * versions back if the write throws.
 */
using System.Data.Common;
using System.Text.Json;
using System.Threading;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

/// <summary>
/// Základ SQL úložišť — CRUD uzlů je IDENTICKÝ pro SQLite i hostovanou verzi
/// (sdílený kód, jediný zdroj pravdy) a liší se jen připojením,
/// textem schématu a upsertu (abstraktní členy potomků). Zápisy uzlů se zabalí do transakce.
/// </summary>
public abstract partial class DbConnectionStore : IConnectionStore
{
    /// <summary>
    /// Deletes a chat and everything that hangs on it in one transaction, child tables first; if a
    /// statement throws, the uncommitted transaction is rolled back when it is disposed.
    /// </summary>
    public void DeleteChat(string chatId)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        // Images are found through a subquery on RcmChatMessages, so this must run before the
        // messages themselves are deleted.
        connection.Execute("DELETE FROM RcmMessageImages WHERE MessageId IN (SELECT Id FROM RcmChatMessages WHERE ChatId = @chatId)", new { chatId }, tx);
        connection.Execute("DELETE FROM RcmChatMessageStates WHERE ChatId = @chatId", new { chatId }, tx);
        connection.Execute("DELETE FROM RcmChatMessages WHERE ChatId = @chatId", new { chatId }, tx);
        connection.Execute("DELETE FROM RcmChatMembers WHERE ChatId = @chatId", new { chatId }, tx);
        connection.Execute("DELETE FROM RcmChats WHERE Id = @chatId", new { chatId }, tx);
        tx.Commit();
    }

    private static void InsertChatMember(DbConnection connection, DbTransaction transaction, GroupChatMember member)
        => connection.Execute(
            "INSERT INTO RcmChatMembers (ChatId, UserId, Role, JoinedAt, LastReadAt, AddedBy) VALUES (@ChatId, @UserId, @role, @JoinedAt, @LastReadAt, @AddedBy)",
            new { member.ChatId, member.UserId, role = (int)member.Role, member.JoinedAt, member.LastReadAt, member.AddedBy }, transaction);

    /// <summary>Vloží zprávu do RcmChatMessages.</summary>
    private static void InsertChatMessage(DbConnection connection, DbTransaction transaction, UserMessage message)
        => connection.Execute(
            "INSERT INTO RcmChatMessages (Id, ChatId, FromUserId, Body, SentAt, Kind, Reactions) VALUES (@Id, @ChatId, @FromUserId, @Body, @SentAt, @Kind, @Reactions)",
            new { message.Id, message.ChatId, message.FromUserId, message.Body, message.SentAt, message.Kind, message.Reactions }, transaction);

    /// <summary>
    /// Inserts the message and, only when both the image metadata and the uploaded bytes are given,
    /// an RcmMessageImages row in the same transaction. Otherwise the message is stored without an
    /// image. The image's CreatedAt takes the message's SentAt.
    /// </summary>
    public void AddChatMessage(UserMessage message, MessageImage? image, MessageImageUpload? upload)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        InsertChatMessage(connection, transaction, message);
        if (image is not null && upload is not null)
        {
            connection.Execute(
                "INSERT INTO RcmMessageImages (Id, MessageId, ContentType, Size, Width, Height, FileName, Data, Thumb, CreatedAt) "
                + "VALUES (@Id, @messageId, @ContentType, @Size, @Width, @Height, @FileName, @data, @thumb, @at)",
                new
                {
                    image.Id,
                    messageId = message.Id,
                    image.ContentType,
                    image.Size,
                    image.Width,
                    image.Height,
                    image.FileName,
                    data = upload.Data,
                    thumb = upload.Thumb,
                    at = message.SentAt
                }, transaction);
            // Attaching the image to the in-memory message lets the caller use it without reading
            // it back.
            message.Image = image;
        }
        transaction.Commit();
    }

    /// <summary>
    /// Pages backwards through history: rows are read newest first, optionally only strictly older
    /// than the before cursor, and the first limit rows are taken. Because the query is unbuffered,
    /// Take stops reading after limit rows. ChatId is aliased to ToUserId so group messages fill
    /// the same model as direct ones. For example, with messages at t1 to t5, before = t5 and limit
    /// = 2, the rows are t4, t3 and are returned as t3, t4.
    /// </summary>
    public List<UserMessage> GetChatMessages(string userId, string chatId, string? before, int limit)
    {
        using var connection = Open();
        // Historie je OMEZENA členstvím: od okamžiku vstupu do skupiny (m.SentAt >= mb.JoinedAt).
        var messages = connection.Query<UserMessage>(
            "SELECT m.Id, m.ChatId, m.ChatId AS ToUserId, m.FromUserId, m.Body, m.SentAt, m.Kind, m.Reactions FROM RcmChatMessages m "
            + $"WHERE m.ChatId = @chatId AND {ChatMessageVisible}"
            + (before == null ? "" : " AND m.SentAt < @before")
            + " ORDER BY m.SentAt DESC",
            new { userId, chatId, before }, buffered: false).Take(limit).ToList();
        // Turns the newest-first page into chronological order for display.
        messages.Reverse();
        AttachImages(connection, messages);
        return messages;
    }

    /// <summary>
    /// Returns null both when the id does not exist and when the visibility condition rejects it
    /// for this user. No image is attached here.
    /// </summary>
    public UserMessage? GetChatMessage(string userId, string messageId)
    {
        using var connection = Open();
        return connection.QueryFirstOrDefault<UserMessage>(
            "SELECT m.Id, m.ChatId, m.ChatId AS ToUserId, m.FromUserId, m.Body, m.SentAt, m.Kind, m.Reactions FROM RcmChatMessages m "
            + $"WHERE m.Id = @messageId AND {ChatMessageVisible}",
            new { userId, messageId });
    }

    public int MarkChatRead(string userId, string chatId, string at) => Execute(
        "UPDATE RcmChatMembers SET LastReadAt = @at WHERE ChatId = @chatId AND UserId = @userId AND (LastReadAt IS NULL OR LastReadAt < @at)",
        new { userId, chatId, at });

    /// <summary>
    /// Streams newest first and keeps only the first row, so it returns null for a chat with no
    /// visible messages. No images are attached.
    /// </summary>
    public UserMessage? GetLastChatMessage(string userId, string chatId)
    {
        using var connection = Open();
        return connection.Query<UserMessage>(
            "SELECT m.Id, m.ChatId, m.ChatId AS ToUserId, m.FromUserId, m.Body, m.SentAt, m.Kind, m.Reactions FROM RcmChatMessages m "
            + $"WHERE m.ChatId = @chatId AND {ChatMessageVisible} ORDER BY m.SentAt DESC",
            new { userId, chatId }, buffered: false).FirstOrDefault();
    }

    /// <summary>
    /// Collects unread messages across every chat the user belongs to. A message counts when it has
    /// Kind 0, was sent by someone else, was sent at or after the user joined, and is newer than
    /// LastReadAt or was never read. It must also have no state row for this user, so both trashed
    /// and purged messages are excluded. Results are ordered newest first.
    /// </summary>
    public List<UserMessage> GetUnreadChatMessages(string userId)
    {
        using var connection = Open();
        return connection.Query<UserMessage>(
            "SELECT m.Id, m.ChatId, m.ChatId AS ToUserId, m.FromUserId, m.Body, m.SentAt, m.Kind, m.Reactions FROM RcmChatMessages m "
            + "JOIN RcmChatMembers mb ON mb.ChatId = m.ChatId AND mb.UserId = @userId "
            + "WHERE m.Kind = 0 AND m.FromUserId <> @userId AND m.SentAt >= mb.JoinedAt "
            + "AND (mb.LastReadAt IS NULL OR m.SentAt > mb.LastReadAt) "
            + "AND NOT EXISTS (SELECT 1 FROM RcmChatMessageStates s WHERE s.MessageId = m.Id AND s.UserId = @userId) "
            + "ORDER BY m.SentAt DESC", new { userId }, buffered: true).ToList();
    }

    /// <summary>
    /// Reactions are kept as a JSON object from user id to emoji, so each user has at most one
    /// reaction and a null emoji removes it. For example, {"a":"x"} with user b and emoji "y"
    /// becomes {"a":"x","b":"y"}. The read and the write share one transaction. A missing,
    /// non-Kind-0 or invisible message returns null without committing.
    /// </summary>
    public UserMessage? SetChatMessageReaction(string userId, string messageId, string? emoji)
    {
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        var message = connection.QueryFirstOrDefault<UserMessage>(
            "SELECT m.Id, m.ChatId, m.ChatId AS ToUserId, m.FromUserId, m.Body, m.SentAt, m.Kind, m.Reactions FROM RcmChatMessages m "
            + "WHERE m.Id = @messageId AND m.Kind = 0 AND " + ChatMessageVisible,
            new { userId, messageId }, tx);
        if (message is null) return null;
        Dictionary<string, string> reactions;
        try
        {
            // A null, empty or malformed stored value is treated as an empty map, so the write
            // then saves only this user's reaction.
            reactions = string.IsNullOrEmpty(message.Reactions)
                ? []
                : JsonSerializer.Deserialize<Dictionary<string, string>>(message.Reactions) ?? [];
        }
        catch (JsonException) { reactions = []; }
        if (emoji == null) reactions.Remove(userId);
        else reactions[userId] = emoji;
        // An empty map is stored as NULL rather than "{}", which the IsNullOrEmpty check above
        // reads back as empty.
        message.Reactions = reactions.Count == 0 ? null : JsonSerializer.Serialize(reactions);
        connection.Execute("UPDATE RcmChatMessages SET Reactions = @Reactions WHERE Id = @Id", new { message.Reactions, message.Id }, tx);
        tx.Commit();
        // Images are attached after the commit, still on the same open connection.
        AttachImages(connection, [message]);
        return message;
    }

    /// <summary>
    /// Serves image bytes only when the owning message passes the visibility check and this user
    /// has not purged it; a trashed but unpurged message still serves its image. When thumb is
    /// requested and a non-empty thumbnail exists, it is returned with a content type detected from
    /// its bytes, falling back to the stored type. Otherwise the full data is returned.
    /// </summary>
    public MessageImageData? GetChatMessageImage(string userId, string imageId, bool thumb)
    {
        using var connection = Open();
        var row = connection.QueryFirstOrDefault<(string ContentType, byte[]? Data, byte[]? Thumb)>(
            "SELECT i.ContentType, i.Data, i.Thumb FROM RcmMessageImages i "
            + "JOIN RcmChatMessages m ON m.Id = i.MessageId "
            + $"WHERE i.Id = @imageId AND {ChatMessageVisible} AND NOT EXISTS (SELECT 1 FROM RcmChatMessageStates s WHERE s.MessageId = m.Id AND s.UserId = @userId AND s.PurgedAt IS NOT NULL)", new { userId, imageId });
        // With no matching row, QueryFirstOrDefault yields a default tuple whose Data is null, so
        // this one check covers both "not found" and "no data".
        if (row.Data == null) return null;
        return thumb && row.Thumb is { Length: > 0 }
            ? new MessageImageData(imageId, MessageImage.Detect(row.Thumb) ?? row.ContentType, row.Thumb)
            : new MessageImageData(imageId, row.ContentType, row.Data);
    }

    /// <summary>
    /// Lists the user's trashed but unpurged messages, newest first, with DeletedAt filled from the
    /// state row. The limit is applied while streaming.
    /// </summary>
    public List<UserMessage> GetTrashedChatMessages(string userId, int limit)
    {
        using var connection = Open();
        // DeletedAt se vybírá navíc jen u koše.
        return connection.Query<UserMessage>(
            "SELECT m.Id, m.ChatId, m.ChatId AS ToUserId, m.FromUserId, m.Body, m.SentAt, m.Kind, m.Reactions, s.DeletedAt FROM RcmChatMessages m "
            + "JOIN RcmChatMessageStates s ON s.MessageId = m.Id AND s.UserId = @userId "
            + "WHERE s.PurgedAt IS NULL ORDER BY m.SentAt DESC",
            new { userId }, buffered: false).Take(limit).ToList();
    }

    /// <summary>
    /// Distinct followed by chunks of 500 bounds the size of each IN list. Because the
    /// INSERT...SELECT only matches existing visible messages, the count reflects what was actually
    /// trashed. For example, ids [a, a, b, zz] with no message zz become [a, b, zz] and the method
    /// returns 2.
    /// </summary>
    public int TrashChatMessages(string userId, IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0) return 0;
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        var count = 0;
        // Computed once as an ISO 8601 round-trip string, so every chunk records the same
        // DeletedAt.
        var now = DateTime.UtcNow.ToString("o");
        // FILTRUJE se na existující zprávy přístupné tomuto uživateli PŘÍMO V SQL: přijetí
        // nenalezených ID by každé nedotčené pole počítalo jako smazané. Duplicitní vstup a blok
        // chunků přitom nesmějí zdvojit výsledek smazání.
        foreach (var chunk in ids.Distinct().Chunk(500))
            count += connection.Execute(
                "INSERT INTO RcmChatMessageStates (MessageId, UserId, ChatId, DeletedAt, PurgedAt) "
                + $"SELECT m.Id, @userId, m.ChatId, @at, NULL FROM RcmChatMessages m WHERE {InList("m.Id", "ids")} AND {ChatMessageVisible}",
                new { userId, at = now, ids = chunk }, tx);
        tx.Commit();
        return count;
    }

    /// <summary>
    /// Trashes every visible message of one chat in a single INSERT...SELECT and returns the number
    /// of state rows inserted.
    /// </summary>
    public int TrashChat(string userId, string chatId) => Execute(
        "INSERT INTO RcmChatMessageStates (MessageId, UserId, ChatId, DeletedAt, PurgedAt) "
        + "SELECT m.Id, @userId, m.ChatId, @at, NULL FROM RcmChatMessages m "
        + $"WHERE m.ChatId = @chatId AND {ChatMessageVisible}",
        new { userId, chatId, at = DateTime.UtcNow.ToString("o") });

    /// <summary>
    /// Removes only state rows that are not yet purged, so a purge cannot be undone here. The
    /// return value counts the rows deleted.
    /// </summary>
    public int RestoreChatMessages(string userId, IReadOnlyCollection<string> ids)
    {
        if (ids.Count == 0) return 0;
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var restored = 0;
        foreach (var chunk in ids.Distinct().Chunk(500))
            restored += connection.Execute(
                "DELETE FROM RcmChatMessageStates WHERE UserId = @userId AND PurgedAt IS NULL AND " + InList("MessageId", "ids"),
                new { userId, ids = chunk }, transaction);
        transaction.Commit();
        return restored;
    }

    /// <summary>
    /// A null ids purges the user's whole trash, while an empty collection returns 0 at once. The
    /// affected chat ids are collected inside the transaction, and physical deletion runs only
    /// after commit, on a new connection, and only when something was purged.
    /// </summary>
    public int PurgeChatMessages(string userId, IReadOnlyCollection<string>? ids)
    {
        if (ids != null && ids.Count == 0) return 0;
        var now = DateTime.UtcNow.ToString("o");
        var purged = 0;
        var affectedChats = new List<string>();
        using (var connection = Open())
        using (var transaction = connection.BeginTransaction())
        {
            if (ids == null)
            {
                // This must run before the UPDATE, because it selects rows with PurgedAt IS NULL,
                // which the UPDATE then stamps.
                affectedChats = connection.Query<string>(
                    "SELECT DISTINCT ChatId FROM RcmChatMessageStates WHERE UserId = @userId AND PurgedAt IS NULL", new { userId }, transaction, buffered: true).ToList();
                purged = connection.Execute(
                    "UPDATE RcmChatMessageStates SET PurgedAt = @at WHERE UserId = @userId AND PurgedAt IS NULL",
                    new { userId, at = now }, transaction);
            }
            else
            {
                foreach (var chunk in ids.Distinct().Chunk(500))
                {
                    affectedChats.AddRange(connection.Query<string>(
                        "SELECT DISTINCT ChatId FROM RcmChatMessageStates WHERE UserId = @userId AND PurgedAt IS NULL AND " + InList("MessageId", "ids"),
                        new { userId, ids = chunk }, transaction, buffered: true));
                    purged += connection.Execute(
                        "UPDATE RcmChatMessageStates SET PurgedAt = @at WHERE UserId = @userId AND PurgedAt IS NULL AND " + InList("MessageId", "ids"),
                        new { userId, at = now, ids = chunk }, transaction);
                }
            }
            transaction.Commit();
        }
        // Chunks can report the same chat more than once, so the chat ids are deduplicated before
        // the cleanup pass.
        if (purged > 0) DeletePurgedChatMessages(affectedChats.Distinct().ToList());
        return purged;
    }

    /// <summary>Trvale smaže zprávy daných chatů, které pročistil každý člen, jenž byl v chatu
    /// v okamžiku jejich odeslání.</summary>
    private void DeletePurgedChatMessages(IReadOnlyCollection<string> chatIds)
    {
        // A message is deletable when no member who had joined by its SentAt lacks a purged state
        // row for it. For example, if A joined at t0 and B at t5, only A counts for a message sent
        // at t3, so A's purge alone makes it deletable. Chat ids are sent in chunks of 200 for the
        // lookup.
        if (chatIds.Count == 0) return;
        using var connection = Open();
        var deletableIds = new List<string>();
        // Formulace je sdílená pro SQLite i Postgres; parametry se předávají po blocích.
        foreach (var chunk in chatIds.Chunk(200))
            deletableIds.AddRange(connection.Query<string>(
                "SELECT m.Id FROM RcmChatMessages m WHERE " + InList("m.ChatId", "ids") + " "
                + "AND NOT EXISTS (SELECT 1 FROM RcmChatMembers mb WHERE mb.ChatId = m.ChatId AND mb.JoinedAt <= m.SentAt "
                + "AND NOT EXISTS (SELECT 1 FROM RcmChatMessageStates s WHERE s.MessageId = m.Id AND s.UserId = mb.UserId AND s.PurgedAt IS NOT NULL))",
                new { ids = chunk }, buffered: true));
        // Deletes images, then states, then the messages in one transaction, so a failure removes
        // nothing; message ids go in chunks of 500.
        if (deletableIds.Count == 0) return;
        using var transaction = connection.BeginTransaction();
        foreach (var chunk in deletableIds.Chunk(500))
        {
            connection.Execute("DELETE FROM RcmMessageImages WHERE " + InList("MessageId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("DELETE FROM RcmChatMessageStates WHERE " + InList("MessageId", "ids"), new { ids = chunk }, transaction);
            connection.Execute("DELETE FROM RcmChatMessages WHERE " + InList("Id", "ids"), new { ids = chunk }, transaction);
        }
        transaction.Commit();
    }
    public Action<string, string, string>? AuditWritten { get; set; }

    /// <summary>Skripty rozšiřující sloupce; EnsureSchema je spustí po doplnění chybějících sloupců.
    /// Výchozí sada je prázdná.</summary>
    protected virtual IEnumerable<string> WidenScripts => [];

    /// <summary>Seznamový filtr (sloupec IN @parametr); potomek ho může přepsat.</summary>
    protected virtual string InList(string column, string parameter) => $"{column} IN @{parameter}";

    /// <summary>Operátor pro hledání podřetězce; výchozí je LIKE.</summary>
    protected virtual string LikeOperator => "LIKE";
    /// <summary>Vzor pro hledání podřetězce; speciální znaky LIKE se ze vstupu escapují (dotazy mají ESCAPE '!').</summary>
    protected virtual string LikePattern(string text)
        => "%" + text.Replace("!", "!!").Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose; every caller here wraps
    /// it in using.
    /// </summary>
    protected DbConnection Open()
    {
        var connection = CreateConnection();
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs in a fixed order: base schema scripts, then any missing columns found with
    /// ColumnExists, then the widening scripts, then the version check. The widening scripts run
    /// after the column additions, so they can alter columns that were just added.
    /// </summary>
    public virtual void EnsureSchema()
    {
        using var connection = Open();
        foreach (var script in SchemaScripts)
            connection.Execute(script);
        foreach (var (table, column, definition) in AddedColumns)
            if (!ColumnExists(connection, table, column))
                connection.Execute($"ALTER TABLE {table} ADD {column} {definition}");
        foreach (var script in WidenScripts)
            connection.Execute(script);
        CheckSchemaVersion(connection);
    }

    /// <summary>
    /// A missing or non-numeric version reads as 0. A stored version above 8 throws
    /// VersionMismatchException, a version below 8 is upserted to "8", and a version equal to 8 is
    /// left alone. For example, a stored 5 becomes 8, and a stored 9 throws.
    /// </summary>
    private void CheckSchemaVersion(DbConnection connection)
    {
        var stored = int.TryParse(connection.QueryFirstOrDefault<string>(
            "SELECT MetaValue FROM RcmMeta WHERE MetaKey = @key", new { key = "schema.version" }), out var n) ? n : 0;
        if (stored > 8)
            throw new VersionMismatchException(L.F("core.store.schemaNewer", ("version", stored), ("supported", 8)), false);
        if (stored < 8)
            connection.Execute(UpsertMetaSql, new { key = "schema.version", value = "8" });
    }

    /// <summary>Verze schématu uložená v RcmMeta (0, pokud chybí).</summary>
    public int GetSchemaVersion()
    {
        using var connection = Open();
        return int.TryParse(connection.QueryFirstOrDefault<string>("SELECT MetaValue FROM RcmMeta WHERE MetaKey = @key", new { key = "schema.version" }), out var n) ? n : 0;
    }

    /// <summary>Sekvence verzí uzlového stromu. Zvýší se
    /// JEN při skutečné změně uzlů (NodesChanged). Sdílené oběma DB typům.</summary>
    public static long NodesVersion => Interlocked.Read(ref _nodesVersion);
    /// <summary>
    /// The counter is static, so all store instances share it, and Interlocked keeps concurrent
    /// increments and reads atomic.
    /// </summary>
    protected static void NodesChanged() => Interlocked.Increment(ref _nodesVersion);

    /// <summary>
    /// Reads the whole RcmNodes table with no ordering.
    /// </summary>
    public List<ConnectionNode> LoadAll()
    {
        using var connection = Open();
        return connection.Query<ConnectionNode>(
            "SELECT Id, ParentId, Kind, Name, SortOrder, Host, Port, Username, Domain, PasswordEnc, InheritCredentials, SettingsJson, Notes, ClientJson, Version, ModifiedAt, ModifiedBy FROM RcmNodes").ToList();
    }

    public ConnectionNode? GetNode(string id)
    {
        using var connection = Open();
        return connection.QueryFirstOrDefault<ConnectionNode>(
            "SELECT Id, ParentId, Kind, Name, SortOrder, Host, Port, Username, Domain, PasswordEnc, InheritCredentials, SettingsJson, Notes, ClientJson, Version, ModifiedAt, ModifiedBy FROM RcmNodes WHERE Id = @id", new { id });
    }

    public void Upsert(ConnectionNode node) => SaveNode(node, forcedAction: null);

    /// <summary>Zápis uzlu v TRANSAKCI (forcedAction se předá do SaveNodeIn). Když se nic nezměnilo,
    /// transakce se vrátí. Při chybě se obnoví verze.</summary>
    private void SaveNode(ConnectionNode node, string? forcedAction)
    {
        // SaveNodeIn reports whether anything changed; only then is the transaction committed and
        // the counter bumped, otherwise it is rolled back. If it throws, the node's Version is put
        // back to its value before the call and the exception is rethrown.
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        var savedVersion = node.Version;
        try { if (SaveNodeIn(connection, tx, node, forcedAction)) { tx.Commit(); NodesChanged(); } else tx.Rollback(); }
        catch { node.Version = savedVersion; throw; }
    }

    /// <summary>
    /// Saves all nodes in one transaction and bumps the counter once if any node changed. The
    /// transaction commits even when none did.
    /// </summary>
    public void UpsertMany(IReadOnlyList<ConnectionNode> nodes)
    {
        if (nodes.Count == 0) return;
        // Při chybě dávkového zápisu se uzlům vrátí původní verze.
        var versions = nodes.Select(n => n.Version).ToList();
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        try
        {
            var changedNodes = false;
            // The non-short-circuit |= makes sure SaveNodeIn runs for every node, even after one
            // has already reported a change.
            foreach (var node in nodes) changedNodes |= SaveNodeIn(connection, tx, node, forcedAction: null);
            tx.Commit();
            if (changedNodes) NodesChanged();
        }
        catch
        {
            // Versions were captured by index, so each node gets back its own value before the
            // exception is rethrown.
            for (var i = 0; i < nodes.Count; i++) nodes[i].Version = versions[i];
            throw;
        }
    }
}
