using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

/// <summary>API → SIEM export, API keys, and tamper-evidence. <i>API mode only.</i></summary>
public interface IAuditApi
{
    SiemConfig GetSiemSettings();
    SiemConfig SaveSiemSettings(SiemSettings settings);
    SiemTestResult TestSiem(SiemSettings settings);
    List<SiemApiKey> GetSiemApiKeys();
    SiemApiKeyCreated CreateSiemApiKey(string name);
    void RevokeSiemApiKey(string id);

    /// <summary>Re-walks the audit hash chain and re-checks every recording one more.</summary>
    AuditIntegrityResult VerifyAuditIntegrity();

    /// <summary>Re-checks one recording against the SHA-256 the server put on the event when it closed the log.</summary>
    RecordingIntegrityResult VerifyRecording(string sessionId);
}
