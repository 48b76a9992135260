/*
 * Stores and reads several kinds of records through Dapper: knowledge-base history, images and
 * search candidates, certificate rows, access reviews, rotation policies and their runs, and
 * stations. Every database call opens its own connection from Open() and disposes it before
 * returning. Saves use delete-then-insert inside one transaction, so a row is replaced as a whole
 * or left as it was. Knowledge-base search runs in three steps: SearchKb normalizes the query,
 * SearchKbCandidates narrows the articles in SQL, and KbSearch ranks them. Several nested row
 * classes give Dapper flat shapes to map columns onto, with timestamps kept as strings.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

public abstract partial class DbConnectionStore : IConnectionStore
{

    /// <summary>User recorded as the author of the entries this store writes.</summary>
    public string Actor { get; set; } = Environment.UserName;

    /// <summary>
    /// Keys are compared ordinally, so two keys that differ only in case are separate entries.
    /// Because the field is static, every store instance in the process shares the one dictionary.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> ChainLocks = new(StringComparer.Ordinal);

    private static readonly TimeSpan HistoryMergeWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Properties whose value is null are left out of the JSON instead of being written as null.
    /// </summary>
    private static readonly JsonSerializerOptions SnapshotOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly object MarksSync = new();

    public sealed class AuditChainRow
    {
        public string At { get; set; } = "";
        public string Action { get; set; } = "";
        public string? UserLogin { get; set; }
        public string? NodeId { get; set; }
        public string? Details { get; set; }
        public long Id { get; set; }
        public string? Hash { get; set; }
    }

    /// <summary>
    /// The database returns rows unordered and they are sorted here, highest Version first. An
    /// unknown article id gives an empty list.
    /// </summary>
    public List<KbArticleVersion> GetKbHistory(string articleId)
    {
        using var conn = Open();
        return conn.Query<KbArticleVersion>(
            "SELECT ArticleId, Version, Title, Body, Tags, NodeId, ChangedAt, ChangedBy, Action " +
            "FROM RcmKbVersions WHERE ArticleId = @articleId",
            new { articleId }).OrderByDescending(v => v.Version).ToList();
    }

    /// <summary>Articles whose title, tags or body contain the query's longest word; when nothing matches and that word is unchanged by folding Polish letters, up to 5000 articles. The database filters, <see cref="KbSearch"/> scores.</summary>
    public List<KbArticle> SearchKbCandidates(string query, IReadOnlyCollection<string>? clientIds)
    {
        // The longest word becomes the only SQL filter term. For ties, OrderByDescending keeps
        // input order, so the earliest longest word wins: "vpn reset password" gives "password". A
        // query that is empty or only spaces splits into no words, so the whole query string is
        // used.
        var anchor = query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                          .OrderByDescending(w => w.Length).FirstOrDefault() ?? query;
        // The SQL below names '!' as the LIKE escape character, so the pattern is matched under
        // that convention.
        var pattern = LikePattern(anchor);
        using var conn = Open();
        // One parameter is matched against all three columns in a single OR, so an article that
        // matches in several columns still appears once.
        var matches = conn.Query<KbArticle>(
            $"SELECT {KbColumns} FROM RcmKbArticles " +
            $"WHERE Title {LikeOperator} @like ESCAPE '!' OR Tags {LikeOperator} @like ESCAPE '!' OR Body {LikeOperator} @like ESCAPE '!'",
            new { like = pattern }).ToList();
        // The fallback applies only when nothing matched and PolishText.Fold leaves the anchor
        // unchanged. An anchor that folding alters skips it and returns an empty list. The query
        // has no ORDER BY, so the 5000 rows kept are the first ones the database yields, and
        // KbSearch then does all the filtering.
        if (matches.Count == 0 && PolishText.Fold(anchor) == anchor)
            matches = conn.Query<KbArticle>(
                $"SELECT {KbColumns} FROM RcmKbArticles").Take(5000).ToList();
        // A null clientIds means no customer restriction. An empty collection removes every
        // article.
        return clientIds == null ? matches : matches.Where(a => clientIds.Contains(a.ClientId)).ToList();
    }

    /// <summary>Knowledge-base search: the ranking engine over a database-filtered candidate pool.</summary>
    public List<ContentHit> SearchKb(string query, int limit = 20)
    {
        // When Normalize returns null the result is empty and the database is never opened.
        // Otherwise the normalized text serves as both the candidate filter and the ranking query,
        // with no customer restriction.
        var normalized = ContentSearch.Normalize(query);
        return normalized != null ? KbSearch.Search(SearchKbCandidates(normalized, null), normalized, limit) : [];
    }

    /// <summary>Metadata of an article's images.</summary>
    public List<KbImage> GetKbImages(string articleId)
    {
        using var conn = Open();
        // The Data column is left out, so no image bytes are loaded. AddedAt is written in
        // fixed-width UTC round-trip format ("o"), so ordinal string order is also chronological
        // order.
        return conn.Query<KbImage>(
            "SELECT Id, ArticleId, ClientId, FileName, ContentType, Size, AddedAt, AddedBy " +
            "FROM RcmKbImages WHERE ArticleId = @articleId",
            new { articleId }).OrderBy(i => i.AddedAt, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Path.GetFileName strips any directory part. Control characters and the listed reserved
    /// characters are then removed, the result is trimmed and cut to 120 characters. For example
    /// "../x/re:port.png" becomes "report.png". A null name, or one that ends up empty or blank,
    /// becomes "image".
    /// </summary>
    private static string SafeImageName(string name) =>
        new string(Path.GetFileName(name ?? "").Where(c => !char.IsControl(c)
            && c is not ('"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|')).ToArray())
        .Trim() is { Length: > 0 } s ? (s.Length > 120 ? s[..120] : s) : "image";

    public KbImage? GetKbImageInfo(string imageId)
    {
        using var conn = Open();
        // Returns metadata only, or null when no row has this id.
        return conn.QueryFirstOrDefault<KbImage>(
            "SELECT Id, ArticleId, ClientId, FileName, ContentType, Size, AddedAt, AddedBy " +
            "FROM RcmKbImages WHERE Id = @imageId", new { imageId });
    }

    public KbImageData? GetKbImage(string imageId)
    {
        // Metadata is read first, so an unknown id returns null before the blob query runs and the
        // content type is at hand for the result. The two reads use separate connections, so a row
        // deleted in between yields null data and a null result.
        var info = GetKbImageInfo(imageId);
        if (info == null) return null;
        using var conn = Open();
        var data = conn.QueryFirstOrDefault<byte[]>(
            "SELECT Data FROM RcmKbImages WHERE Id = @imageId", new { imageId });
        return data == null ? null : new() { ContentType = info.ContentType, Data = data };
    }

    public KbImage AddKbImage(KbImage image, byte[] data)
    {
        // The upper bound is 5 MiB (5 × 1024 × 1024 bytes), and the message shows that limit
        // formatted. Zero-length data fails the same check and gets the same message.
        if (data.Length > 5242880 || data.Length == 0)
            throw new ArgumentException(L.F("knowledge.errors.imageTooLarge",
                ("size", Models.Attachment.FormatSize(5242880L))));
        // The content type comes from the bytes themselves and overwrites whatever the caller set.
        // Null means the data was not recognized as an image.
        image.ContentType = KbImage.DetectContentType(data)
            ?? throw new ArgumentException(L.T("knowledge.errors.notImage"));
        // The article must exist. Its ClientId is copied onto the image below, so an image always
        // carries the customer of its article, whatever the caller supplied.
        var article = GetKbArticle(image.ArticleId) ?? throw new ArgumentException(L.T("knowledge.errors.notFound"));
        // An article already holding 50 images refuses the 51st.
        if (GetKbImages(article.Id).Count >= 50)
            throw new ArgumentException(L.F("knowledge.errors.tooManyImages", ("count", 50)));
        image.ClientId = article.ClientId;
        // The name, size, timestamp and author are all set here and overwrite the caller's values.
        // Only Id, ArticleId and the sanitized FileName come from the caller's object.
        image.FileName = SafeImageName(image.FileName);
        image.Size = data.Length;
        image.AddedAt = DateTime.UtcNow.ToString("o");
        image.AddedBy = Actor;
        // The bytes are passed as the separate parameter @data, not as a property of image. The
        // object returned is the caller's instance, now carrying the values set above.
        using (var conn = Open())
            conn.Execute(
                "INSERT INTO RcmKbImages (Id, ArticleId, ClientId, FileName, ContentType, Size, AddedAt, AddedBy, Data) "
                + "VALUES (@Id, @ArticleId, @ClientId, @FileName, @ContentType, @Size, @AddedAt, @AddedBy, @data)",
                new
                {
                    image.Id,
                    image.ArticleId,
                    image.ClientId,
                    image.FileName,
                    image.ContentType,
                    image.Size,
                    image.AddedAt,
                    image.AddedBy,
                    data
                });
        return image;
    }

    public void DeleteKbImage(string imageId)
    {
        using var conn = Open();
        // An unknown id deletes nothing and raises no error.
        conn.Execute("DELETE FROM RcmKbImages WHERE Id = @imageId", new { imageId });
    }

    /// <summary>All certificates in their wire form.</summary>
    public List<CertificateRow> GetCertificateRows()
    {
        using var conn = Open();
        return conn.Query<CertificateRow>(
            "SELECT Id, NodeId, NotAfter, State, DataJson, SecretEnc, ModifiedAt, ModifiedBy FROM RcmCertificates").ToList();
    }

    /// <summary>One certificate in its wire form; null when it does not exist.</summary>
    public CertificateRow? GetCertificateRow(string id)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<CertificateRow>(
            "SELECT Id, NodeId, NotAfter, State, DataJson, SecretEnc, ModifiedAt, ModifiedBy FROM RcmCertificates WHERE Id = @id", new { id });
    }

    /// <summary>Saves a certificate in its wire form; the owner decides the semantics, the store only persists.</summary>
    public void SaveCertificateRow(CertificateRow row)
    {
        // Delete-then-insert acts as an upsert keyed on Id. If the insert throws, Commit is never
        // reached and disposing the uncommitted transaction rolls it back, so the previous row
        // survives.
        using var conn = Open();
        using var transaction = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmCertificates WHERE Id = @Id", row, transaction);
        conn.Execute(
            "INSERT INTO RcmCertificates (Id, NodeId, NotAfter, State, DataJson, SecretEnc, ModifiedAt, ModifiedBy) "
            + "VALUES (@Id, @NodeId, @NotAfter, @State, @DataJson, @SecretEnc, @ModifiedAt, @ModifiedBy)", row, transaction);
        transaction.Commit();
    }

    /// <summary>Removes a certificate from storage; a no-op when it does not exist.</summary>
    public void DeleteCertificateRow(string id)
    {
        using var conn = Open();
        conn.Execute("DELETE FROM RcmCertificates WHERE Id = @id", new { id });
    }

    /// <summary>Reviews in their wire form, optionally narrowed to one customer.</summary>
    public List<AccessReviewRow> GetAccessReviewRows(string? clientId = null)
    {
        using var conn = Open();
        // A null clientId returns reviews for every customer. Otherwise only that customer's
        // reviews are returned.
        return clientId == null
            ? conn.Query<AccessReviewRow>(
                "SELECT Id, ClientId, State, CreatedAt, DataJson FROM RcmAccessReviews").ToList()
            : conn.Query<AccessReviewRow>(
                "SELECT Id, ClientId, State, CreatedAt, DataJson FROM RcmAccessReviews WHERE ClientId = @clientId",
                new { clientId }).ToList();
    }

    /// <summary>One review in its wire form; null when it does not exist.</summary>
    public AccessReviewRow? GetAccessReviewRow(string id)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<AccessReviewRow>(
            "SELECT Id, ClientId, State, CreatedAt, DataJson FROM RcmAccessReviews WHERE Id = @id", new { id });
    }

    /// <summary>Saves a review in its wire form; the owner decides the semantics, the store only persists.</summary>
    public void SaveAccessReviewRow(AccessReviewRow row)
    {
        // Same atomic replace-by-Id as certificates: the old row goes only if the new one is
        // inserted.
        using var conn = Open();
        using var transaction = conn.BeginTransaction();
        conn.Execute("DELETE FROM RcmAccessReviews WHERE Id = @Id", row, transaction);
        conn.Execute(
            "INSERT INTO RcmAccessReviews (Id, ClientId, State, CreatedAt, DataJson) "
            + "VALUES (@Id, @ClientId, @State, @CreatedAt, @DataJson)", row, transaction);
        transaction.Commit();
    }

    /// <summary>All policies in their wire form.</summary>
    public List<RotationPolicyRow> GetRotationPolicyRows()
    {
        using var conn = Open();
        return conn.Query<RotationPolicyRow>(
            "SELECT Id, EntityType, EntityId, ClientId, ConfigJson, ServiceSecretEnc, StateJson, ModifiedAt, ModifiedBy FROM RcmRotationPolicies").ToList();
    }

    /// <summary>One policy in its wire form; null when it does not exist.</summary>
    public RotationPolicyRow? GetRotationPolicyRow(string id)
    {
        using var conn = Open();
        return conn.QueryFirstOrDefault<RotationPolicyRow>(
            "SELECT Id, EntityType, EntityId, ClientId, ConfigJson, ServiceSecretEnc, StateJson, ModifiedAt, ModifiedBy FROM RcmRotationPolicies WHERE Id = @id", new { id });
    }

    /// <summary>Saves a policy in its wire form; the owner decides the semantics, the store only persists.</summary>
    public void SaveRotationPolicyRow(RotationPolicyRow row)
    {
        using var conn = Open();
        using var transaction = conn.BeginTransaction();
        // The delete also matches any policy for the same EntityType and EntityId pair, so at most
        // one policy per entity remains. Saving policy B for an entity that policy A already
        // covers removes A.
        conn.Execute("DELETE FROM RcmRotationPolicies WHERE Id = @Id OR (EntityType = @EntityType AND EntityId = @EntityId)", row, transaction);
        conn.Execute(
            "INSERT INTO RcmRotationPolicies (Id, EntityType, EntityId, ClientId, ConfigJson, ServiceSecretEnc, StateJson, ModifiedAt, ModifiedBy) "
            + "VALUES (@Id, @EntityType, @EntityId, @ClientId, @ConfigJson, @ServiceSecretEnc, @StateJson, @ModifiedAt, @ModifiedBy)", row, transaction);
        transaction.Commit();
    }

    /// <summary>Replaces only the automation state; true when the policy still existed.</summary>
    public bool SaveRotationState(string id, string stateJson)
    {
        using var conn = Open();
        // Execute returns the number of affected rows. Zero means no policy had this id, and
        // nothing is inserted.
        return conn.Execute("UPDATE RcmRotationPolicies SET StateJson = @stateJson WHERE Id = @id",
                            new { id, stateJson }) > 0;
    }

    /// <summary>Removes a policy together with its journal.</summary>
    public void DeleteRotationPolicyRow(string id)
    {
        using var conn = Open();
        using var transaction = conn.BeginTransaction();
        // Runs are deleted in the same transaction as the policy, so either both disappear or
        // neither does.
        conn.Execute("DELETE FROM RcmRotationRuns WHERE PolicyId = @id", new { id }, transaction);
        conn.Execute("DELETE FROM RcmRotationPolicies WHERE Id = @id", new { id }, transaction);
        transaction.Commit();
    }

    public void AddRotationRunRow(RotationRunRow row)
    {
        using var conn = Open();
        conn.Execute(
            "INSERT INTO RcmRotationRuns (Id, PolicyId, EntityType, EntityId, StartedAt, FinishedAt, TriggerKind, Result, Message, Actor) "
            + "VALUES (@Id, @PolicyId, @EntityType, @EntityId, @StartedAt, @FinishedAt, @TriggerKind, @Result, @Message, @Actor)", row);
    }

    /// <summary>
    /// A null policyId reads runs for all policies.
    /// </summary>
    public List<RotationRunRow> GetRotationRunRows(string? policyId, int limit)
    {
        using var conn = Open();
        var rows = policyId == null
            ? conn.Query<RotationRunRow>(
                "SELECT Id, PolicyId, EntityType, EntityId, StartedAt, FinishedAt, TriggerKind, Result, Message, Actor FROM RcmRotationRuns")
            : conn.Query<RotationRunRow>(
                "SELECT Id, PolicyId, EntityType, EntityId, StartedAt, FinishedAt, TriggerKind, Result, Message, Actor FROM RcmRotationRuns WHERE PolicyId = @policyId",
                new { policyId });
        // Sorting and the limit are applied in memory after all matching rows are read, newest
        // StartedAt first by ordinal comparison. A limit of zero or less gives an empty list.
        return rows.OrderByDescending(r => r.StartedAt, StringComparer.Ordinal)
                   .Take(limit).ToList();
    }

    public int PurgeRotationRuns(string before)
    {
        using var conn = Open();
        // This is a string comparison in SQL, so before must use the same format as StartedAt to
        // cut at the right moment. Returns the number of rows deleted.
        return conn.Execute("DELETE FROM RcmRotationRuns WHERE StartedAt < @before", new { before });
    }

    public sealed class AuditAnchorRow
    {
        public string Day { get; set; } = "";
        public long LastId { get; set; }
        public string Hash { get; set; } = "";
        public long EntryCount { get; set; }
        public string CreatedAt { get; set; } = "";
        public string Signature { get; set; } = "";
        public string? KeyId { get; set; }
    }

    public sealed class SiemKeyRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Prefix { get; set; } = "";
        public string KeyHash { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string? CreatedBy { get; set; }
        public string? LastUsedAt { get; set; }
        public string? RevokedAt { get; set; }
        public string? RevokedBy { get; set; }
    }

    public sealed class RecordingHashRow
    {
        public int Seq { get; set; }
        public long Size { get; set; }
        public string? Hash { get; set; }
        public int Enc { get; set; }
        public string At { get; set; } = "";
    }

    private sealed partial class CalendarRow
    {
        public string? OwnerUserId { get; set; }
        public bool Everyone { get; set; }
        public string? GroupIdsJson { get; set; }
        public int SortOrder { get; set; }
        public string? CreatedAt { get; set; }
        public string? CreatedBy { get; set; }
        public string? UpdatedAt { get; set; }
        public string? UpdatedBy { get; set; }

        /// <summary>
        /// A null or empty GroupIdsJson, or the JSON literal null, gives an empty group list.
        /// </summary>
        public CalendarInfo ToModel() => new()
        {
            Id = Id, Kind = Kind, Name = Name, Color = Color, OwnerUserId = OwnerUserId, Everyone = Everyone,
            GroupIds = string.IsNullOrEmpty(GroupIdsJson)
                ? [] : JsonSerializer.Deserialize<List<string>>(GroupIdsJson) ?? [],
            SortOrder = SortOrder, CreatedAt = CreatedAt, CreatedBy = CreatedBy,
            UpdatedAt = UpdatedAt, UpdatedBy = UpdatedBy
        };

        /// <summary>
        /// An empty group list is stored as null, which ToModel turns back into an empty list. The
        /// round trip therefore keeps the list empty rather than storing "[]".
        /// </summary>
        public static CalendarRow From(CalendarInfo c) => new()
        {
            Id = c.Id, Kind = c.Kind, Name = c.Name, Color = c.Color, OwnerUserId = c.OwnerUserId,
            Everyone = c.Everyone,
            GroupIdsJson = c.GroupIds.Count == 0 ? null : JsonSerializer.Serialize(c.GroupIds),
            SortOrder = c.SortOrder, CreatedAt = c.CreatedAt, CreatedBy = c.CreatedBy,
            UpdatedAt = c.UpdatedAt, UpdatedBy = c.UpdatedBy
        };
    }

    /// <summary>Every station of the catalogue, optionally one customer's.</summary>
    public List<StationRecord> GetStations(string? clientId = null)
    {
        using var conn = Open();
        // Same filtering as the other list reads: null returns every customer's stations.
        IEnumerable<StationRow> rows = clientId == null
            ? conn.Query<StationRow>("SELECT Id, ClientId, DataJson, ModifiedAt FROM RcmStations")
            : conn.Query<StationRow>(
                "SELECT Id, ClientId, DataJson, ModifiedAt FROM RcmStations WHERE ClientId = @clientId",
                new { clientId });
        // FromRow returns null for malformed JSON, and OfType drops those nulls, so rows that
        // cannot be read are left out of the list.
        return rows.Select(FromRow).OfType<StationRecord>().ToList();
    }

    /// <summary>One station by id; null when it does not exist.</summary>
    public StationRecord? GetStation(string id)
    {
        using var conn = Open();
        var row = conn.QueryFirstOrDefault<StationRow>(
            "SELECT Id, ClientId, DataJson, ModifiedAt FROM RcmStations WHERE Id = @id", new { id });
        // Null both when the id is missing and when its JSON cannot be read.
        return row == null ? null : FromRow(row);
    }

    /// <summary>Saves a station by its Id (replacing a record that has one); the record carries its owner's ClientId, the store does not decide it.</summary>
    public void SaveStation(StationRecord station)
    {
        using var conn = Open();
        using var transaction = conn.BeginTransaction();
        // The row is removed by Id alone. The ClientId column is taken from the record being
        // saved, so a station can move to another customer through this save.
        conn.Execute("DELETE FROM RcmStations WHERE Id = @Id", new { station.Id }, transaction);
        conn.Execute(
            "INSERT INTO RcmStations (Id, ClientId, DataJson, ModifiedAt) VALUES (@Id, @ClientId, @DataJson, @ModifiedAt)",
            new
            {
                station.Id,
                station.ClientId,
                DataJson = JsonSerializer.Serialize(station, StationJson),
                ModifiedAt = DateTime.UtcNow.ToString("o")
            }, transaction);
        transaction.Commit();
    }

    /// <summary>Removes a station; a no-op when it does not exist.</summary>
    public void DeleteStation(string id)
    {
        using var conn = Open();
        conn.Execute("DELETE FROM RcmStations WHERE Id = @id", new { id });
    }

    /// <summary>
    /// Web defaults use camelCase names and read property names case-insensitively. The same
    /// options serve SaveStation and FromRow, so written JSON reads back consistently.
    /// </summary>
    private static readonly JsonSerializerOptions StationJson = new(JsonSerializerDefaults.Web);

    private static StationRecord? FromRow(StationRow row)
    {
        // Only JsonException is caught. The row is turned into null and the caller decides what to
        // do with it.
        try { return JsonSerializer.Deserialize<StationRecord>(row.DataJson, StationJson); }
        catch (JsonException) { return null; }
    }

    /// <summary>The first field containing the query yields the snippet; when none does, the opening of the first non-blank field.</summary>
    internal static (string field, string snippet) BestSnippet(string query, params (string field, string? text)[] fields)
    {
        // Fields are tried in the order given, and the first one for which Snippet returns
        // non-null wins. The field order therefore sets precedence.
        foreach (var (fieldName, text) in fields)
            if (ContentSearch.Snippet(text, query, 90) is { } s) return (fieldName, s);
        // When every field is blank, first is the default tuple. The result is then an empty field
        // name and whatever Snippet returns for null text, or "".
        var first = fields.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.text));
        // The fallback anchor is the first word of the trimmed text: "  Reset VPN token" gives
        // "Reset", so the snippet opens the field.
        var anchor = (first.text ?? "").Trim().Split(' ')[0];
        return (first.field ?? "", ContentSearch.Snippet(first.text, anchor, 90) ?? "");
    }
}
