/*
 * Implements search, audit queries, node inventory with derived status rows, and knowledge-base
 * articles with version history, all on a SQL database through Dapper. Most methods open their own
 * connection with Open() and close it before returning. Multi-statement writes run in one
 * transaction. Status rows in RcmInventoryStatus are derived from RcmInventory: SaveInventory
 * rewrites both together, and GetInventoryStatuses rebuilds any stale status rows. Article saves
 * use optimistic concurrency on Version and append a snapshot to RcmKbVersions for each create,
 * update or restore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dapper;
using RDPConnManager.Models;

namespace RDPConnManager.Data
{
public abstract partial class DbConnectionStore : IConnectionStore
{
/// <summary>
/// Runs one LIKE search each over items, attachments and optionally history, newest first, and
/// returns at most limit hits in that order. A null clientIds means no client restriction; an empty
/// collection means no client is allowed.
/// </summary>
public List<ContentHit> SearchContent(string query, IReadOnlyCollection<string> clientIds, int limit = 20, bool includeHistory = true)
{
string normalized = ContentSearch.Normalize(query);
limit = Math.Clamp(limit, 1, 50);
// Normalize returning null means there is nothing to search for, so no query is run.
if (normalized == null || clientIds != null && clientIds.Count == 0) return new List<ContentHit>();
// An incoming ISet is reused as is, so its own comparer applies; any other collection becomes an
// ordinal set.
ISet<string> allowed = clientIds == null ? null : clientIds as ISet<string> ?? clientIds.ToHashSet(StringComparer.Ordinal);
// Small client sets are filtered in SQL with an IN list. Larger ones are filtered in memory with
// IsAllowed, so every matching row in the table may be streamed to reach the allowed ones.
bool inSql = allowed != null && allowed.Count <= ContentSearchMaxInList;
string[] ids = inSql ? allowed.ToArray() : Array.Empty<string>();
// With in-memory filtering, up to limit*10 allowed rows are materialized before the first limit
// are kept. For example, limit 20 gives a fetch of 200.
int fetch = allowed == null || inSql ? limit : limit * 10;
// The queries declare '!' as the escape character for this pattern.
string like = LikePattern(normalized);
string op = LikeOperator;
// ClientFilter adds the IN clause only in SQL mode. IsAllowed still runs in that mode and passes
// every row there.
string ClientFilter(string column) => inSql ? " AND " + InList(column, "ids") : "";
bool IsAllowed(string clientId) => allowed == null || allowed.Contains(clientId);
var hits = new List<ContentHit>();
using (System.Data.Common.DbConnection connection = Open()) {
// The query is unbuffered, so rows are streamed and reading stops once the Take calls are
// satisfied.
foreach (ItemHitRow row in connection.Query<ItemHitRow>(
$"SELECT Id, ClientId, Title, Description, Address, ModifiedAt FROM RcmClientItems WHERE (Title {op} @like ESCAPE '!' OR Description {op} @like ESCAPE '!' OR Address {op} @like ESCAPE '!')"
+ ClientFilter("ClientId") + " ORDER BY ModifiedAt DESC", new {like, ids}, buffered: false)
.Where(r => IsAllowed(r.ClientId)).Take(fetch).ToList().Take(limit)) {
// BestSnippet picks which localized field label and snippet to show for the hit, chosen from the
// candidate fields.
var (field, snippet) = BestSnippet(normalized, new[] {
(L.T("core.store.search.title"), row.Title),
(L.T("core.store.search.description"), row.Description),
(L.T("core.store.search.address"), row.Address)});
hits.Add(new ContentHit {Kind = "item", Id = row.Id, ClientId = row.ClientId, Title = row.Title ?? "", Field = field, Snippet = snippet, At = row.ModifiedAt});
}
foreach (AttachmentHitRow row in connection.Query<AttachmentHitRow>(
$"SELECT Id, ClientId, FileName, Description, AddedAt FROM RcmAttachments WHERE (FileName {op} @like ESCAPE '!' OR Description {op} @like ESCAPE '!')"
+ ClientFilter("ClientId") + " ORDER BY AddedAt DESC", new {like, ids}, buffered: false)
.Where(r => IsAllowed(r.ClientId)).Take(fetch).ToList().Take(limit)) {
var (field, snippet) = BestSnippet(normalized, new[] {
(L.T("core.store.search.fileName"), row.FileName),
(L.T("core.store.search.description"), row.Description)});
hits.Add(new ContentHit {Kind = "attachment", Id = row.Id, ClientId = row.ClientId, Title = row.FileName ?? "", Field = field, Snippet = snippet, At = row.AddedAt});
}
// Only history rows with a ClientId are searched, because client filtering needs one.
if (includeHistory) {
// Rows come newest first, so DistinctBy keeps the latest change per entity. The result is capped
// at half the limit, with a minimum of one. For example, limit 20 gives 10 and limit 1 gives 1.
foreach (HistoryHitRow row in connection.Query<HistoryHitRow>(
$"SELECT Id, EntityType, EntityId, ClientId, ChangedAt, Summary, Title FROM RcmHistory WHERE ClientId IS NOT NULL AND (Title {op} @like ESCAPE '!' OR Summary {op} @like ESCAPE '!')"
+ ClientFilter("ClientId") + " ORDER BY Id DESC", new {like, ids}, buffered: false)
.Where(r => IsAllowed(r.ClientId)).Take(fetch).ToList()
.DistinctBy(r => (r.EntityType, r.EntityId)).Take(Math.Max(1, limit / 2))) {
var (field, snippet) = BestSnippet(normalized, new[] {
(L.T("core.store.search.title"), row.Title),
(L.T("core.store.search.changes"), row.Summary)});
hits.Add(new ContentHit {Kind = "history", Id = row.Id.ToString(CultureInfo.InvariantCulture), ClientId = row.ClientId,
EntityType = row.EntityType, EntityId = row.EntityId, Title = row.Title ?? "", Field = field, Snippet = snippet, At = row.ChangedAt});
}
}
// Items are added first, so they can crowd out the rest. With limit 20 and 20 matching items, no
// attachments or history are returned.
return hits.Take(limit).ToList();
}
}

/// <summary>
/// top is passed through unchanged, with no clamping.
/// </summary>
public List<AuditEntry> GetAudit(int top)
{
using (System.Data.Common.DbConnection connection = Open()) {
return connection.Query<AuditEntry>(AuditQuerySql, new {top}).ToList();
}
}

/// <summary>
/// Builds a list of AND-joined conditions and formats them into AuditFilteredSql. Parameters are
/// always supplied, even when their condition is absent.
/// </summary>
public List<AuditEntry> QueryAudit(AuditQuery query)
{
// The constant condition keeps the WHERE text valid when no filter applies.
var where = new List<string> {"1 = 1"};
if (query.From != null) where.Add("At >= @from");
if (query.To != null) where.Add("At < @to");
// "logins" and "events" select complementary sets of actions. Any other Kind adds no action
// filter.
if (query.Kind == "logins") where.Add("(Action = 'login' OR Action = 'logout' OR Action LIKE 'login.%')");
else if (query.Kind == "events") where.Add("NOT (Action = 'login' OR Action = 'logout' OR Action LIKE 'login.%')");
var text = query.Text?.Trim() ?? "";
// Node ids are capped at 500. They only appear OR-ed inside the text condition, so they widen a
// text search and are ignored when Text is blank.
var ids = (query.NodeIds ?? new List<string>()).Take(500).ToList();
if (text.Length > 0)
{
where.Add($"(UserLogin {LikeOperator} @like ESCAPE '!' OR Action {LikeOperator} @like ESCAPE '!' OR Details {LikeOperator} @like ESCAPE '!'"
+ (ids.Count > 0 ? $" OR {InList("NodeId", "nodeIds")}" : "") + ")");
}
var like = LikePattern(text);
using (System.Data.Common.DbConnection connection = Open()) {
// top is clamped to 1..5000. For example, 0 becomes 1 and 10000 becomes 5000.
return connection.Query<AuditEntry>(string.Format(AuditFilteredSql, string.Join(" AND ", where)),
new {from = query.From, to = query.To, like, nodeIds = ids, top = Math.Clamp(query.Top, 1, 5000)}).ToList();
}
}

/// <summary>
/// Returns null when the node has no inventory row.
/// </summary>
public InventoryRecord GetInventory(string nodeId)
{
using (System.Data.Common.DbConnection connection = Open()) {
return connection.QueryFirstOrDefault<InventoryRecord>(
"SELECT NodeId, CollectedAt, CollectedBy, DataJson FROM RcmInventory WHERE NodeId = @nodeId", new {nodeId});
}
}

/// <summary>
/// A null argument returns every row. Otherwise distinct ids are queried in chunks of 500 to bound
/// the IN list, and an empty collection runs no query.
/// </summary>
public List<InventoryRecord> GetInventories(IReadOnlyCollection<string> nodeIds = null)
{
using (System.Data.Common.DbConnection connection = Open()) {
if (nodeIds == null) {
return connection.Query<InventoryRecord>(
"SELECT NodeId, CollectedAt, CollectedBy, DataJson FROM RcmInventory").ToList();
}
var list = new List<InventoryRecord>();
foreach (string[] part in nodeIds.Distinct().Chunk(500)) {
list.AddRange(connection.Query<InventoryRecord>(
"SELECT NodeId, CollectedAt, CollectedBy, DataJson FROM RcmInventory WHERE " + InList("NodeId", "ids"), new {ids = part}));
}
return list;
}
}

/// <summary>
/// The status is derived from the parsed data before any connection opens, so invalid data throws
/// before anything is written. The inventory row and status row are then replaced in one
/// transaction.
/// </summary>
public void SaveInventory(InventoryRecord record)
{
if (string.IsNullOrEmpty(record.NodeId)) throw new ArgumentException(L.T("core.store.inventoryNoNode"));
// The limit counts characters of the JSON string, 2,097,152 of them.
if (record.DataJson.Length > 2097152) throw new ArgumentException(L.T("core.store.inventoryTooLarge"));
var status = InventoryStatus.From(record.NodeId, record.CollectedAt, record.Data());
using (System.Data.Common.DbConnection connection = Open()) {
using (System.Data.Common.DbTransaction tx = connection.BeginTransaction()) {
connection.Execute("DELETE FROM RcmInventory WHERE NodeId = @NodeId", new {record.NodeId}, transaction: tx);
connection.Execute("INSERT INTO RcmInventory (NodeId, CollectedAt, CollectedBy, DataJson) VALUES (@NodeId, @CollectedAt, @CollectedBy, @DataJson)",
record, transaction: tx);
// The old status row's error columns are not copied onto the new row here, unlike the refresh in
// GetInventoryStatuses.
connection.Execute("DELETE FROM RcmInventoryStatus WHERE NodeId = @NodeId", new {record.NodeId}, transaction: tx);
InsertStatus(connection, status, tx);
tx.Commit();
}
}
}

/// <summary>
/// First repairs status rows that are out of date with their inventory, then returns every status
/// row. This includes failure-only rows for nodes that have no inventory.
/// </summary>
public List<InventoryStatus> GetInventoryStatuses()
{
using (System.Data.Common.DbConnection connection = Open()) {
// Selects nodes with no status row, with a status row lacking CollectedAt (such as one written by
// SaveInventoryFailure), or with a status row from a different collection.
const string sql = "SELECT i.NodeId FROM RcmInventory i "
+ "LEFT JOIN RcmInventoryStatus s ON s.NodeId = i.NodeId WHERE s.NodeId IS NULL OR s.CollectedAt IS NULL OR s.CollectedAt <> i.CollectedAt";
// Stale nodes are handled 100 at a time, each batch in its own transaction.
foreach (string[] part in connection.Query<string>(sql).ToList().Chunk(100)) {
var inventories = connection.Query<InventoryRecord>(
"SELECT NodeId, CollectedAt, CollectedBy, DataJson FROM RcmInventory WHERE " + InList("NodeId", "ids"), new {ids = part}).ToList();
var existing = connection.Query<InventoryStatus>(
"SELECT NodeId, CollectedAt, MinFreePercent, WorstDisk, WorstFreeGb, WorstSizeGb, LastError, LastErrorAt, LastErrorBy, BackupSources, BackupLastSuccess, BackupFailed, BackupMissing, BackupWorst "
+ "FROM RcmInventoryStatus WHERE " + InList("NodeId", "ids"), new {ids = part}).ToDictionary(s => s.NodeId, StringComparer.Ordinal);
using (System.Data.Common.DbTransaction tx = connection.BeginTransaction()) {
foreach (InventoryRecord inventory in inventories) {
InventoryStatus status = InventoryStatus.From(inventory.NodeId, inventory.CollectedAt, inventory.Data());
// The rebuilt row keeps the last recorded collection error instead of losing it.
if (existing.TryGetValue(inventory.NodeId, out InventoryStatus previous)) {
status.LastError = previous.LastError;
status.LastErrorAt = previous.LastErrorAt;
status.LastErrorBy = previous.LastErrorBy;
}
connection.Execute("DELETE FROM RcmInventoryStatus WHERE NodeId = @NodeId", new {inventory.NodeId}, transaction: tx);
InsertStatus(connection, status, tx);
}
tx.Commit();
}
}
return connection.Query<InventoryStatus>(
"SELECT NodeId, CollectedAt, MinFreePercent, WorstDisk, WorstFreeGb, WorstSizeGb, LastError, LastErrorAt, LastErrorBy, BackupSources, BackupLastSuccess, BackupFailed, BackupMissing, BackupWorst FROM RcmInventoryStatus").ToList();
}
}

/// <summary>
/// Records a collection error on a node's status row, creating the row if it does not exist. The
/// timestamp is UTC in round-trip "o" format, and a null trimmed error is stored as "?".
/// </summary>
public void SaveInventoryFailure(string nodeId, string error, string by)
{
if (string.IsNullOrEmpty(nodeId)) throw new ArgumentException(L.T("core.store.inventoryNoNode"));
var state = new
{
nodeId, error = InventoryStatus.TrimError(error) ?? "?", at = DateTime.UtcNow.ToString("o"), by = by,
};
using (System.Data.Common.DbConnection connection = Open()) {
int changed = connection.Execute(
"UPDATE RcmInventoryStatus SET LastError = @error, LastErrorAt = @at, LastErrorBy = @by WHERE NodeId = @nodeId", state);
// An existing row was updated, so no insert is needed.
if (changed > 0) return;
try {
// This runs without a transaction. If the insert fails with a DbException, such as when the row
// was created meanwhile, the update is tried once more.
InsertStatus(connection, new InventoryStatus {NodeId = nodeId, LastError = state.error, LastErrorAt = state.at, LastErrorBy = by}, null);
} catch (System.Data.Common.DbException) {
connection.Execute(
"UPDATE RcmInventoryStatus SET LastError = @error, LastErrorAt = @at, LastErrorBy = @by WHERE NodeId = @nodeId", state);
}
}
}

/// <summary>
/// Despite the constant's name, this is a plain INSERT. Callers delete the row first or handle the
/// insert failing.
/// </summary>
private static void InsertStatus(System.Data.Common.DbConnection connection, InventoryStatus status, System.Data.Common.DbTransaction transaction)
{
const string UpsertSql = "INSERT INTO RcmInventoryStatus (NodeId, CollectedAt, MinFreePercent, WorstDisk, WorstFreeGb, WorstSizeGb, LastError, LastErrorAt, LastErrorBy, "
+ "BackupSources, BackupLastSuccess, BackupFailed, BackupMissing, BackupWorst) "
+ "VALUES (@NodeId, @CollectedAt, @MinFreePercent, @WorstDisk, @WorstFreeGb, @WorstSizeGb, @LastError, @LastErrorAt, @LastErrorBy, "
+ "@BackupSources, @BackupLastSuccess, @BackupFailed, @BackupMissing, @BackupWorst)";
connection.Execute(UpsertSql, status, transaction: transaction);
}

/// <summary>
/// UpdatedAt is written in ISO "o" format, so ordinal descending order puts the newest first.
/// </summary>
public List<KbArticle> GetKbArticles(string clientId)
{
using (System.Data.Common.DbConnection connection = Open()) {
return connection.Query<KbArticle>(
"SELECT Id, ClientId, NodeId, Title, Body, Tags, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version FROM RcmKbArticles WHERE ClientId = @clientId",
new {clientId}).OrderByDescending(article => article.UpdatedAt, StringComparer.Ordinal).ToList();
}
}

/// <summary>
/// The Body column is not selected and every Body is set to "", so index entries carry no article
/// text. A null argument returns all articles; ids are otherwise queried in chunks of 500.
/// </summary>
public List<KbArticle> GetKbIndex(IReadOnlyCollection<string> clientIds = null)
{
using (System.Data.Common.DbConnection connection = Open()) {
List<KbArticle> list;
if (clientIds == null)
{
list = connection.Query<KbArticle>(
"SELECT Id, ClientId, NodeId, Title, Tags, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version FROM RcmKbArticles").ToList();
}
else
{
list = new List<KbArticle>();
foreach (string[] part in clientIds.Distinct().Chunk(500)) {
list.AddRange(connection.Query<KbArticle>(
"SELECT Id, ClientId, NodeId, Title, Tags, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version FROM RcmKbArticles WHERE " + InList("ClientId", "ids"),
new {ids = part}));
}
}
foreach (KbArticle article in list) article.Body = "";
return list.OrderByDescending(article => article.UpdatedAt, StringComparer.Ordinal).ToList();
}
}

public KbArticle GetKbArticle(string articleId)
{
using (System.Data.Common.DbConnection connection = Open()) {
return connection.QueryFirstOrDefault<KbArticle>(
"SELECT Id, ClientId, NodeId, Title, Body, Tags, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version FROM RcmKbArticles WHERE Id = @articleId",
new {articleId});
}
}

/// <summary>
/// Ordinary saves pass no forced action, so the history action is "create" or "update".
/// </summary>
public KbArticle SaveKbArticle(KbArticle article) => SaveKbArticle(article, null);

/// <summary>
/// Normalize returns a localization key for an error, or null when the article is valid. The
/// lookup, write and history insert share one transaction.
/// </summary>
private KbArticle SaveKbArticle(KbArticle article, string forcedAction)
{
string invalid = article.Normalize();
if (invalid != null) throw new ArgumentException(L.T(invalid));
if (string.IsNullOrEmpty(article.ClientId)) throw new ArgumentException(L.T("knowledge.errors.noClient"));
string now = DateTime.UtcNow.ToString("o");
using (System.Data.Common.DbConnection connection = Open()) {
using (System.Data.Common.DbTransaction tx = connection.BeginTransaction()) {
var existing = connection.QueryFirstOrDefault<KbArticle>(
"SELECT Id, ClientId, NodeId, Title, Body, Tags, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version FROM RcmKbArticles WHERE Id = @Id",
new {article.Id}, transaction: tx);
string action;
if (existing == null)
{
// new article: a save from an existing copy means it was deleted → do not resurrect
if (article.Version > 0) throw new ConcurrencyException(L.T("knowledge.errors.deleted"), null, null, true);
// A new article starts at version 1, with created and updated set to the same time and actor.
article.Version = 1;
article.CreatedAt = article.UpdatedAt = now;
article.CreatedBy = article.UpdatedBy = Actor;
connection.Execute(
"INSERT INTO RcmKbArticles (Id, ClientId, NodeId, Title, Body, Tags, CreatedAt, CreatedBy, UpdatedAt, UpdatedBy, Version) "
+ "VALUES (@Id, @ClientId, @NodeId, @Title, @Body, @Tags, @CreatedAt, @CreatedBy, @UpdatedAt, @UpdatedBy, @Version)",
article, transaction: tx);
action = forcedAction ?? "create";
}
else
{
// Optimistic check: the caller's Version must match the stored one. For example, stored 3 and
// caller 3 saves as 4, while caller 2 throws with the last editor and time.
if (existing.Version != article.Version) {
throw new ConcurrencyException(L.T("knowledge.errors.changed"), existing.UpdatedBy, existing.UpdatedAt, false);
}
// An article cannot move to another client.
if (existing.ClientId != article.ClientId) throw new ArgumentException(L.T("knowledge.errors.clientChanged"));
// An unchanged save returns the stored article without bumping the version or adding history. A
// forced action such as "restore" always writes.
if (forcedAction == null && existing.Title == article.Title && existing.Body == article.Body
&& existing.Tags == article.Tags && existing.NodeId == article.NodeId) {
tx.Rollback();
return existing;
}
article.CreatedAt = existing.CreatedAt;
article.CreatedBy = existing.CreatedBy;
article.UpdatedAt = now;
article.UpdatedBy = Actor;
article.Version = existing.Version + 1;
connection.Execute(
"UPDATE RcmKbArticles SET NodeId = @NodeId, Title = @Title, Body = @Body, Tags = @Tags, "
+ "UpdatedAt = @UpdatedAt, UpdatedBy = @UpdatedBy, Version = @Version WHERE Id = @Id",
article, transaction: tx);
action = forcedAction ?? "update";
}
// The snapshot stores the new version number, so each version has one history row.
connection.Execute(
"INSERT INTO RcmKbVersions (ArticleId, Version, Title, Body, Tags, NodeId, ChangedAt, ChangedBy, Action) VALUES (@ArticleId, @Version, @Title, @Body, @Tags, @NodeId, @ChangedAt, @ChangedBy, @Action)",
KbArticleVersion.From(article, action), transaction: tx);
tx.Commit();
return article;
}
}
}

/// <summary>
/// Copies an older version's content onto the current article and saves it as "restore". For
/// example, current 5, restoring 2 with expectedVersion 5 yields version 6. The reads happen
/// outside the save transaction, and the version check inside it catches changes made in between.
/// </summary>
public KbArticle RestoreKbArticle(string articleId, int version, int expectedVersion)
{
KbArticle existing = GetKbArticle(articleId) ?? throw new ConcurrencyException(L.T("knowledge.errors.deleted"), null, null, true);
var target = GetKbHistory(articleId).FirstOrDefault(v => v.Version == version)
?? throw new ArgumentException(L.T("knowledge.errors.versionNotFound"));
existing.Title = target.Title;
existing.Body = target.Body;
existing.Tags = target.Tags;
existing.NodeId = target.NodeId;
// Putting the caller's expected version here makes SaveKbArticle compare against what the caller
// last saw.
existing.Version = expectedVersion;
return SaveKbArticle(existing, "restore");
}

/// <summary>
/// Images and versions are deleted before the article so rows referring to it go first. All three
/// deletes commit together.
/// </summary>
public void DeleteKbArticle(string articleId)
{
using (System.Data.Common.DbConnection connection = Open()) {
using (System.Data.Common.DbTransaction tx = connection.BeginTransaction()) {
connection.Execute("DELETE FROM RcmKbImages WHERE ArticleId = @articleId", new {articleId}, transaction: tx);
connection.Execute("DELETE FROM RcmKbVersions WHERE ArticleId = @articleId", new {articleId}, transaction: tx);
connection.Execute("DELETE FROM RcmKbArticles WHERE Id = @articleId", new {articleId}, transaction: tx);
tx.Commit();
}
}
}
}
}
