using RDPConnManager.Models;

namespace RDPConnManager.Tests.RemoteTools;

/// <summary>What BackupScripts.AddBackupsAsync hands on: the probes' outputs and errors folded into the inventory.</summary>
public class BackupProbeTests
{
    [Fact]
    public void AFailedProbeIsRecordedWhileTheOtherStillCountsAsChecked()
    {
        var data = new InventoryData();
        InventoryScripts.ApplyBackups(data,
        [
            ("""[{"Source":"VeeamAgent","Name":"Nightly","LastRun":"/Date(1764590400000)/","LastResult":"Success","LastSuccess":"2025-12-01T12:00:00Z"},{"Name":"no source"}]""", null),
            ("", "WinRM: timed out"),
        ]);

        var copy = Assert.Single(data.Backups);
        Assert.Equal(("VeeamAgent", "2025-12-01T12:00:00.0000000Z", "2025-12-01T12:00:00.0000000Z"), (copy.Source, copy.LastRun, copy.LastSuccess));
        Assert.True(data.BackupsChecked);
        Assert.Equal("WinRM: timed out", data.BackupError);

        // Every probe failed: nothing was checked, so the tree gets no backup count at all.
        InventoryScripts.ApplyBackups(data, [("", "a"), ("", "b")]);
        Assert.Equal((false, $"a{Environment.NewLine}b"), (data.BackupsChecked, data.BackupError));
        Assert.Null(InventoryStatus.From("n1", DateTime.UtcNow.ToString("o"), data).BackupSources);
    }
}
