using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.RemoteTools;

namespace RDPConnManager.Tests.RemoteTools;

/// <summary>The rules under the remote tools window, the scheduled inventory and the backups tab.</summary>
public class RemoteToolsRulesTests
{
    [Fact]
    public void ServiceActionQuotesTheNameAndRefusesUnknownActions()
    {
        // The name is quoted by doubling quotes and put in a variable before it is used.
        var script = RemoteScripts.ServiceAction("Bad'Name", "stop");
        Assert.StartsWith("$n = 'Bad''Name'; Stop-Service -Name $n -Force;", script);
        // An action outside the known set throws.
        Assert.Throws<ArgumentException>(() => RemoteScripts.ServiceAction("Spooler", "delete"));
    }

    [Fact]
    public void ScheduledCollectionSkipsInOrderAndAnOpenTunnelNeverBlocks()
    {
        var node = new ConnectionNode { Name = "SRV", Kind = NodeKind.Connection, Host = "srv" };
        var both = new ClientInfo { RequireClientPassword = true, RequireConnectCode = true };
        // When several reasons apply, the first in order wins: the client password outranks the
        // connect code.
        Assert.Equal(InventorySkip.ClientPassword, InventoryPlanner.SkipReason(node, both, false, false, false, false, false, true));
        Assert.Equal(InventorySkip.ConnectCode, InventoryPlanner.SkipReason(node, null, true, false, false, false, false, true));
        Assert.Equal(InventorySkip.TunnelOtp, InventoryPlanner.SkipReason(node, null, false, false, true, false, true, true));
        // Per the test's name, an open tunnel lets collection go ahead even with an OTP tunnel.
        Assert.Equal(InventorySkip.None, InventoryPlanner.SkipReason(node, null, false, false, true, true, true, false));
        // A folder is never applicable, whatever the flags.
        Assert.Equal(InventorySkip.NotApplicable, InventoryPlanner.SkipReason(new ConnectionNode { Kind = NodeKind.Folder }, both, true, true, false, false, false, true));
    }

    [Fact]
    public void BackupStateFollowsTheThresholdAndALaterSuccessClearsAFailure()
    {
        var at = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var copy = new InventoryBackup { Source = "Veeam", LastSuccess = at.AddHours(-30).ToString("o") };
        // A success 30 hours old is stale against 26 hours, fine against 48, and a threshold of 0
        // switches the check off.
        Assert.Equal(BackupState.Stale, BackupHealth.Evaluate(copy, at, 26).State);
        Assert.Equal(BackupState.Ok, BackupHealth.Evaluate(copy, at, 48).State);
        Assert.Equal(BackupState.None, BackupHealth.Evaluate(copy, at, 0).State);

        copy.LastResult = "Failed";
        copy.LastRun = at.AddHours(-31).ToString("o");
        // A failed run 31 hours ago is older than the success 30 hours ago, so it does not count.
        Assert.Equal(BackupState.Ok, BackupHealth.Evaluate(copy, at, 48).State);
        copy.LastRun = at.AddHours(-1).ToString("o");
        // A failure after the last success does count.
        Assert.Equal(BackupState.Failed, BackupHealth.Evaluate(copy, at, 48).State);

        var sql = new InventoryBackup { Source = "SQL", RecoveryModel = "FULL", LastFull = at.AddHours(-2).ToString("o") };
        var check = BackupHealth.Evaluate(sql, at, 26);
        // Under the FULL recovery model a full backup alone is reported as missing, against the
        // log limit.
        Assert.Equal((BackupState.Missing, BackupLimit.Log), (check.State, check.Limit));
    }
}
