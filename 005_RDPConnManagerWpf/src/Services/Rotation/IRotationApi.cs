using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Rotation;

/// <summary>The password rotation calls the rotation views make.</summary>
public interface IRotationApi
{
    RotationStatus GetRotationStatus();
    RotationPolicy? GetRotationPolicy(string entityType, string entityId);
    List<RotationPolicy> GetRotationPolicies();
    RotationPolicy SaveRotationPolicy(RotationPolicy policy);
    void DeleteRotationPolicy(string id);
    RotationPolicy RotateNow(string id);
    List<RotationRun> GetRotationRuns(string policyId, int limit);
    List<PasswordAge> GetPasswordsDue(bool onlyDue);
    string ExportPasswordsDueCsv(bool onlyDue);
    void SaveRotationPending(string id);
}
