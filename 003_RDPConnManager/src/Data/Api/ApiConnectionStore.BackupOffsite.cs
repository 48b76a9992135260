/*
 * Extension methods on ApiConnectionStore that forward each off-site backup operation to the
 * server by method name through RawCall, with any arguments wrapped in an anonymous object. When
 * RawCall returns null, the status and run-state calls return a new default object instead, so
 * callers never receive null. Authorising a target is the only call that throws on a null reply.
 */
using System.Net.Http.Json;
using RDPConnManager.Localization;
using RDPConnManager.Models;

namespace RDPConnManager.Data.Api;

/// <summary>
/// Off-site backup settings, recovery password, target tests, runs and target authorisation,
/// called over the server API. Used only by BackupOffsite*Dialog.
/// </summary>
public static class BackupOffsiteApi
{
    public static BackupOffsiteStatus GetBackupOffsite(this ApiConnectionStore api)
        => api.RawCall<BackupOffsiteStatus>("GetBackupOffsite") ?? new BackupOffsiteStatus();

    /// <summary>
    /// The settings object is sent under the property name settings.
    /// </summary>
    public static BackupOffsiteStatus SaveBackupOffsite(this ApiConnectionStore api, BackupOffsiteSettings settings)
        => api.RawCall<BackupOffsiteStatus>("SaveBackupOffsite", new { settings }) ?? new BackupOffsiteStatus();

    /// <summary>
    /// The password and its repetition are both sent to the server.
    /// </summary>
    public static BackupOffsiteStatus SetBackupRecoveryPassword(this ApiConnectionStore api, string password, string repeat)
        => api.RawCall<BackupOffsiteStatus>("SetBackupRecoveryPassword", new { password, repeat })
           ?? new BackupOffsiteStatus();

    /// <summary>
    /// Unlike send and verify, a null reply here yields a run state carrying the localized no-reply
    /// message.
    /// </summary>
    public static BackupRunState TestBackupTarget(this ApiConnectionStore api, string id)
        => api.RawCall<BackupRunState>("TestBackupTarget", new { id })
           ?? new BackupRunState { Message = L.T("core.api.noReply") };

    public static BackupRunState SendBackupNow(this ApiConnectionStore api, string id)
        => api.RawCall<BackupRunState>("SendBackupNow", new { id }) ?? new BackupRunState();

    public static BackupRunState VerifyBackupNow(this ApiConnectionStore api, string id)
        => api.RawCall<BackupRunState>("VerifyBackupNow", new { id }) ?? new BackupRunState();

    /// <summary>
    /// A null reply throws InvalidOperationException with a localized message.
    /// </summary>
    public static BackupDeviceCode AuthorizeBackupTarget(this ApiConnectionStore api, string id)
        => api.RawCall<BackupDeviceCode>("AuthorizeBackupTarget", new { id })
           ?? throw new InvalidOperationException(L.T("core.api.noCode"));
}
