/*
 * Stores users, group memberships, the master key envelope, change history and internal messages
 * in the shared database store. Most public methods open their own connection through Open, and
 * wrap several statements in one transaction when they must be saved together. AddHistory instead
 * works inside a connection and transaction that its caller already holds. Messages are
 * soft-deleted separately for each participant, using From/To DeletedAt and PurgedAt columns.
 * Every read filters on the caller's side, and a message row and its images are physically removed
 * only once both sides are purged.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Data;

public abstract partial class DbConnectionStore
{
    // ---- historia zmian w bazie (v5.1.0) ----
    private void AddHistory(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction,
        string entityType, string entityId, string? clientId, string action, string summary, string? title, string? dataJson, bool merge = true)
    {
        // Powtórny zapis tej samej encji w krótkim oknie (autozapis w edytorze) łączymy w jeden wpis.
        var now = DateTime.UtcNow;
        // Merging is tried only for "update" actions. Inserts, deletes and calls with merge false
        // always add a new row.
        if (merge && action == "update")
        {
            // MAX(Id) picks the newest history row for this entity, so only the latest entry can
            // absorb the new change.
            var lastId = connection.ExecuteScalar<long?>("SELECT MAX(Id) FROM RcmHistory WHERE EntityType = @entityType AND EntityId = @entityId", new { entityType, entityId }, transaction);
            var last = lastId is null ? null : connection.QueryFirstOrDefault<HistoryEntry>("SELECT Id, EntityType, EntityId, ClientId, Action, ChangedAt, ChangedBy, Summary, Title, DataJson FROM RcmHistory WHERE Id = @lastId", new { lastId }, transaction);
            // The latest row is reused only if it is also an update by the same Actor and is
            // younger than HistoryMergeWindow. ChangedAt is stored in round-trip "o" format, so
            // RoundtripKind parses it back without shifting the time zone. A row whose date fails
            // to parse is never merged.
            if (last is not null && last.Action == "update" && last.ChangedBy == Actor
                && DateTime.TryParse(last.ChangedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var lastAt)
                && now - lastAt.ToUniversalTime() < HistoryMergeWindow)
            {
                // Summaries are lists joined by ", ". The old and new parts are concatenated and
                // Distinct drops repeats while keeping first-seen order. For example, "Name, Host"
                // merged with "Host, Port" gives "Name, Host, Port".
                var scalone = (last.Summary ?? "").Split(", ", StringSplitOptions.RemoveEmptyEntries).Concat(summary.Split(", ", StringSplitOptions.RemoveEmptyEntries)).Distinct();
                connection.Execute(
                    "UPDATE RcmHistory SET ChangedAt = @at, Summary = @summary, Title = @title, DataJson = @dataJson, ClientId = @clientId WHERE Id = @id",
                    new { at = now.ToString("o"), summary = Truncate(string.Join(", ", scalone), 1000), title, dataJson, clientId, id = last.Id }, transaction);
                // The merged row replaces the insert, so a burst of autosaves leaves a single
                // history entry whose time is that of the last save.
                return;
            }
        }
        // This is the normal path: a new row, with the summary cut to 1000 characters and the
        // title to 200.
        connection.Execute(
            @"INSERT INTO RcmHistory (EntityType, EntityId, ClientId, Action, ChangedAt, ChangedBy, Summary, Title, DataJson)
VALUES (@entityType, @entityId, @clientId, @action, @at, @actor, @summary, @title, @dataJson)",
            new { entityType, entityId, clientId, action, at = now.ToString("o"), actor = Actor, summary = Truncate(summary, 1000), title = Truncate(title, 200), dataJson }, transaction);
    }

    private static string? Truncate(string? value, int max)
    {
        // Returns the value unchanged when it is null or already fits. Otherwise only the first
        // max characters are kept.
        if (value is null || value.Length <= 0 || value.Length <= max) return value;
        return value.Substring(0, max);
    }

    // ---- podstawowe dane i klucz ----
    public KeyEnvelope? GetMasterEnvelope()
    {
        using var connection = Open();
        // All meta rows are read at once into a key/value map. Duplicate MetaKey values would make
        // ToDictionary throw.
        var meta = connection.Query<(string Key, string Value)>("SELECT MetaKey, MetaValue FROM RcmMeta").ToDictionary(r => r.Key, r => r.Value);
        // Without both a salt and a wrapped key there is no usable envelope, and null tells the
        // caller that no master key has been set up.
        if (!meta.TryGetValue(MetaSalt, out var salt) || !meta.TryGetValue(MetaWrappedKey, out var wrappedKey)) return null;
        // A missing iteration count falls back to 210000. A stored value that is not an integer
        // makes int.Parse throw.
        var iterations = meta.TryGetValue(MetaIterations, out var iterationsText) ? int.Parse(iterationsText, CultureInfo.InvariantCulture) : 210000;
        return new KeyEnvelope(salt, iterations, wrappedKey);
    }

    public void SetMasterEnvelope(KeyEnvelope envelope)
    {
        using var connection = Open();
        // The three meta upserts share one transaction, so a failure cannot leave a salt paired
        // with a wrapped key from a different envelope.
        using var transaction = connection.BeginTransaction();
        connection.Execute(UpsertMetaSql, new { key = MetaSalt, value = envelope.Salt }, transaction);
        connection.Execute(UpsertMetaSql, new { key = MetaIterations, value = envelope.Iterations.ToString(CultureInfo.InvariantCulture) }, transaction);
        connection.Execute(UpsertMetaSql, new { key = MetaWrappedKey, value = envelope.WrappedKey }, transaction);
        transaction.Commit();
    }

    public bool HasUsers()
    {
        using var connection = Open();
        // Any row counts, including inactive users.
        return connection.ExecuteScalar<int>("SELECT COUNT(*) FROM RcmUsers") > 0;
    }

    public List<AppUser> GetUsers()
    {
        using var connection = Open();
        return connection.Query<AppUser>("SELECT Id, Login, DisplayName, Role, IsActive, MustChangePassword, KeySalt, KeyIterations, WrappedKey, CreatedAt, LastLoginAt, WindowsAccount, Email, Phone, PositionId, NotifyJson, RequireConnectCode, ConnectCodeMinutes, Bio, RequireTotp, Language, RequireSecurityKey, AllowClientNetwork, AllowCalls, LastSeenAt, AuthSource, EntraObjectId, EntraUpn, BreakGlass, EntraDisabled FROM RcmUsers ORDER BY Login").ToList();
    }

    public AppUser? FindUser(string login)
    {
        using var connection = Open();
        // Login matching ignores case through LOWER on both sides and ignores surrounding spaces
        // through Trim. A null login throws before the query runs.
        return connection.QueryFirstOrDefault<AppUser>("SELECT Id, Login, DisplayName, Role, IsActive, MustChangePassword, KeySalt, KeyIterations, WrappedKey, CreatedAt, LastLoginAt, WindowsAccount, Email, Phone, PositionId, NotifyJson, RequireConnectCode, ConnectCodeMinutes, Bio, RequireTotp, Language, RequireSecurityKey, AllowClientNetwork, AllowCalls, LastSeenAt, AuthSource, EntraObjectId, EntraUpn, BreakGlass, EntraDisabled FROM RcmUsers WHERE LOWER(Login) = LOWER(@login)", new { login = login.Trim() });
    }

    public void SaveUser(AppUser user)
    {
        // CreatedAt is filled only for a user that does not have one yet, so updates keep the
        // original creation time.
        user.CreatedAt ??= DateTime.UtcNow.ToString("o");
        using var connection = Open();
        // This is an update-then-insert upsert keyed by Id. Language, LastSeenAt, AuthSource, the
        // Entra columns and BreakGlass are not in either statement. They change only through their
        // dedicated setters, so saving a user never overwrites them.
        var aktualizacja = connection.Execute(
            @"UPDATE RcmUsers SET Login = @Login, DisplayName = @DisplayName, Role = @Role, IsActive = @IsActive,
    MustChangePassword = @MustChangePassword, KeySalt = @KeySalt, KeyIterations = @KeyIterations,
    WrappedKey = @WrappedKey, CreatedAt = @CreatedAt, LastLoginAt = @LastLoginAt, WindowsAccount = @WindowsAccount,
    Email = @Email, Phone = @Phone, PositionId = @PositionId, NotifyJson = @NotifyJson,
    RequireConnectCode = @RequireConnectCode, ConnectCodeMinutes = @ConnectCodeMinutes, Bio = @Bio, RequireTotp = @RequireTotp,
    RequireSecurityKey = @RequireSecurityKey, AllowClientNetwork = @AllowClientNetwork, AllowCalls = @AllowCalls
WHERE Id = @Id", user);
        // Zero affected rows means no user with this Id exists yet, so the same object is inserted
        // instead.
        if (aktualizacja == 0)
        {
            connection.Execute(
                "INSERT INTO RcmUsers (Id, Login, DisplayName, Role, IsActive, MustChangePassword, KeySalt, KeyIterations, WrappedKey, CreatedAt, LastLoginAt, WindowsAccount, Email, Phone, PositionId, NotifyJson, RequireConnectCode, ConnectCodeMinutes, Bio, RequireTotp, RequireSecurityKey, AllowClientNetwork, AllowCalls) VALUES (@Id, @Login, @DisplayName, @Role, @IsActive, @MustChangePassword, @KeySalt, @KeyIterations, @WrappedKey, @CreatedAt, @LastLoginAt, @WindowsAccount, @Email, @Phone, @PositionId, @NotifyJson, @RequireConnectCode, @ConnectCodeMinutes, @Bio, @RequireTotp, @RequireSecurityKey, @AllowClientNetwork, @AllowCalls)",
                user);
        }
    }

    public void SetUserLanguage(string userId, string language)
    {
        using var connection = Open();
        // The language code passes through L.Normalize before it is stored.
        connection.Execute("UPDATE RcmUsers SET Language = @language WHERE Id = @userId", new { userId, language = L.Normalize(language) });
    }

    public void SetUserLastSeen(string userId, string at)
    {
        using var connection = Open();
        connection.Execute("UPDATE RcmUsers SET LastSeenAt = @at WHERE Id = @userId", new { userId, at });
    }

    // ---- konto domenowe Entra (v6.0.1) ----
    public AppUser? FindUserByEntraId(string objectId)
    {
        // A blank object id returns null at once rather than matching rows whose EntraObjectId is
        // empty.
        if (string.IsNullOrWhiteSpace(objectId)) return null;
        using var connection = Open();
        // SetUserEntra stores object ids trimmed and lower-cased, so the lookup normalizes the
        // same way to match regardless of the input's case.
        return connection.QueryFirstOrDefault<AppUser>("SELECT Id, Login, DisplayName, Role, IsActive, MustChangePassword, KeySalt, KeyIterations, WrappedKey, CreatedAt, LastLoginAt, WindowsAccount, Email, Phone, PositionId, NotifyJson, RequireConnectCode, ConnectCodeMinutes, Bio, RequireTotp, Language, RequireSecurityKey, AllowClientNetwork, AllowCalls, LastSeenAt, AuthSource, EntraObjectId, EntraUpn, BreakGlass, EntraDisabled FROM RcmUsers WHERE EntraObjectId = @objectId", new { objectId = objectId.Trim().ToLowerInvariant() });
    }

    public void SetUserEntra(string userId, UserAuthSource source, string? objectId, string? upn, bool entraDisabled)
    {
        using var connection = Open();
        // AuthSource is stored as the enum's integer value. Blank object ids and UPNs are stored
        // as NULL rather than empty text. A UPN is trimmed and cut to at most 256 characters.
        connection.Execute("UPDATE RcmUsers SET AuthSource = @source, EntraObjectId = @objectId, EntraUpn = @upn, EntraDisabled = @entraDisabled WHERE Id = @userId", new
        {
            userId, source = (int)source,
            objectId = string.IsNullOrWhiteSpace(objectId) ? null : objectId.Trim().ToLowerInvariant(),
            upn = string.IsNullOrWhiteSpace(upn) ? null : upn.Trim()[..Math.Min(upn.Trim().Length, 256)],
            entraDisabled
        });
    }

    public void SetUserBreakGlass(string userId, bool breakGlass)
    {
        using var connection = Open();
        connection.Execute("UPDATE RcmUsers SET BreakGlass = @breakGlass WHERE Id = @userId", new { userId, breakGlass });
    }

    // ---- grupy: członkowie (w tym synchronizowani z Entra) ----
    public List<(string GroupId, string UserId)> GetEntraGroupUsers()
    {
        using var connection = Open();
        // This lists only the memberships recorded as coming from Entra synchronization. Manual
        // memberships live only in RcmGroupUsers.
        return connection.Query<(string GroupId, string UserId)>("SELECT GroupId, UserId FROM RcmEntraGroupUsers").ToList();
    }

    public void AddGroupUser(string groupId, string userId, bool bySync)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // Deleting before inserting keeps one membership row per pair, even when the user is added
        // again.
        connection.Execute("DELETE FROM RcmGroupUsers WHERE GroupId = @groupId AND UserId = @userId", new { groupId, userId }, transaction);
        connection.Execute("INSERT INTO RcmGroupUsers (GroupId, UserId) VALUES (@groupId, @userId)", new { groupId, userId }, transaction);
        // The sync marker is always cleared and then written back only when bySync is true. A
        // manual add of a synced member therefore turns it into a manual membership.
        connection.Execute("DELETE FROM RcmEntraGroupUsers WHERE GroupId = @groupId AND UserId = @userId", new { groupId, userId }, transaction);
        if (bySync)
        {
            connection.Execute("INSERT INTO RcmEntraGroupUsers (GroupId, UserId) VALUES (@groupId, @userId)", new { groupId, userId }, transaction);
        }
        transaction.Commit();
    }

    public void RemoveGroupUser(string groupId, string userId)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // Both the membership and any sync marker are removed together, so no marker is left
        // without a membership.
        connection.Execute("DELETE FROM RcmGroupUsers WHERE GroupId = @groupId AND UserId = @userId", new { groupId, userId }, transaction);
        connection.Execute("DELETE FROM RcmEntraGroupUsers WHERE GroupId = @groupId AND UserId = @userId", new { groupId, userId }, transaction);
        transaction.Commit();
    }

    public List<string> GetUserGroupIds(string userId)
    {
        using var connection = Open();
        // All groups are returned, whether the membership was added by sync or by hand.
        return connection.Query<string>("SELECT GroupId FROM RcmGroupUsers WHERE UserId = @userId", new { userId }).ToList();
    }

    // ---- wiadomości wewnętrzne (v5.1.12) ----
    public void AddMessage(UserMessage message)
        => AddMessage(message, null, null);

    /// Zapisuje wiadomość razem z opcjonalnym załącznikiem-obrazem (obie tabele w jednej transakcji).
    public void AddMessage(UserMessage message, MessageImage? image, MessageImageUpload? upload)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // The message row is inserted first, within the same transaction as its image, so an image
        // never exists without its message.
        connection.Execute(
            "INSERT INTO RcmMessages (Id, FromUserId, ToUserId, Body, SentAt, ReadAt, Reactions) VALUES (@Id, @FromUserId, @ToUserId, @Body, @SentAt, @ReadAt, @Reactions)",
            message, transaction);
        // An image is stored only when both the metadata and the uploaded bytes are given. Either
        // one alone is ignored.
        if (image is not null && upload is not null)
        {
            connection.Execute(
                "INSERT INTO RcmMessageImages (Id, MessageId, ContentType, Size, Width, Height, FileName, Data, Thumb, CreatedAt) VALUES (@Id, @messageId, @ContentType, @Size, @Width, @Height, @FileName, @data, @thumb, @at)",
                new { image.Id, messageId = message.Id, image.ContentType, image.Size, image.Width, image.Height, image.FileName, data = upload.Data, thumb = upload.Thumb, at = message.SentAt }, transaction);
            // The caller's message object gets the image metadata, so it can be returned without
            // reloading.
            message.Image = image;
        }
        transaction.Commit();
    }

    /// Dołącza załączniki (bez bajtów) do wierszy wiadomości — zapytania paczkami po 500 wiadomości.
    private void AttachImages(System.Data.Common.DbConnection connection, List<UserMessage> messages)
    {
        // No messages means no query.
        if (messages.Count == 0) return;
        // Messages are indexed by Id to attach each result row. Duplicate Ids in the list would
        // make ToDictionary throw.
        var byId = messages.ToDictionary(m => m.Id);
        // Ids are queried in batches of 500 to keep each IN list bounded. For example, 1200
        // messages take three queries of 500, 500 and 200 ids.
        foreach (var chunk in byId.Keys.Chunk(500))
        {
            // Only metadata columns are selected. The Data and Thumb bytes are loaded separately
            // through GetMessageImage.
            var rows = connection.Query<(string Id, string MessageId, string? ContentType, long Size, int Width, int Height, string? FileName)>(
                "SELECT Id, MessageId, ContentType, Size, Width, Height, FileName FROM RcmMessageImages WHERE " + InList("MessageId", "ids"),
                new { ids = chunk });
            foreach (var row in rows)
            {
                // If one message has several image rows, the last one read is the one that stays
                // attached.
                if (byId.TryGetValue(row.MessageId, out var message))
                {
                    message.Image = new MessageImage(row.Id, row.ContentType, row.Size, row.Width, row.Height, row.FileName);
                }
            }
        }
    }

    public MessageImageData? GetMessageImage(string userId, string imageId, bool thumb)
    {
        using var connection = Open();
        // The join lets only the sender or recipient read the image, and only while their own side
        // is not purged. Trashed but unpurged messages still serve their images.
        var row = connection.QueryFirstOrDefault<(string? ContentType, byte[]? Data, byte[]? Thumb)>(
            "SELECT i.ContentType, i.Data, i.Thumb FROM RcmMessageImages i JOIN RcmMessages m ON m.Id = i.MessageId WHERE i.Id = @imageId AND ((m.FromUserId = @userId AND m.FromPurgedAt IS NULL) OR (m.ToUserId = @userId AND m.ToPurgedAt IS NULL))",
            new { userId, imageId });
        // When no row matches, QueryFirstOrDefault on a value tuple returns the default tuple, so
        // a null Data covers both a missing row and missing bytes.
        if (row.Data is null) return null;
        // A thumbnail is served only if one was asked for and it is non-empty. Its type is
        // detected from the thumbnail bytes and falls back to the stored type. Otherwise the full
        // image is returned with the stored content type.
        return thumb && row.Thumb is { Length: > 0 }
            ? new MessageImageData(imageId, MessageImage.Detect(row.Thumb) ?? row.ContentType, row.Thumb)
            : new MessageImageData(imageId, row.ContentType, row.Data);
    }

    /// Ustawia (lub przy braku emoji usuwa) reakcję jednego użytkownika.
    public UserMessage? SetMessageReaction(string userId, string messageId, string? emoji)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        var message = connection.QueryFirstOrDefault<UserMessage>(
            "SELECT Id, FromUserId, ToUserId, Body, SentAt, ReadAt, Reactions FROM RcmMessages WHERE Id = @messageId AND ((FromUserId = @userId AND FromDeletedAt IS NULL) OR (ToUserId = @userId AND ToDeletedAt IS NULL))",
            new { userId, messageId }, transaction);
        // A message the user cannot see, or has trashed on their side, returns null and leaves the
        // transaction uncommitted.
        if (message is null) return null;
        Dictionary<string, string> reactions;
        try
        {
            // Reactions are a JSON map from user id to emoji, so each user holds at most one
            // reaction per message.
            reactions = string.IsNullOrEmpty(message.Reactions)
                ? new Dictionary<string, string>()
                : JsonSerializer.Deserialize<Dictionary<string, string>>(message.Reactions) ?? new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            // Unreadable JSON is treated as no reactions, so this write replaces it with just the
            // current user's reaction.
            reactions = new Dictionary<string, string>();
        }
        // A null emoji removes the user's reaction. Any other value adds it or replaces the
        // earlier one.
        if (emoji is null) reactions.Remove(userId);
        else reactions[userId] = emoji;
        // An empty map is stored as NULL rather than "{}", so messages without reactions look the
        // same whether or not they ever had one.
        message.Reactions = reactions.Count == 0 ? null : JsonSerializer.Serialize(reactions);
        connection.Execute("UPDATE RcmMessages SET Reactions = @Reactions WHERE Id = @Id", message, transaction);
        transaction.Commit();
        return message;
    }

    public List<UserMessage> GetMessages(string userId, string otherId, string? before, int limit)
    {
        using var connection = Open();
        // This is one conversation seen from userId's side. A message is included only if that
        // side has not trashed it.
        var messages = connection.Query<UserMessage>(
            "SELECT Id, FromUserId, ToUserId, Body, SentAt, ReadAt, Reactions FROM RcmMessages " +
            "WHERE ((FromUserId = @userId AND ToUserId = @otherId AND FromDeletedAt IS NULL) OR (FromUserId = @otherId AND ToUserId = @userId AND ToDeletedAt IS NULL))" +
            (before is null ? " " : " AND SentAt < @before ") +
            "ORDER BY SentAt DESC",
            new { userId, otherId, before }, buffered: false).Take(limit).ToList();
        // The page is fetched newest first but returned oldest first for display.
        messages.Reverse();
        AttachImages(connection, messages);
        return messages;
    }

    /// <summary>
    /// Only unread messages sent by otherId to userId are marked. The return value is how many were
    /// marked.
    /// </summary>
    public int MarkMessagesRead(string userId, string otherId)
        => Execute(
            "UPDATE RcmMessages SET ReadAt = @at WHERE ToUserId = @userId AND FromUserId = @otherId AND ReadAt IS NULL AND ToDeletedAt IS NULL",
            new { userId, otherId, at = DateTime.UtcNow.ToString("o") });

    public List<UserMessage> GetRecentMessages(string userId, int limit)
    {
        using var connection = Open();
        // This spans all conversations, newest first, with no image metadata attached.
        return connection.Query<UserMessage>(
            "SELECT Id, FromUserId, ToUserId, Body, SentAt, ReadAt, Reactions FROM RcmMessages WHERE ((FromUserId = @userId AND FromDeletedAt IS NULL) OR (ToUserId = @userId AND ToDeletedAt IS NULL)) ORDER BY SentAt DESC",
            new { userId }, buffered: false).Take(limit).ToList();
    }

    public List<UserMessage> GetUnreadMessages(string userId)
    {
        using var connection = Open();
        // This has no limit and skips messages the recipient has trashed.
        return connection.Query<UserMessage>(
            "SELECT Id, FromUserId, ToUserId, Body, SentAt, ReadAt, Reactions FROM RcmMessages WHERE ToUserId = @userId AND ReadAt IS NULL AND ToDeletedAt IS NULL ORDER BY SentAt DESC",
            new { userId }).ToList();
    }

    public List<UserMessage> GetTrashedMessages(string userId, int limit)
    {
        using var connection = Open();
        // DeletedAt is taken from the caller's own side, and purged messages are excluded.
        return connection.Query<UserMessage>(
            "SELECT Id, FromUserId, ToUserId, Body, SentAt, ReadAt, Reactions, CASE WHEN FromUserId = @userId THEN FromDeletedAt ELSE ToDeletedAt END AS DeletedAt FROM RcmMessages WHERE ((FromUserId = @userId AND FromDeletedAt IS NOT NULL AND FromPurgedAt IS NULL) OR (ToUserId = @userId AND ToDeletedAt IS NOT NULL AND ToPurgedAt IS NULL)) ORDER BY SentAt DESC",
            new { userId }, buffered: false).Take(limit).ToList();
    }

    /// <summary>
    /// An empty selection returns 0 without touching the database. Only messages not yet trashed on
    /// the caller's side are matched.
    /// </summary>
    public int TrashMessages(string userId, IReadOnlyCollection<string> ids)
        => ids.Count == 0 ? 0 : SetMessageSide(userId, "DeletedAt", "@at", "{0}DeletedAt IS NULL", ids);

    /// <summary>
    /// This trashes every message with otherId on the caller's side, using the partner id instead
    /// of an id list.
    /// </summary>
    public int TrashConversation(string userId, string otherId)
        => SetMessageSide(userId, "DeletedAt", "@at", "{0}DeletedAt IS NULL", otherId: otherId);

    /// <summary>
    /// Restoring applies only to messages that are trashed but not yet purged. Purged messages stay
    /// purged.
    /// </summary>
    public int RestoreMessages(string userId, IReadOnlyCollection<string> ids)
        => ids.Count == 0 ? 0 : SetMessageSide(userId, "DeletedAt", "NULL", "{0}DeletedAt IS NOT NULL AND {0}PurgedAt IS NULL", ids);

    public int PurgeMessages(string userId, IReadOnlyCollection<string>? ids)
    {
        // An empty list means nothing was chosen and returns 0. A null list is passed on to
        // SetMessageSide as is.
        if (ids is not null && ids.Count == 0) return 0;
        // Only messages already in the caller's trash can be purged.
        var affected = SetMessageSide(userId, "PurgedAt", "@at", "{0}DeletedAt IS NOT NULL AND {0}PurgedAt IS NULL", ids);
        if (affected > 0)
        {
            // Images are deleted first, because their subquery finds fully purged messages that
            // the next statement removes. This cleanup sweeps every fully purged message, not only
            // this user's.
            Execute("DELETE FROM RcmMessageImages WHERE MessageId IN (SELECT Id FROM RcmMessages WHERE FromPurgedAt IS NOT NULL AND ToPurgedAt IS NOT NULL)", new { });
            // A message row is physically deleted only after both sender and recipient have purged
            // it.
            Execute("DELETE FROM RcmMessages WHERE FromPurgedAt IS NOT NULL AND ToPurgedAt IS NOT NULL", new { });
        }
        return affected;
    }
}
