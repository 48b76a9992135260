/*
 * Abstract base for database-backed connection stores: subclasses supply the connection factory,
 * schema scripts and engine-specific SQL, and this part holds the shared queries. Audit rows form
 * a hash chain, where each insert reads the previous row's Hash and stores a new hash linked to
 * it; readers then page rows by Id, and anchors and a saved chain base record checkpoints.
 * Recording segments are chained the same way per session by Seq, and the bytes are optionally
 * encrypted through RecordingCipher. Most public methods open their own connection with Open() and
 * dispose it when the call ends. Calendar helpers load and replace meeting participants kept in a
 * separate table.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using Dapper;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

/// <summary>
/// Ortak <see cref="IConnectionStore"/> davranışı.
/// Motora özel olan şemalar ve SQL parçaları alt sınıflara bırakıldı.
/// </summary>
public abstract partial class DbConnectionStore : IConnectionStore
{
    /// <summary>
    /// Settings key holding the chain base as "lastId|hash"; RememberAuditChainBase writes it and
    /// GetAuditChainBase parses it, so "41|ab" becomes (41, "ab").
    /// </summary>
    private const string ChainBaseKey = "audit.chain.base";
    private const string SiemKeyColumns = "Id, Name, Prefix, KeyHash, CreatedAt, CreatedBy, LastUsedAt, RevokedAt, RevokedBy";

    /// <summary>
    /// When null, PrepareSegment stores segments as plain bytes with Encrypted false. Reading an
    /// encrypted file while this is null makes ReadSegment throw.
    /// </summary>
    public IRecordingCipher? RecordingCipher { get; set; }

    public abstract string Description { get; }
    public abstract string ProfileKey { get; }
    public abstract bool IsShared { get; }

    protected abstract DbConnection CreateConnection();
    protected abstract IEnumerable<string> SchemaScripts { get; }
    protected abstract string UpsertMetaSql { get; }
    protected abstract string AuditQuerySql { get; }
    protected abstract string AuditFilteredSql { get; }
    /// <summary>Sonradan eklenen sütunlar: (tablo, sütun, SQL türü). Motor bunu programlı uygular.</summary>
    protected abstract IEnumerable<(string Table, string Column, string Definition)> AddedColumns { get; }
    protected abstract bool ColumnExists(DbConnection connection, string table, string column);

    /// <summary>
    /// Null by default, and InsertChainedAudit's null check then skips the database-side lock,
    /// leaving only the in-process lock; the null-forgiving operator only silences the nullability
    /// warning.
    /// </summary>
    protected virtual string AuditChainLockSql => null!;
    protected virtual string AuditChainPageSql =>
        "SELECT Id, At, UserLogin, Action, NodeId, Details, Hash FROM RcmAudit WHERE Id > @after ORDER BY Id LIMIT @limit";

    /// <summary>Önceki zincir kaydının hash'ini okuyup yeni satırı bu hash'e
    /// bağlar. Profil başına süreç-içi kilit alınır; motor tanımlıyorsa
    /// <see cref="AuditChainLockSql"/> ile veritabanı tarafında da kilitlenir.</summary>
    private void InsertChainedAudit(DbConnection connection, string at, string userLogin, string action, string nodeId, string details)
    {
        // Without this lock, two threads in this process could read the same previous hash and
        // insert two rows chained to one predecessor. The lock object is shared per ProfileKey,
        // not per store instance.
        lock (ChainLocks.GetOrAdd(ProfileKey, _ => new object()))
        {
            // Reading the previous hash and the insert share one transaction, so a database lock
            // taken by AuditChainLockSql holds until Commit.
            using var transaction = connection.BeginTransaction();
            var lockSql = AuditChainLockSql;
            // Runs before the previous hash is read, so a writer in another process must wait for
            // this commit before reading its own predecessor.
            if (lockSql != null) connection.Execute(lockSql, transaction: transaction);
            // Zincirin son kaydının hash'i.
            var previous = connection.QueryFirstOrDefault<string>(
                "SELECT Hash FROM RcmAudit WHERE Id = (SELECT MAX(Id) FROM RcmAudit)",
                transaction: transaction);
            // On an empty table, previous is null and is passed to Entry as the seed for the first
            // row.
            var hash = AuditChain.Entry(
                previous, at, userLogin, action, nodeId, details);
            connection.Execute(
                "INSERT INTO RcmAudit (At, UserLogin, Action, NodeId, Details, Hash) " +
                "VALUES (@at, @userLogin, @action, @nodeId, @details, @hash)",
                new { at, userLogin, action, nodeId, details, hash },
                transaction);
            // If anything throws before this point, disposing the uncommitted transaction discards
            // the insert, so no unchained row is left behind.
            transaction.Commit();
        }
    }

    /// <summary>Doğrulama için kimlik sırasına göre sayfalanmış denetim kayıtları.</summary>
    public List<AuditChainRow> GetAuditPage(long after, int limit)
    {
        using var connection = Open();
        // The limit is clamped, so 0 or a negative value asks for 1 row and 50000 asks for 10000.
        return connection.Query<AuditChainRow>(AuditChainPageSql,
            new { after, limit = Math.Clamp(limit, 1, 10000) }).AsList();
    }

    /// <summary>En büyük denetim kimliği; kayıt yoksa 0.</summary>
    public long GetAuditMaxId()
    {
        using var connection = Open();
        // MAX over an empty table yields NULL, which maps to null and then to 0.
        return connection.ExecuteScalar<long?>("SELECT MAX(Id) FROM RcmAudit") ?? 0;
    }

    /// <summary>Verilen zamandan önce yazılan son denetim kaydı.</summary>
    public AuditChainRow? GetLastAuditBefore(string beforeUtc)
    {
        using var connection = Open();
        // Picks the highest Id among rows whose At is below the bound, compared as stored values.
        // That row is not necessarily the one with the latest At.
        var id = connection.ExecuteScalar<long?>("SELECT MAX(Id) FROM RcmAudit WHERE At < @beforeUtc", new { beforeUtc });
        // The second query runs only when such an earlier row exists.
        return id == null ? null : connection.QueryFirstOrDefault<AuditChainRow>(
            "SELECT Id, At, UserLogin, Action, NodeId, Details, Hash FROM RcmAudit WHERE Id = @id", new { id });
    }

    /// <summary>
    /// Returns null when no row has that Id.
    /// </summary>
    public AuditChainRow? GetAuditRow(long id)
    {
        using var connection = Open();
        return connection.QueryFirstOrDefault<AuditChainRow>(
            "SELECT Id, At, UserLogin, Action, NodeId, Details, Hash FROM RcmAudit WHERE Id = @id", new { id });
    }

    /// <summary>Verilen zamandan önceki son kaydın kimliğini ve hash'ini
    /// zincir tabanı olarak ayarlara yazar.</summary>
    private void RememberAuditChainBase(DbConnection connection, string beforeUtc)
    {
        // Uses the same rule as GetLastAuditBefore: the highest Id among rows with At below the
        // bound.
        var last = connection.ExecuteScalar<long?>(
            "SELECT MAX(Id) FROM RcmAudit WHERE At < @beforeUtc", new { beforeUtc });
        // With no earlier row, nothing is written and any previously saved base stays in place.
        if (last == null) return;
        var hash = connection.ExecuteScalar<string>(
            "SELECT Hash FROM RcmAudit WHERE Id = @id", new { id = last });
        // A null Hash on that row also leaves the setting unchanged.
        if (hash != null)
            connection.Execute(UpsertMetaSql, new { key = ChainBaseKey, value = $"{last}|{hash}" });
    }

    /// <summary>Kaydedilmiş zincir tabanı (son kimlik, hash); yoksa null.</summary>
    public (long LastId, string Hash)? GetAuditChainBase()
    {
        var parts = GetSetting(ChainBaseKey)?.Split('|');
        // A missing setting, a value with extra '|' parts or a non-numeric id all return null. For
        // example, "7|x|y" splits into 3 parts and is rejected.
        return parts is { Length: 2 } && long.TryParse(parts[0], out var last) ? (last, parts[1]) : null;
    }

    public long GetAuditMinId()
    {
        using var connection = Open();
        // Returns 0 for an empty table, matching GetAuditMaxId.
        return connection.ExecuteScalar<long?>("SELECT MIN(Id) FROM RcmAudit") ?? 0;
    }

    /// <summary>Gün sırasına göre denetim çapaları.</summary>
    public List<AuditAnchorRow> GetAuditAnchors()
    {
        using var connection = Open();
        // Sorting happens in memory with ordinal string order on Day, which is chronological only
        // for zero-padded day strings.
        return connection.Query<AuditAnchorRow>(
            "SELECT Day, LastId, Hash, EntryCount, CreatedAt, Signature, KeyId FROM RcmAuditAnchors")
            .OrderBy(a => a.Day, StringComparer.Ordinal).ToList();
    }

    /// <summary>Aynı gün için çapa zaten varsa eklemez ve false döner.</summary>
    public bool AddAuditAnchor(AuditAnchorRow row)
    {
        using var connection = Open();
        // Dapper binds @Day from row.Day. Any existing row for that day makes the method return
        // false without changing it.
        if (connection.ExecuteScalar<int>("SELECT COUNT(*) FROM RcmAuditAnchors WHERE Day = @Day", row) > 0)
            return false;
        connection.Execute(
            "INSERT INTO RcmAuditAnchors (Day, LastId, Hash, EntryCount, CreatedAt, Signature, KeyId) " +
            "VALUES (@Day, @LastId, @Hash, @EntryCount, @CreatedAt, @Signature, @KeyId)", row);
        return true;
    }

    public long CountAuditUpTo(long id)
    {
        using var connection = Open();
        // Counts rows, not Id values, so gaps lower the result. With Ids 1, 2 and 5,
        // CountAuditUpTo(5) returns 3.
        return connection.ExecuteScalar<long>("SELECT COUNT(*) FROM RcmAudit WHERE Id <= @id", new { id });
    }

    public List<SiemKeyRow> GetSiemKeyRows()
    {
        using var connection = Open();
        // Rows are ordered by CreatedAt in memory using ordinal string comparison.
        return connection.Query<SiemKeyRow>(
            "SELECT Id, Name, Prefix, KeyHash, CreatedAt, CreatedBy, LastUsedAt, RevokedAt, RevokedBy " +
            "FROM RcmSiemKeys").OrderBy(k => k.CreatedAt, StringComparer.Ordinal).ToList();
    }

    public SiemKeyRow? FindSiemKeyByHash(string keyHash)
    {
        using var connection = Open();
        // Revoked keys are returned too, because RevokedAt is not filtered, so callers must check
        // it themselves.
        return connection.QueryFirstOrDefault<SiemKeyRow>(
            "SELECT Id, Name, Prefix, KeyHash, CreatedAt, CreatedBy, LastUsedAt, RevokedAt, RevokedBy " +
            "FROM RcmSiemKeys WHERE KeyHash = @keyHash", new { keyHash });
    }

    public void AddSiemKeyRow(SiemKeyRow row)
    {
        using var connection = Open();
        connection.Execute(
            "INSERT INTO RcmSiemKeys (Id, Name, Prefix, KeyHash, CreatedAt, CreatedBy, LastUsedAt, RevokedAt, RevokedBy) " +
            "VALUES (@Id, @Name, @Prefix, @KeyHash, @CreatedAt, @CreatedBy, @LastUsedAt, @RevokedAt, @RevokedBy)", row);
    }

    /// <summary>
    /// Returns true only for an existing, not yet revoked key. A second revoke returns false and
    /// keeps the first RevokedAt and RevokedBy.
    /// </summary>
    public bool RevokeSiemKeyRow(string id, string at, string by)
    {
        using var connection = Open();
        return connection.Execute(
            "UPDATE RcmSiemKeys SET RevokedAt = @at, RevokedBy = @by WHERE Id = @id AND RevokedAt IS NULL",
            new { id, at, by }) > 0;
    }

    public void TouchSiemKeyRow(string id, string at)
    {
        using var connection = Open();
        // Updates the row whether or not it is revoked. An unknown id changes nothing and raises
        // no error.
        connection.Execute("UPDATE RcmSiemKeys SET LastUsedAt = @at WHERE Id = @id", new { id, at });
    }

    public List<RecordingHashRow> GetRecordingHashes(string sessionId)
    {
        using var connection = Open();
        // Ordering by Seq returns the segments in chain order, so each row's predecessor is the
        // one before it.
        return connection.Query<RecordingHashRow>(
            "SELECT Seq, At, Size, Hash, Enc FROM RcmRecordings WHERE SessionId = @sessionId ORDER BY Seq",
            new { sessionId }).AsList();
    }

    // Önceki segmentin hash'i zincir tohumu sayılır.
    private static string? PreviousSegmentHash(DbConnection connection, string sessionId, int seq) =>
        connection.QueryFirstOrDefault<string>(
            "SELECT Hash FROM RcmRecordings WHERE SessionId = @sessionId AND Seq = @previous",
            new { sessionId, previous = seq - 1 });

    /// <summary>
    /// The hash covers the plaintext content and length, so it stays the same whether or not the
    /// stored bytes are encrypted. Seq n is seeded with the stored Hash of seq n-1; when that row
    /// is missing, such as for the first segment, the seed is null.
    /// </summary>
    private (byte[] OnDisk, string Hash, bool Encrypted) PrepareSegment(
        DbConnection connection, string sessionId, int seq, byte[] plain)
    {
        var hash = AuditChain.Segment(
            PreviousSegmentHash(connection, sessionId, seq), sessionId, seq,
            AuditChain.Content(plain), plain.Length);
        // Read once into a local, so the null check and the Encrypt call use the same cipher
        // instance.
        var cipher = RecordingCipher;
        return cipher == null
            ? (plain, hash, false)
            : (cipher.Encrypt(plain, RecordingCipherFormat.Context(sessionId, seq)), hash, true);
    }

    private byte[] ReadSegment(string sessionId, int seq, string path)
    {
        // Loads the whole file into memory before checking its format.
        var raw = File.ReadAllBytes(path);
        // The decision comes from the bytes themselves, so a plain file is returned as is even
        // when a cipher is configured.
        if (!RecordingCipherFormat.IsEncrypted(raw)) return raw; // geriye dönük açık segment
        // An encrypted segment cannot be read without a key, so this throws with a localized
        // message instead of returning ciphertext.
        var cipher = RecordingCipher
            ?? throw new InvalidOperationException(L.T("audit62.recording.noKey"));
        return cipher.Decrypt(raw, RecordingCipherFormat.Context(sessionId, seq));
    }

    public string? RecordingSegmentFile(string sessionId, int seq)
    {
        var file = SegmentPath(sessionId, seq);
        // Returns the path only if the file exists, so null means the segment is absent on disk.
        return File.Exists(file) ? file : null;
    }

    /// <summary>
    /// Uses the caller's path instead of SegmentPath, but still decrypts with the given session and
    /// seq as context.
    /// </summary>
    public byte[] ReadRecordingSegmentForVerify(string sessionId, int seq, string path) =>
        ReadSegment(sessionId, seq, path);

    /// <summary>
    /// Builds the path only and does not check that the manifest exists.
    /// </summary>
    public string RecordingManifestPath(string sessionId) =>
        Path.Combine(RecordingsRoot, SafeSessionId(sessionId), "manifest.json");

    // ------------------------------------------------------------------
    // Takvim
    // ------------------------------------------------------------------
    private const string CalendarColumns =
        "Id, Kind, Name, Color, OwnerUserId, Everyone, GroupIdsJson, SortOrder, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy";
    private const string CalendarEventColumns =
        "Id, CalendarId, Title, Description, StartLocal, EndLocal, AllDay, TimeZone, Recurrence, ExDates, NodeId, Reminders, LeadUserId, StartUtc, RangeEndUtc, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version, Meeting";
    /// <summary>Evrensel zamanla kıyaslanan sabit genişlikli metin biçimi.</summary>
    private const string CalendarUtcFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

    private const string ChatColumns = "Id, Name, Description, OwnerUserId, CreatedAt, CreatedBy, UpdatedAt";
    private const string ChatMemberColumns = "ChatId, UserId, Role, JoinedAt, LastReadAt, AddedBy";
    /// <summary>
    /// ChatId is also selected as ToUserId so that rows bind to a ToUserId property.
    /// </summary>
    private const string ChatMessageSelect =
        "SELECT m.Id, m.ChatId, m.ChatId AS ToUserId, m.FromUserId, m.Body, m.SentAt, m.Kind, m.Reactions FROM RcmChatMessages m";
    /// <summary>
    /// A member sees only messages sent at or after their JoinedAt, so history before joining stays
    /// hidden.
    /// </summary>
    private const string ChatMember =
        "EXISTS (SELECT 1 FROM RcmChatMembers mb WHERE mb.ChatId = m.ChatId AND mb.UserId = @userId AND m.SentAt >= mb.JoinedAt)";
    /// <summary>
    /// Adds to the membership rule: any RcmChatMessageStates row for this user and message hides
    /// the message.
    /// </summary>
    private const string ChatMessageVisible =
        "EXISTS (SELECT 1 FROM RcmChatMembers mb WHERE mb.ChatId = m.ChatId AND mb.UserId = @userId AND m.SentAt >= mb.JoinedAt) AND NOT EXISTS (SELECT 1 FROM RcmChatMessageStates s WHERE s.MessageId = m.Id AND s.UserId = @userId)";
    /// <summary>
    /// NodeColumns and NodeValues pair up by position, so any column added to one must be added to
    /// the other in the same place.
    /// </summary>
    protected const string NodeColumns =
        "Id, ParentId, Kind, Name, SortOrder, Host, Port, Username, Domain, PasswordEnc, InheritCredentials, SettingsJson, Notes, ClientJson, Version, ModifiedAt, ModifiedBy";
    protected const string NodeValues =
        "@Id, @ParentId, @Kind, @Name, @SortOrder, @Host, @Port, @Username, @Domain, @PasswordEnc, @InheritCredentials, @SettingsJson, @Notes, @ClientJson, @Version, @ModifiedAt, @ModifiedBy";
    private const string ItemColumns =
        "Id, ClientId, Category, Title, Login, SecretEnc, Address, Phone, Email, ValidUntil, Description, SortOrder, Version, ModifiedAt, ModifiedBy";
    private const string ItemValues =
        "@Id, @ClientId, @Category, @Title, @Login, @SecretEnc, @Address, @Phone, @Email, @ValidUntil, @Description, @SortOrder, @Version, @ModifiedAt, @ModifiedBy";
    private const string CredentialColumns =
        "Id, ClientId, Name, Username, Domain, PasswordEnc, Description, Version, ModifiedAt, ModifiedBy";
    private const string CredentialValues =
        "@Id, @ClientId, @Name, @Username, @Domain, @PasswordEnc, @Description, @Version, @ModifiedAt, @ModifiedBy";
    private const string HistoryColumns =
        "Id, EntityType, EntityId, ClientId, Action, ChangedAt, ChangedBy, Summary, Title, DataJson";
    private const string UserColumns =
        "Id, Login, DisplayName, Role, IsActive, MustChangePassword, KeySalt, KeyIterations, WrappedKey, CreatedAt, LastLoginAt, WindowsAccount, Email, Phone, PositionId, NotifyJson, RequireConnectCode, ConnectCodeMinutes, Bio, RequireTotp, Language, RequireSecurityKey, AllowClientNetwork, AllowCalls, LastSeenAt, AuthSource, EntraObjectId, EntraUpn, BreakGlass, EntraDisabled";
    private const string UserSaveColumns =
        "Id, Login, DisplayName, Role, IsActive, MustChangePassword, KeySalt, KeyIterations, WrappedKey, CreatedAt, LastLoginAt, WindowsAccount, Email, Phone, PositionId, NotifyJson, RequireConnectCode, ConnectCodeMinutes, Bio, RequireTotp, RequireSecurityKey, AllowClientNetwork, AllowCalls";
    private const string MetaSalt = "crypto.salt";
    private const string MetaIterations = "crypto.iterations";
    private const string MetaWrappedKey = "crypto.wrappedKey";
    public const int MaxWorkNoteLength = 8000;
    private static long _nodesVersion;
    private const string SessionColumns =
        "Id, NodeId, ClientId, NodeName, ClientName, Host, UserLogin, UserName, RdpUser, Machine, Mode, StartedAt, LastSeen, EndedAt, Reason, WorkNote";
    private const string SegmentColumns = "SessionId, Seq, At, DurationMs, Width, Height, Fps, Size";
    private const string SecurityKeyColumns =
        "Id, UserId, CredentialId, CredentialHash, PublicKey, SignCount, Aaguid, Name, CreatedAt, LastUsedAt";
    private const string CallLogColumns = "Id, CallId, FromUserId, ParticipantIdsJson, StartedAt, DurationSeconds, Missed";
    private const string FeedbackColumns =
        "Id, Kind, Status, Title, Description, CreatedAt, CreatedBy, CreatedByName, AppVersion, Machine, SystemInfo, UpdatedAt, UpdatedBy";
    private const string FeedbackCounts =
        "(SELECT COUNT(*) FROM RcmFeedbackFiles f WHERE f.FeedbackId = r.Id) AS FileCount, (SELECT COUNT(*) FROM RcmFeedbackComments c WHERE c.FeedbackId = r.Id) AS CommentCount";
    private const string MessageColumns = "Id, FromUserId, ToUserId, Body, SentAt, ReadAt, Reactions";
    /// <summary>
    /// Each side is judged alone: a message the sender deleted still shows to the recipient, and
    /// the reverse.
    /// </summary>
    private const string MessageVisible =
        "((FromUserId = @userId AND FromDeletedAt IS NULL) OR (ToUserId = @userId AND ToDeletedAt IS NULL))";
    /// <summary>
    /// A message is in a user's trash when their own side is deleted but not yet purged.
    /// </summary>
    private const string MessageInTrash =
        "((FromUserId = @userId AND FromDeletedAt IS NOT NULL AND FromPurgedAt IS NULL) OR (ToUserId = @userId AND ToDeletedAt IS NOT NULL AND ToPurgedAt IS NULL))";
    private const string PushColumns = "Id, UserId, Endpoint, P256dh, Auth, Kinds, Device, CreatedAt, LastUsedAt";
    private const string GrantColumns =
        "Id, UserId, UserLogin, UserName, NodeId, NodeName, Reason, Hours, Status, RequestedAt, DecidedAt, DecidedBy, DecisionNote, Until";
    private const int ContentSearchMaxInList = 1000;
    private const string InventoryColumns = "NodeId, CollectedAt, CollectedBy, DataJson";
    private const string InventoryStatusColumns =
        "NodeId, CollectedAt, MinFreePercent, WorstDisk, WorstFreeGb, WorstSizeGb, LastError, LastErrorAt, LastErrorBy, BackupSources, BackupLastSuccess, BackupFailed, BackupMissing, BackupWorst";
    private const string KbColumns = "Id, ClientId, NodeId, Title, Body, Tags, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version";
    private const string KbIndexColumns = "Id, ClientId, NodeId, Title, Tags, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version";
    private const string KbVersionColumns = "ArticleId, Version, Title, Body, Tags, NodeId, ChangedAt, ChangedBy, Action";
    private const string KbImageColumns = "Id, ArticleId, ClientId, FileName, ContentType, Size, AddedAt, AddedBy";
    private const string CertificateColumns = "Id, NodeId, NotAfter, State, DataJson, SecretEnc, ModifiedAt, ModifiedBy";
    private const string AccessReviewColumns = "Id, ClientId, State, CreatedAt, DataJson";
    private const string RotationPolicyColumns =
        "Id, EntityType, EntityId, ClientId, ConfigJson, ServiceSecretEnc, StateJson, ModifiedAt, ModifiedBy";
    private const string RotationRunColumns =
        "Id, PolicyId, EntityType, EntityId, StartedAt, FinishedAt, TriggerKind, Result, Message, Actor";

    /// <summary>
    /// Fills Participants on the given events in place and returns the same list instance.
    /// </summary>
    private List<CalendarEvent> WithParticipants(DbConnection connection,
        List<CalendarEvent> events, DbTransaction? transaction = null)
    {
        // Katılımcılar ayrı tablodadır; yalnız toplantılar için, 500'lük
        // kimlik parçaları hâlinde okunur.
        var meetings = events.Where(e => e.Meeting).ToList();
        // With no meetings, the participant table is never queried.
        if (meetings.Count == 0) return events;
        var byEvent = new Dictionary<string, List<CalendarParticipant>>(StringComparer.Ordinal);
        // Distinct drops repeated ids, and chunking keeps each IN list bounded. For example, 1200
        // meeting ids take three queries of 500, 500 and 200.
        foreach (var chunk in meetings.Select(e => e.Id).Distinct().Chunk(500))
            foreach (var r in connection.Query<CalendarParticipantRow>(
                "SELECT EventId, Kind, PrincipalId FROM RcmCalendarEventParticipants WHERE " + InList("EventId", "ids"),
                new { ids = chunk }, transaction))
            {
                if (!byEvent.TryGetValue(r.EventId, out var people)) people = byEvent[r.EventId] = new();
                people.Add(new CalendarParticipant { Kind = r.Kind, Id = r.PrincipalId });
            }
        // A meeting with no participant rows gets an empty list, while non-meeting events keep
        // whatever Participants they already held. Sorting by Kind and then Id gives a stable
        // order.
        foreach (var e in meetings)
            e.Participants = byEvent.TryGetValue(e.Id, out var people)
                ? people.OrderBy(p => p.Kind, StringComparer.Ordinal).ThenBy(p => p.Id, StringComparer.Ordinal).ToList()
                : new();
        return events;
    }

    /// <summary>
    /// Existing rows are always deleted first, so turning a meeting into a plain event clears its
    /// participants. All statements run in the caller's transaction.
    /// </summary>
    private static void SaveParticipants(DbConnection connection, DbTransaction transaction, CalendarEvent ev)
    {
        connection.Execute("DELETE FROM RcmCalendarEventParticipants WHERE EventId = @Id",
            new { ev.Id }, transaction);
        if (!ev.Meeting) return;
        // One insert runs per participant in list order, so the list as given becomes the full
        // stored set.
        foreach (var p in ev.Participants)
            connection.Execute(
                "INSERT INTO RcmCalendarEventParticipants (EventId, Kind, PrincipalId) " +
                "VALUES (@EventId, @Kind, @PrincipalId)",
                new CalendarParticipantRow { EventId = ev.Id, Kind = p.Kind, PrincipalId = p.Id }, transaction);
    }

    public List<CalendarInfo> GetCalendars()
    {
        using var connection = Open();
        // Calendars of kind "personal" come first, then the rest by SortOrder, then by Name
        // ignoring case under the current culture.
        return connection.Query<CalendarRow>(
                $"SELECT {CalendarColumns} FROM RcmCalendars")
            .Select(r => r.ToModel())
            .OrderBy(c => c.Kind == "personal" ? 0 : 1)
            .ThenBy(c => c.SortOrder)
            .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
