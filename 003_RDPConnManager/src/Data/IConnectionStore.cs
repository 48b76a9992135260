/*
 * Defines the contract for a storage backend of connections, client items, history, users,
 * sessions, recordings, attachments, settings, audit, knowledge base and inventory. Many members
 * have default bodies, so a backend can leave a feature out. In that case reads return empty lists
 * or null, most writes throw NotSupportedException with a localized message, and
 * SaveInventoryFailure does nothing. Callers can list optional data without checks, but must
 * expect exceptions when writing to a backend that lacks the feature.
 */
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Data;

public interface IConnectionStore
{
    string Description { get; }
    string ProfileKey { get; }
    bool IsShared { get; }

    /// <summary>Czy źródło jest połączone; domyślnie zawsze.</summary>
    bool IsOnline => true;

    /// <summary>Zmiany czekające do wysłania; domyślnie 0.</summary>
    int PendingChanges => 0;

    /// <summary>Czas ostatniej synchronizacji; domyślnie brak.</summary>
    DateTime? LastSync => null;

    /// <summary>Wersja schematu bazy; tylko dla <see cref="DbConnectionStore"/>.</summary>
    int? SchemaVersion => (this as DbConnectionStore)?.GetSchemaVersion();

    /// <summary>Opis trybu pracy do etykiety: wspólny albo lokalny.</summary>
    string ModeName => IsShared ? L.T("core.store.modeShared") : L.T("core.store.modeLocal");

    string Actor { get; set; }

    void EnsureSchema();

    List<ConnectionNode> LoadAll();
    ConnectionNode GetNode(string id);
    void Upsert(ConnectionNode node);

    /// <summary>
    /// The default calls Upsert for one node at a time, in list order. If a call fails partway, the
    /// nodes written before it stay stored.
    /// </summary>
    void UpsertMany(IReadOnlyList<ConnectionNode> nodes)
    {
        foreach (var node in nodes)
            Upsert(node);
    }

    /// <summary>
    /// Removes the nodes whose ids are in the collection.
    /// </summary>
    void Delete(IReadOnlyCollection<string> ids);

    List<ClientItem> GetClientItems(string clientId);
    void SaveClientItem(ClientItem item);
    void DeleteClientItem(ClientItem item);

    /// <summary>
    /// History is looked up by an entity type together with an entity id.
    /// </summary>
    List<HistoryEntry> GetHistory(string entityType, string entityId);
    List<HistoryEntry> GetClientHistory(string clientId);
    /// <summary>
    /// Returns a plain object, so the caller must check its runtime type.
    /// </summary>
    object Restore(HistoryEntry entry);

    KeyEnvelope GetMasterEnvelope();
    void SetMasterEnvelope(KeyEnvelope envelope);

    bool HasUsers();
    List<AppUser> GetUsers();
    AppUser FindUser(string login);
    void SaveUser(AppUser user);
    void DeleteUser(string userId);
    /// <summary>
    /// GetAccessNodes returns this by default, so without an override an account reaches only its
    /// directly assigned nodes.
    /// </summary>
    HashSet<string> GetUserNodes(string userId);
    void SetUserNodes(string userId, IEnumerable<string> nodeIds);

    /// <summary>
    /// The default list is empty, while saving or deleting a credential throws. A backend without
    /// shared credentials can therefore show an empty list but cannot change it.
    /// </summary>
    List<SharedCredential> GetCredentials() => [];
    void SaveCredential(SharedCredential credential)
        => throw new NotSupportedException(L.T("core.store.noSharedCredentials"));
    void DeleteCredential(string credentialId)
        => throw new NotSupportedException(L.T("core.store.noSharedCredentials"));

    /// <summary>Zapisuje konto i ustawia hasło — <paramref name="currentPassword"/> dotyczy istniejącego konta.</summary>
    void SetUserCredentials(AppUser user, string password, string currentPassword = null)
        => SaveUser(user);

    /// <summary>Węzły dostępne dla konta; domyślnie te przypisane bezpośrednio.</summary>
    HashSet<string> GetAccessNodes(string userId) => GetUserNodes(userId);

    /// <summary>
    /// By default there are no groups and no account belongs to any. All three group writes throw.
    /// </summary>
    List<AccessGroup> GetGroups() => [];
    List<string> GetMyGroups(string userId) => [];
    void SaveGroup(AccessGroup group)
        => throw new NotSupportedException(L.T("core.store.groupsNeedShared"));
    void DeleteGroup(string groupId)
        => throw new NotSupportedException(L.T("core.store.groupsNeedShared"));
    void SetUserGroups(string userId, IEnumerable<string> groupIds)
        => throw new NotSupportedException(L.T("core.store.groupsNeedShared"));

    /// <summary>Czy to źródło obsługuje nagrania sesji.</summary>
    bool SupportsRecording => true;

    /// <summary>Wiek haseł kont; domyślnie pusta lista.</summary>
    List<PasswordAge> GetPasswordAges() => [];

    void StartSession(SessionInfo session);

    /// <summary>Odświeża znacznik czasu otwartych sesji.</summary>
    void TouchSessions(IReadOnlyCollection<string> sessionIds);

    void EndSession(string sessionId);
    List<SessionInfo> GetActiveSessions();

    /// <summary>
    /// Returns the sessions started since sinceUtc. An optional clientId narrows the query.
    /// </summary>
    List<SessionInfo> GetSessionsSince(DateTime sinceUtc, string clientId = null);

    void SetSessionNote(string sessionId, string workNote);

    /// <summary>Dodaje porcję nagrania sesji.</summary>
    void AddRecordingSegment(string sessionId, RecordingSegment segment);

    /// <summary>Nagrane sesje od podanej chwili.</summary>
    Dictionary<string, int> GetRecordedSessions(DateTime sinceUtc);

    RecordingInfo GetRecording(string sessionId);

    /// <summary>
    /// Segments are addressed by session id and sequence number.
    /// </summary>
    byte[] GetRecordingSegment(string sessionId, int seq);
    void DeleteRecording(string sessionId);

    /// <summary>
    /// Returns the items that expire up to untilDate.
    /// </summary>
    List<ExpiringItem> GetExpiringItems(DateTime untilDate);

    List<Attachment> GetAttachments(string clientId);
    byte[] GetAttachmentData(string attachmentId);
    void AddAttachment(Attachment attachment, byte[] data);
    void DeleteAttachment(string attachmentId);

    /// <summary>
    /// Settings are stored as plain string key and value pairs.
    /// </summary>
    string GetSetting(string key);
    void SetSetting(string key, string value);

    /// <summary>
    /// nodeId and details are optional and default to null.
    /// </summary>
    void AddAudit(string userLogin, string action, string nodeId = null, string details = null);
    /// <summary>
    /// QueryAudit's default passes 5000 here and filters the result in memory.
    /// </summary>
    List<AuditEntry> GetAudit(int top);

    /// <summary>Audit z filtrem; domyślnie filtruje w pamięci ostatnie 5000 wpisów.</summary>
    List<AuditEntry> QueryAudit(AuditQuery query) => AuditFilter.Apply(GetAudit(5000), query);

    // -------------------------------------------------------------------------
    // Baza wiedzy
    // -------------------------------------------------------------------------

    List<KbArticle> GetKbArticles(string clientId) => [];

    /// <summary>
    /// A null clientIds means no client list is passed.
    /// </summary>
    List<KbArticle> GetKbIndex(IReadOnlyCollection<string> clientIds = null) => [];
    KbArticle GetKbArticle(string articleId) => null;

    /// <summary>
    /// Knowledge-base writes by default all throw the same localized NotSupportedException.
    /// </summary>
    KbArticle SaveKbArticle(KbArticle article)
        => throw new NotSupportedException(L.T("knowledge.errors.notSupported"));
    KbArticle RestoreKbArticle(string articleId, int version, int expectedVersion)
        => throw new NotSupportedException(L.T("knowledge.errors.notSupported"));
    void DeleteKbArticle(string articleId)
        => throw new NotSupportedException(L.T("knowledge.errors.notSupported"));

    List<KbArticleVersion> GetKbHistory(string articleId) => [];
    /// <summary>
    /// Results are limited to 20 unless a caller asks for another limit.
    /// </summary>
    List<ContentHit> SearchKb(string query, int limit = 20) => [];
    // ------- Obrazy artykułów -----------------------------------

    List<KbImage> GetKbImages(string articleId) => [];
    /// <summary>
    /// Returns null by default, like GetKbArticle. Adding or deleting an image throws.
    /// </summary>
    KbImageData GetKbImage(string imageId) => null;
    KbImage AddKbImage(KbImage image, byte[] data)
        => throw new NotSupportedException(L.T("knowledge.errors.notSupported"));
    void DeleteKbImage(string imageId)
        => throw new NotSupportedException(L.T("knowledge.errors.notSupported"));

    // -------------------------------------------------------------------------
    // Inwentaryzacja
    // -------------------------------------------------------------------------

    InventoryRecord GetInventory(string nodeId) => null;

    /// <summary>
    /// The default returns an empty list whether or not node ids are given.
    /// </summary>
    List<InventoryRecord> GetInventories(IReadOnlyCollection<string> nodeIds = null) => [];

    /// <summary>
    /// Saving throws by default, while reads return null or empty lists.
    /// </summary>
    void SaveInventory(InventoryRecord record)
        => throw new NotSupportedException(L.T("core.store.noInventory"));

    List<InventoryStatus> GetInventoryStatuses() => [];

    /// <summary>
    /// The empty default drops failure reports without any error.
    /// </summary>
    void SaveInventoryFailure(string nodeId, string error, string by)
    {
    }
}
