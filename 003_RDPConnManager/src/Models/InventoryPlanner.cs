using System.Text.Json.Serialization;

namespace RDPConnManager.Models;

/// <summary>The scheduling rule, kept free of I/O and UI types so the GUI daemon and
/// the command-line path cannot drift apart.</summary>
public static class InventoryPlanner
{
    /// <summary>A failure this recent holds off retrying, so an unreachable device cannot
    /// be reconnected on every poll.</summary>
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromHours(12);

    /// <summary>Whether a node needs collecting: never collected, or its last collection is
    /// older than the interval and not inside a recent failure's hold-off.</summary>
    /// <param name="utcNow">Passed in so a test can pin the clock.</param>
    public static bool IsDue(InventoryStatus? status, int intervalDays, DateTime utcNow)
    {
        // Clamped the same way as Normalized, so unnormalized settings still give a 1-to-90-day
        // interval.
        var interval = TimeSpan.FromDays(Math.Clamp(intervalDays, 1, 90));
        if (status?.CollectedUtc is { } at && utcNow - at < interval)
            return false;
        // An error older than the last success does not hold anything off.
        if (status != null && status.HasCurrentError && status.LastErrorUtc is { } failed)
        {
            // a short interval also shortens the failure hold-off
            var hold = RetryAfterFailure < interval ? RetryAfterFailure : interval;
            // Example: interval 1 day, so hold is 12 hours; a failure 5 hours ago blocks, one 13
            // hours ago allows a retry.
            if (utcNow - failed < hold)
                return false;
        }
        // A never-collected node with no error is always due.
        return true;
    }

    /// <summary>Why a connection will not be opened by the summary collector, or None.</summary>
    public static InventorySkip SkipReason(ConnectionNode node, ClientInfo? client,
        bool userRequiresCode, bool credentialWithheld,
        bool hasTunnel, bool tunnelUp, bool tunnelOtpPrompt, bool allowTunnels)
    {
        // The order sets which reason is reported when several apply; applicability is checked
        // first.
        if (RemoteToolsAccess.NotApplicable(node) != null)
            return InventorySkip.NotApplicable;
        if (client != null && client.BrokerOnly)
            return InventorySkip.Broker;
        if (client != null && client.RequireClientPassword)
            return InventorySkip.ClientPassword;
        if (userRequiresCode || (client != null && client.RequireConnectCode))
            return InventorySkip.ConnectCode;
        if (credentialWithheld)
            return InventorySkip.CredentialWithheld;
        // A tunnel that is up never causes a skip.
        if (hasTunnel && !tunnelUp)
        {
            // A tunnel waiting on a one-time code is skipped even when tunnels are allowed.
            if (tunnelOtpPrompt)
                return InventorySkip.TunnelOtp;
            if (!allowTunnels)
                return InventorySkip.TunnelDown;
        }
        return InventorySkip.None;
    }

    /// <summary>A credential that is named but missing or without a password reads as withheld.</summary>
    public static bool CredentialWithheld(NodeTree tree, ConnectionNode node)
    {
        // Folders and nodes without a named credential are never withheld.
        if (node.IsFolder || string.IsNullOrEmpty(node.Settings.CredentialId))
            return false;
        var c = tree.CredentialFor(node);
        // A null encrypted password counts as empty.
        return !(c != null && (c.PasswordEnc ?? "").Length > 0);
    }

    /// <summary>Warning when below one threshold, Critical below the other.</summary>
    public static InventoryDiskLevel DiskLevel(double? minFreePercent, int warnPercent, int criticalPercent)
    {
        // No collected disk gives Unknown rather than Ok.
        if (minFreePercent is not double free)
            return InventoryDiskLevel.Unknown;
        // Strict comparison: with critical 5, exactly 5% is Warning, not Critical.
        if (free < criticalPercent)
            return InventoryDiskLevel.Critical;
        return free < warnPercent ? InventoryDiskLevel.Warning : InventoryDiskLevel.Ok;
    }

    /// <summary>True when the facts are older than the interval. A node never collected
    /// is not stale.</summary>
    public static bool IsStale(InventoryStatus? status, int intervalDays, DateTime utcNow)
    {
        // Strictly greater, so a node collected exactly one interval ago is not yet stale.
        return status?.CollectedUtc is { } at && utcNow - at > TimeSpan.FromDays(Math.Clamp(intervalDays, 1, 90));
    }
}
