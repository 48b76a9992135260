using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Registers;

/// <summary>The registers (certificates, owners, access reviews) as the views call them.</summary>
public interface IRegistryApi
{
    List<CertificateEntry> GetCertificates(string? nodeId = null);
    CertificateEntry? GetCertificate(string id);
    CertificateEntry ImportCertificate(CertificateImportRequest request);
    CertificateEntry SaveCertificate(CertificateEntry entry);
    void DeleteCertificate(string id);
    CertificateEntry RevokeCertificate(string id, CertificateRevocationReason reason, string? note);
    CertificateEntry RestoreCertificate(string id);
    CertificateEntry CreateCertificateRequest(CertificateSigningRequest request);
    CertificateEntry CompleteCertificateRequest(string id, string fileName, string data);
    CertificateFile ExportCertificateKey(string id, string format, string? password = null);
    CertificateFetchResult FetchHostCertificate(string? nodeId, string host, int? port, bool direct = false);
    CertificatePolicy GetCertificatePolicy();
    CertificatePolicy SaveCertificatePolicy(CertificatePolicy policy);
    OwnerRegisterRow? GetClientOwners(string clientId);
    OwnerRegisterRow SaveClientOwners(string clientId, ClientOwners owners);
    List<OwnerRegisterRow> GetOwnerRegister();
    ReportFile ExportOwnerRegister();
    List<AccessReview> GetAccessReviews(string? clientId = null, bool mine = false);
    AccessReview? GetAccessReview(string id);
    AccessReview StartAccessReview(string clientId, string? reviewerUserId = null, int dueDays = 14);
    AccessReview DecideAccessReviewItem(string reviewId, string itemId,
        AccessReviewDecision decision, string? justification);
    AccessReview CompleteAccessReview(string id, string? note = null);
    AccessReview CancelAccessReview(string id, string? note = null);
    ReportFile ExportAccessReview(string id);
    List<AppUser> GetUsers();
}
