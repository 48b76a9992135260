using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.RemoteTools;

namespace RDPConnManager.Tests.RemoteTools;

/// <summary>The rules beneath the tree's remote-tools markers (InventoryBadges, BackupBadges), whose badges carry WPF brushes.</summary>
public class TreeMarkerRulesTests
{
    /// <summary>
    /// A fixed moment makes every age exact.
    /// </summary>
    private static readonly DateTime At = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void TheBackupMarkerReadsTheSavedSummaryAndAThresholdPinnedOnTheStatusWins()
    {
        var data = new InventoryData { BackupsChecked = true };
        data.Backups.Add(new InventoryBackup { Source = "Veeam", Name = "Nightly", LastSuccess = At.AddHours(-30).ToString("o") });
        // From sums the backups into counts on the status.
        var status = InventoryStatus.From("n1", At.ToString("o"), data);
        var client = new ClientInfo { BackupWarnHours = 48 };

        // The client's 48 hours makes a copy 30 hours old fine.
        Assert.Equal(BackupState.Ok, BackupHealth.StateOf(status, BackupHealth.WarnHoursFor(status, client)));
        status.BackupWarnHours = 24;
        // A threshold set on the status overrides the client's.
        Assert.Equal(BackupState.Stale, BackupHealth.StateOf(status, BackupHealth.WarnHoursFor(status, client)));

        // A failed run outranks the stale copy; a source nobody could read is left out.
        data.Backups.Add(new InventoryBackup { Source = "WSB", Name = "Windows Server Backup", LastResult = "Failed", LastRun = At.AddHours(-1).ToString("o") });
        data.Backups.Add(new InventoryBackup { Source = "SQL", Instance = "SRV", LastResult = "Unavailable" });
        var failed = InventoryStatus.From("n1", At.ToString("o"), data);
        // Two sources are counted, one of them failed; the unavailable one is left out of every
        // count.
        Assert.Equal((2, 1, 0), (failed.BackupSources, failed.BackupFailed, failed.BackupMissing));
        // Failed outranks stale.
        Assert.Equal(BackupState.Failed, BackupHealth.StateOf(failed, 48));

        // Nothing checked, or the alarm switched off on the client: no marker.
        Assert.Equal(BackupState.None, BackupHealth.StateOf(InventoryStatus.From("n1", At.ToString("o"), new InventoryData()), 48));
        // A threshold of 0 on the client turns the marker off.
        Assert.Equal(BackupState.None, BackupHealth.StateOf(failed, BackupHealth.WarnHoursFor(failed, new ClientInfo { BackupWarnHours = 0 })));
    }

    [Fact]
    public void TheDiskAndInventoryMarkersFollowTheirLimitsAndALaterCollectionClearsAFailure()
    {
        // 4.9 is below 5, so the level is critical.
        Assert.Equal(InventoryDiskLevel.Critical, InventoryPlanner.DiskLevel(4.9, 15, 5));
        // At exactly 5 the level is only a warning.
        Assert.Equal(InventoryDiskLevel.Warning, InventoryPlanner.DiskLevel(5, 15, 5));
        // At exactly 15 the level is fine.
        Assert.Equal(InventoryDiskLevel.Ok, InventoryPlanner.DiskLevel(15, 15, 5));
        // No value gives unknown.
        Assert.Equal(InventoryDiskLevel.Unknown, InventoryPlanner.DiskLevel(null, 15, 5));

        var status = new InventoryStatus { NodeId = "n1", CollectedAt = At.AddDays(-8).ToString("o") };
        // Eight days old is stale against a 7-day limit but not a 9-day one.
        Assert.True(InventoryPlanner.IsStale(status, 7, At));
        Assert.False(InventoryPlanner.IsStale(status, 9, At));

        status.LastError = "WinRM: access denied";
        status.LastErrorAt = At.AddDays(-1).ToString("o");
        // The error a day old stays current until a collection dated after it.
        Assert.True(status.HasCurrentError);
        status.CollectedAt = At.ToString("o");
        Assert.False(status.HasCurrentError);
    }

    [Fact]
    public void TheCredentialMarkerTellsSharedGlobalOwnAndInheritedApart()
    {
        var client = new ConnectionNode { Kind = NodeKind.Client, Name = "Acme", Username = "admin" };
        // Credentials are inherited from the client, so this node's own username gives no marker.
        var inherits = new ConnectionNode { Kind = NodeKind.Connection, Name = "A", ParentId = client.Id, Username = "own" };
        // Turning inheritance off makes the node's own username count.
        var own = new ConnectionNode { Kind = NodeKind.Connection, Name = "B", ParentId = client.Id, Username = "own", InheritCredentials = false };
        var shared = new ConnectionNode { Kind = NodeKind.Connection, Name = "C", ParentId = client.Id };
        var global = new ConnectionNode { Kind = NodeKind.Connection, Name = "D", ParentId = client.Id };
        var dangling = new ConnectionNode { Kind = NodeKind.Connection, Name = "E", ParentId = client.Id, Username = "own" };
        var tree = new NodeTree();
        tree.Load([client, inherits, own, shared, global, dangling]);
        // A credential with a ClientId is shared within that client; one without is shared
        // globally.
        var clientCredential = new SharedCredential { ClientId = client.Id, Name = "Acme admin" };
        var globalCredential = new SharedCredential { Name = "Domain admin" };
        tree.SetCredentials([clientCredential, globalCredential]);
        shared.Settings.CredentialId = clientCredential.Id;
        global.Settings.CredentialId = globalCredential.Id;
        // A credential id that matches no credential gives no marker, even with a username set.
        dangling.Settings.CredentialId = "gone";

        Assert.Equal(
            [CredentialBadgeKind.None, CredentialBadgeKind.Own, CredentialBadgeKind.Shared, CredentialBadgeKind.SharedGlobal, CredentialBadgeKind.None],
            new[] { inherits, own, shared, global, dangling }.Select(n => InventoryBadges.CredentialKind(tree, n)));
    }
}
