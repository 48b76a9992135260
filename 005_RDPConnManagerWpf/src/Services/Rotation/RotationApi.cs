/*
 * Turns rotation data into what the WPF layer needs. ApiRotationApi exposes the API store through
 * the IRotationApi interface, and every call passes straight through with no caching or extra
 * checks. RotationText turns rotation enums and UTC timestamp strings into localized display text.
 * It also sorts exceptions into the expected kinds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Rotation;

/// <summary>Binds the live API store to the view model's seam.</summary>
public sealed class ApiRotationApi : IRotationApi
{
    /// <summary>
    /// The store that every member forwards to, unchanged; results and exceptions reach the caller
    /// as the store returns or throws them.
    /// </summary>
    private readonly ApiConnectionStore _api;

    public ApiRotationApi(ApiConnectionStore api)
    {
        _api = api;
    }

    public RotationStatus GetRotationStatus() => _api.GetRotationStatus();
    public RotationPolicy? GetRotationPolicy(string entityType, string entityId) =>
        _api.GetRotationPolicy(entityType, entityId);
    public List<RotationPolicy> GetRotationPolicies() => _api.GetRotationPolicies();
    public RotationPolicy SaveRotationPolicy(RotationPolicy policy) => _api.SaveRotationPolicy(policy);
    public void DeleteRotationPolicy(string id) => _api.DeleteRotationPolicy(id);
    public RotationPolicy RotateNow(string id) => _api.RotateNow(id);
    public List<RotationRun> GetRotationRuns(string policyId, int limit) =>
        _api.GetRotationRuns(policyId, limit);
    public List<PasswordAge> GetPasswordsDue(bool onlyDue) => _api.GetPasswordsDue(onlyDue);
    public string ExportPasswordsDueCsv(bool onlyDue) => _api.ExportPasswordsDueCsv(onlyDue);
    public void SaveRotationPending(string id) => _api.SaveRotationPending(id);
}

public static class RotationText
{
    /// <summary>
    /// The `is` type pattern also matches subclasses, so a FileNotFoundException counts as an
    /// IOException and is treated as expected. A plain OperationCanceledException is not matched,
    /// because only its TaskCanceledException subclass is listed.
    /// </summary>
    public static bool IsExpected(Exception ex) => ex is InvalidOperationException or UnauthorizedAccessException
        or NotSupportedException or System.Net.Http.HttpRequestException or System.IO.IOException
        or TaskCanceledException;

    /// <summary>
    /// Any enum value without its own arm, including values added later, falls to the "none" label.
    /// </summary>
    public static string SystemName(RotationSystem system) => system switch
    {
        RotationSystem.ActiveDirectory => L.T("rotation.system.activeDirectory"),
        RotationSystem.WindowsLocal => L.T("rotation.system.windowsLocal"),
        RotationSystem.Ssh => L.T("rotation.system.ssh"),
        RotationSystem.SqlServer => L.T("rotation.system.sqlServer"),
        RotationSystem.PostgreSql => L.T("rotation.system.postgreSql"),
        _ => L.T("rotation.system.none"),
    };

    /// <summary>
    /// A null result means no run has happened yet, so it shows the "never" text rather than a
    /// result name.
    /// </summary>
    public static string ResultName(RotationResult? result) => result switch
    {
        RotationResult.Ok => L.T("rotation.result.ok"),
        RotationResult.Failed => L.T("rotation.result.failed"),
        RotationResult.Restored => L.T("rotation.result.restored"),
        RotationResult.RestoreFailed => L.T("rotation.result.restoreFailed"),
        RotationResult.Skipped => L.T("rotation.result.skipped"),
        _ => L.T("rotation.ui.never"),
    };

    /// <summary>
    /// The Manual trigger and any unlisted trigger both get the manual label.
    /// </summary>
    public static string TriggerName(RotationTrigger trigger) => trigger switch
    {
        RotationTrigger.Schedule => L.T("rotation.ui.trigger.schedule"),
        RotationTrigger.AfterUse => L.T("rotation.ui.trigger.afterUse"),
        _ => L.T("rotation.ui.trigger.manual"),
    };

    /// <summary>Timestamps arrive as UTC text; shown in local time, never in UTC.</summary>
    public static DateTime? ParseUtc(string? isoUtc)
    {
        // AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal converts text
        // that has an offset to UTC. For example, "+02:00" text is shifted back two hours.
        // SpecifyKind makes sure ToLocalTime converts the value. Null or unparseable input gives
        // null.
        return DateTime.TryParse(isoUtc, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : null;
    }

    /// <summary>
    /// Uses the current culture's short date and time ("g"), and gives an empty string when the
    /// text does not parse.
    /// </summary>
    public static string Local(string? isoUtc) => ParseUtc(isoUtc) is { } value
        ? value.ToLocalTime().ToString("g")
        : "";

    /// <summary>
    /// Same as Local but shows only the short date ("d").
    /// </summary>
    public static string LocalDate(string? isoUtc) => ParseUtc(isoUtc) is { } value
        ? value.ToLocalTime().ToString("d")
        : "";
}
