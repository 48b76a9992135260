/*
 * Client-side wrappers for server RPC methods covering network scans, bulk node import, inventory
 * collection accounts and schedule, certificates, the owner register, access reviews, password
 * rotation and SMS inboxes. Each member goes through the class's Call, which seals the arguments
 * with the session key, posts them to api/rpc and retries once after a re-sign-in. Most wrappers
 * then decide what a null reply becomes: an empty list, a default object, the argument passed in,
 * or an InvalidOperationException. ImportNodes and UpsertMany also copy the server's version
 * stamps back onto the local nodes, with a per-node fallback for servers that lack ImportNodes.
 */
using System.Text.Json;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Data.Api;

public sealed partial class ApiConnectionStore
{
    /// <summary>
    /// A null reply becomes a default HaStatus, so callers can read the result without a null
    /// check.
    /// </summary>
    public HaStatus GetHaStatus() => Call<HaStatus>("GetHaStatus") ?? new HaStatus();

    /// <summary>
    /// The raw JSON result is left for the caller to interpret; with no fallback, a null server
    /// result comes back as default(JsonElement), whose ValueKind is Undefined.
    /// </summary>
    public JsonElement ScanNetwork(string scopeId, string range, bool reverseDns) =>
        Call<JsonElement>("ScanNetwork", new { scopeId, range, reverseDns });

    /// <summary>Saves many nodes in one call and copies the server's version stamps back onto them.</summary>
    public void ImportNodes(IReadOnlyList<ConnectionNode> nodes, string summary)
    {
        // SyncJson runs on every node before the batch is serialized, the same preparation Upsert
        // does before it sends a single node.
        foreach (var node in nodes) node.SyncJson();
        // A null reply counts as an empty list, so no stamps are copied; ToDictionary throws
        // ArgumentException if the reply holds two nodes with the same Id.
        var saved = (Call<List<ConnectionNode>>("ImportNodes", new { nodes, summary }) ?? []).ToDictionary(n => n.Id);
        foreach (var node in nodes)
        {
            // Nodes missing from the reply keep their old Version and Modified fields; for
            // example, sending three nodes and getting two back leaves the third untouched.
            if (saved.TryGetValue(node.Id, out var v))
            {
                // Only the server-assigned stamps are copied, and the rest of the local node stays
                // as the caller built it, so later saves from this object carry the server's
                // version.
                node.Version = v.Version; node.ModifiedAt = v.ModifiedAt; node.ModifiedBy = v.ModifiedBy;
            }
        }
    }

    /// <summary>Batch save; a server without ImportNodes gets the nodes one by one.</summary>
    public void UpsertMany(IReadOnlyList<ConnectionNode> nodes)
    {
        // An empty summary is sent. Only an InvalidOperationException that
        // ApiErrors.IsUnknownMethod recognises falls back; any other failure propagates unchanged.
        try { ImportNodes(nodes, ""); }
        catch (InvalidOperationException ex) when (ApiErrors.IsUnknownMethod(ex))
        {
            // Each Upsert is its own round trip with its own Citrix check and stamp copy, so a
            // failure partway leaves the earlier nodes saved and the later ones unsent.
            foreach (var node in nodes) Upsert(node);
        }
    }

    // ---- inventory collection accounts and schedule

    public InventoryAccount? GetInventoryAccount(string clientId) =>
        Call<InventoryAccount?>("GetInventoryAccount", new { clientId });

    public List<InventoryAccount> GetInventoryAccounts() =>
        Call<List<InventoryAccount>>("GetInventoryAccounts", new { }) ?? [];

    /// <summary>
    /// The password travels as an ordinary argument inside the sealed RPC payload; there is no null
    /// fallback here, unlike the neighbouring getters.
    /// </summary>
    public InventoryAccount SetInventoryAccount(string clientId, string username, string domain, string password, bool https) =>
        Call<InventoryAccount>("SetInventoryAccount", new { clientId, username, domain, password, https });

    public void DeleteInventoryAccount(string clientId) => Call("DeleteInventoryAccount", new { clientId });

    /// <summary>
    /// A null reply gives a default InventoryAccountTest instead of null.
    /// </summary>
    public InventoryAccountTest TestInventoryAccount(string nodeId) =>
        Call<InventoryAccountTest>("TestInventoryAccount", new { nodeId }) ?? new InventoryAccountTest();

    /// <summary>
    /// check is forwarded as given; a null reply gives an empty status object.
    /// </summary>
    public InventoryWorkerStatus GetInventoryWorkerStatus(bool check = false) =>
        Call<InventoryWorkerStatus>("GetInventoryWorkerStatus", new { check }) ?? new InventoryWorkerStatus();

    public InventoryScheduleSettings GetInventorySchedule() =>
        Call<InventoryScheduleSettings>("GetInventorySchedule", new { }) ?? new InventoryScheduleSettings();

    /// <summary>
    /// If the server returns nothing, the caller's own settings object is handed back, so the
    /// result cannot be told apart from a confirmed save.
    /// </summary>
    public InventoryScheduleSettings SaveInventorySchedule(InventoryScheduleSettings settings) =>
        Call<InventoryScheduleSettings>("SaveInventorySchedule", new { settings }) ?? settings;

    /// <summary>
    /// max goes to the server unchanged; a null reply gives an empty InventoryDue.
    /// </summary>
    public InventoryDue GetInventoryDue(int max) => Call<InventoryDue>("GetInventoryDue", new { max }) ?? new InventoryDue();

    public void ReportInventoryResult(string nodeId, string? error, string? kind) =>
        Call("ReportInventoryResult", new { nodeId, error, kind });

    /// <summary>
    /// Reports through ReportInventoryResult with a null kind, so only nodeId and error reach the
    /// server.
    /// </summary>
    public void SaveInventoryFailure(string nodeId, string error, string by) => ReportInventoryResult(nodeId, error, null);

    public InventorySummary GetInventorySummary() =>
        Call<InventorySummary>("GetInventorySummary", new { }) ?? new InventorySummary();

    public List<InventoryHostHit> SearchInventoryHosts(string query, int limit = 20) =>
        Call<List<InventoryHostHit>>("SearchInventoryHosts", new { query, limit }) ?? [];

    // ---- certificates

    public List<CertificateEntry> GetCertificates(string? nodeId = null) =>
        Call<List<CertificateEntry>>("GetCertificates", new { nodeId }) ?? [];
    /// <summary>
    /// Certificate calls that must return an entry throw InvalidOperationException with the bare
    /// RPC method name as the message when the server replies with null.
    /// </summary>
    public CertificateEntry GetCertificate(string id) =>
        Call<CertificateEntry>("GetCertificate", new { id }) ?? throw new InvalidOperationException("GetCertificate");
    public CertificateEntry ImportCertificate(CertificateImportRequest request) =>
        Call<CertificateEntry>("ImportCertificate", new { request }) ?? throw new InvalidOperationException("ImportCertificate");
    /// <summary>
    /// Save calls in this section fall back to the argument itself on a null reply instead of
    /// throwing.
    /// </summary>
    public CertificateEntry SaveCertificate(CertificateEntry entry) =>
        Call<CertificateEntry>("SaveCertificate", new { entry }) ?? entry;
    public void DeleteCertificate(string id) => Call("DeleteCertificate", new { id });
    public CertificateEntry RevokeCertificate(string id, CertificateRevocationReason reason, string? note) =>
        Call<CertificateEntry>("RevokeCertificate", new { id, reason, note }) ?? throw new InvalidOperationException("RevokeCertificate");
    public CertificateEntry RestoreCertificate(string id) =>
        Call<CertificateEntry>("RestoreCertificate", new { id }) ?? throw new InvalidOperationException("RestoreCertificate");
    public CertificateEntry CreateCertificateRequest(CertificateSigningRequest request) =>
        Call<CertificateEntry>("CreateCertificateRequest", new { request }) ?? throw new InvalidOperationException("CreateCertificateRequest");
    public CertificateEntry CompleteCertificateRequest(string id, string fileName, string data) =>
        Call<CertificateEntry>("CompleteCertificateRequest", new { id, fileName, data }) ?? throw new InvalidOperationException("CompleteCertificateRequest");
    public CertificateFile ExportCertificateKey(string id, string format, string? password = null) =>
        Call<CertificateFile>("ExportCertificateKey", new { id, format, password }) ?? throw new InvalidOperationException("ExportCertificateKey");
    public CertificateFetchResult FetchHostCertificate(string nodeId, string host, int? port, bool direct = false) =>
        Call<CertificateFetchResult>("FetchHostCertificate", new { nodeId, host, port, direct }) ?? throw new InvalidOperationException("FetchHostCertificate");
    public CertificatePolicy GetCertificatePolicy() => Call<CertificatePolicy>("GetCertificatePolicy") ?? new CertificatePolicy();
    public CertificatePolicy SaveCertificatePolicy(CertificatePolicy policy) =>
        Call<CertificatePolicy>("SaveCertificatePolicy", new { policy }) ?? policy;

    /// <summary>
    /// Owner-register calls follow the same rule: a null reply throws, with the method name as the
    /// message.
    /// </summary>
    public OwnerRegisterRow GetClientOwners(string clientId) =>
        Call<OwnerRegisterRow>("GetClientOwners", new { clientId }) ?? throw new InvalidOperationException("GetClientOwners");
    public OwnerRegisterRow SaveClientOwners(string clientId, ClientOwners owners) =>
        Call<OwnerRegisterRow>("SaveClientOwners", new { clientId, owners }) ?? throw new InvalidOperationException("SaveClientOwners");
    public List<OwnerRegisterRow> GetOwnerRegister() => Call<List<OwnerRegisterRow>>("GetOwnerRegister") ?? [];
    public ReportFile ExportOwnerRegister() => Call<ReportFile>("ExportOwnerRegister") ?? throw new InvalidOperationException("ExportOwnerRegister");

    /// <summary>
    /// A null clientId and mine = false are both sent, leaving all filtering to the server.
    /// </summary>
    public List<AccessReview> GetAccessReviews(string? clientId = null, bool mine = false) =>
        Call<List<AccessReview>>("GetAccessReviews", new { clientId, mine }) ?? [];
    public AccessReview GetAccessReview(string id) => Call<AccessReview>("GetAccessReview", new { id }) ?? throw new InvalidOperationException("GetAccessReview");
    public AccessReview StartAccessReview(string clientId, string? reviewerUserId = null, int dueDays = 14) =>
        Call<AccessReview>("StartAccessReview", new { clientId, reviewerUserId, dueDays }) ?? throw new InvalidOperationException("StartAccessReview");
    public AccessReview DecideAccessReviewItem(string reviewId, string itemId, AccessReviewDecision decision, string? justification) =>
        Call<AccessReview>("DecideAccessReviewItem", new { reviewId, itemId, decision, justification }) ?? throw new InvalidOperationException("DecideAccessReviewItem");
    public AccessReview CompleteAccessReview(string id, string? note = null) =>
        Call<AccessReview>("CompleteAccessReview", new { id, note }) ?? throw new InvalidOperationException("CompleteAccessReview");
    public AccessReview CancelAccessReview(string id, string? note = null) =>
        Call<AccessReview>("CancelAccessReview", new { id, note }) ?? throw new InvalidOperationException("CancelAccessReview");
    public ReportFile ExportAccessReview(string id) => Call<ReportFile>("ExportAccessReview", new { id }) ?? throw new InvalidOperationException("ExportAccessReview");

    /// <summary>Inventory record of one node; null when nothing has been collected.</summary>
    public InventoryRecord? GetInventory(string nodeId) => Call<InventoryRecord?>("GetInventory", new { nodeId });

    /// <summary>
    /// Inventory records of the given nodes; no nodes = everything the caller can see.
    /// </summary>
    public List<InventoryRecord> GetInventories(IReadOnlyCollection<string>? nodeIds = null) =>
        Call<List<InventoryRecord>>("GetInventories", new { nodeIds }) ?? [];

    /// <summary>
    /// Only NodeId and DataJson are sent, under the argument names nodeId and dataJson; no other
    /// field of the record is transmitted.
    /// </summary>
    public void SaveInventory(InventoryRecord record) =>
        Call("SaveInventory", new { nodeId = record.NodeId, dataJson = record.DataJson });

    public List<InventoryHit> SearchInventory(string? program, string? version) =>
        Call<List<InventoryHit>>("SearchInventory", new { program, version }) ?? [];

    /// <summary>Wake-on-LAN through the server for a node; returns the server's answer ("" when none).</summary>
    public string WakeOnLan(string nodeId, string mac, string broadcast) =>
        Call<string>("WakeOnLan", new { nodeId, mac, broadcast }) ?? "";

    // ---- remote actions

    /// <summary>Writes an audit entry for a remote action performed on a node.</summary>
    public void AuditRemoteAction(string nodeId, string action, string details) =>
        Call("AuditRemoteAction", new { nodeId, action, details });

    // ---- password rotation policies

    /// <summary>Status of the password rotation worker.</summary>
    public RotationStatus GetRotationStatus() =>
        Call<RotationStatus>("GetRotationStatus") ?? new RotationStatus();

    /// <summary>
    /// Nullable with no fallback: a null reply comes back as null, meaning no policy for that
    /// entity.
    /// </summary>
    public RotationPolicy? GetRotationPolicy(string entityType, string entityId) =>
        Call<RotationPolicy?>("GetRotationPolicy", new { entityType, entityId });

    public List<RotationPolicy> GetRotationPolicies() => Call<List<RotationPolicy>>("GetRotationPolicies") ?? [];

    /// <summary>
    /// A null reply returns the passed policy unchanged.
    /// </summary>
    public RotationPolicy SaveRotationPolicy(RotationPolicy policy) =>
        Call<RotationPolicy>("SaveRotationPolicy", new { policy }) ?? policy;

    public void DeleteRotationPolicy(string id) => Call("DeleteRotationPolicy", new { id });

    /// <summary>
    /// RotateNow must yield the updated policy, so a null reply throws with the method name as the
    /// message.
    /// </summary>
    public RotationPolicy RotateNow(string id) =>
        Call<RotationPolicy>("RotateNow", new { id }) ?? throw new InvalidOperationException("RotateNow");

    /// <summary>
    /// policyId null and limit 50 are the defaults sent when the caller gives neither.
    /// </summary>
    public List<RotationRun> GetRotationRuns(string? policyId = null, int limit = 50) =>
        Call<List<RotationRun>>("GetRotationRuns", new { policyId, limit }) ?? [];

    /// <summary>Passwords with their age and due date, from server metadata.</summary>
    public List<PasswordAge> GetPasswordsDue(bool onlyDue = true) =>
        Call<List<PasswordAge>>("GetPasswordsDue", new { onlyDue }) ?? [];

    /// <summary>The same list as CSV, produced by the server.</summary>
    public string ExportPasswordsDueCsv(bool onlyDue = true) =>
        Call<string>("ExportPasswordsDueCsv", new { onlyDue }) ?? "";

    /// <summary>Marks a rotation as pending.</summary>
    public void SaveRotationPending(string id) => Call("SaveRotationPending", new { id });

    // ------------------------------------------------------------ SMS inboxes

    public List<SmsInbox> GetSmsInboxes() => Call<List<SmsInbox>>("GetSmsInboxes") ?? [];

    /// <summary>An edit (Id set) never rewrites the URL – only <see cref="RegenerateSmsWebhook"/> does.</summary>
    public SmsInbox SaveSmsInbox(SmsInbox inbox) => Call<SmsInbox>("SaveSmsInbox", new { inbox }) ?? inbox;

    public void DeleteSmsInbox(string id) => Call("DeleteSmsInbox", new { id });

    /// <summary>
    /// Regenerating has to produce webhook info, so a null reply throws rather than returning an
    /// empty object.
    /// </summary>
    public SmsWebhookInfo RegenerateSmsWebhook(string id) =>
        Call<SmsWebhookInfo>("RegenerateSmsWebhook", new { id }) ?? throw new InvalidOperationException("RegenerateSmsWebhook");

    /// <summary>
    /// before defaults to null and limit to 100; both go to the server, and a null reply gives an
    /// empty list.
    /// </summary>
    public List<SmsMessage> GetSmsMessages(string inboxId, string? before = null, int limit = 100) =>
        Call<List<SmsMessage>>("GetSmsMessages", new { inboxId, before, limit }) ?? [];

    public void DeleteSmsMessage(string id) => Call("DeleteSmsMessage", new { id });

    /// <summary>
    /// Returns the inbox the server sends back after the test; a null reply throws.
    /// </summary>
    public SmsInbox TestSmsInbox(string id) => Call<SmsInbox>("TestSmsInbox", new { id }) ?? throw new InvalidOperationException("TestSmsInbox");

    /// <summary>
    /// A null reply for the gateway's modems gives an empty list.
    /// </summary>
    public List<SmsModemInfo> GetSmsModems(string gatewayId) => Call<List<SmsModemInfo>>("GetSmsModems", new { gatewayId }) ?? [];
}
