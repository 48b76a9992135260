/*
 * Implements IRegistryApi by handing each call, with its arguments unchanged, to the
 * ApiConnectionStore given to the constructor. It covers certificates and the certificate policy,
 * client owners and the owner register, access reviews, and users. The class holds no state
 * besides the store, so results, defaults applied downstream and exceptions all come straight from
 * the store.
 */
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Registers;

/// <summary>Rejestry w trybie API: kazde wywolanie przekazywane jest do ApiConnectionStore.</summary>
public sealed class ApiRegistryApi : IRegistryApi
{
    /// <summary>
    /// Every member reads this store, and it is assigned only in the constructor.
    /// </summary>
    private readonly ApiConnectionStore _api;
    public ApiRegistryApi(ApiConnectionStore api) => _api = api;

    // CA
    public List<CertificateEntry> GetCertificates(string? nodeId = null) => _api.GetCertificates(nodeId);
    public CertificateEntry? GetCertificate(string id) => _api.GetCertificate(id);
    public CertificateEntry ImportCertificate(CertificateImportRequest request)
        => _api.ImportCertificate(request);
    public CertificateEntry SaveCertificate(CertificateEntry entry) => _api.SaveCertificate(entry);
    public void DeleteCertificate(string id) => _api.DeleteCertificate(id);
    /// <summary>
    /// The reason and the optional note go to the store unchanged; the returned entry is whatever
    /// the store reports after the change.
    /// </summary>
    public CertificateEntry RevokeCertificate(string id, CertificateRevocationReason reason, string? note)
        => _api.RevokeCertificate(id, reason, note);
    public CertificateEntry RestoreCertificate(string id) => _api.RestoreCertificate(id);
    public CertificateEntry CreateCertificateRequest(CertificateSigningRequest request)
        => _api.CreateCertificateRequest(request);
    public CertificateEntry CompleteCertificateRequest(string id, string fileName, string data)
        => _api.CompleteCertificateRequest(id, fileName, data);
    /// <summary>
    /// When the caller omits the password, null is forwarded rather than an empty string.
    /// </summary>
    public CertificateFile ExportCertificateKey(string id, string format, string? password = null)
        => _api.ExportCertificateKey(id, format, password);
    /// <summary>
    /// The port may be null and direct defaults to false; both reach the store as given.
    /// </summary>
    public CertificateFetchResult FetchHostCertificate(string? nodeId, string host, int? port, bool direct = false)
        => _api.FetchHostCertificate(nodeId, host, port, direct);
    public CertificatePolicy GetCertificatePolicy() => _api.GetCertificatePolicy();
    public CertificatePolicy SaveCertificatePolicy(CertificatePolicy policy)
        => _api.SaveCertificatePolicy(policy);

    // wlasciciele
    public OwnerRegisterRow? GetClientOwners(string clientId) => _api.GetClientOwners(clientId);
    public OwnerRegisterRow SaveClientOwners(string clientId, ClientOwners owners)
        => _api.SaveClientOwners(clientId, owners);
    public List<OwnerRegisterRow> GetOwnerRegister() => _api.GetOwnerRegister();
    public ReportFile ExportOwnerRegister() => _api.ExportOwnerRegister();

    // recertyfikacje
    public List<AccessReview> GetAccessReviews(string? clientId = null, bool mine = false)
        => _api.GetAccessReviews(clientId, mine);
    public AccessReview? GetAccessReview(string id) => _api.GetAccessReview(id);
    /// <summary>
    /// The defaults of no reviewer and 14 due days are applied at this interface and passed on
    /// explicitly, so the store always receives a concrete dueDays.
    /// </summary>
    public AccessReview StartAccessReview(string clientId, string? reviewerUserId = null, int dueDays = 14)
        => _api.StartAccessReview(clientId, reviewerUserId, dueDays);
    /// <summary>
    /// Each decision is made on one item of one review, and the updated review comes back from the
    /// store.
    /// </summary>
    public AccessReview DecideAccessReviewItem(string reviewId, string itemId,
        AccessReviewDecision decision, string? justification)
        => _api.DecideAccessReviewItem(reviewId, itemId, decision, justification);
    public AccessReview CompleteAccessReview(string id, string? note = null)
        => _api.CompleteAccessReview(id, note);
    public AccessReview CancelAccessReview(string id, string? note = null)
        => _api.CancelAccessReview(id, note);
    public ReportFile ExportAccessReview(string id) => _api.ExportAccessReview(id);

    // uzytkownicy
    public List<AppUser> GetUsers() => _api.GetUsers();
}
