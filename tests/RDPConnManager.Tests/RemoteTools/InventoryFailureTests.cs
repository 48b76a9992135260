using RDPConnManager.Data;
using RDPConnManager.Models;

namespace RDPConnManager.Tests.RemoteTools;

/// <summary>What a failed inventory collection leaves in the store (RemoteToolsData.ReportFailure) and what clears it.</summary>
public sealed class InventoryFailureTests : TempStoreTest
{
    [Fact]
    public void AFailureMarksTheNodeUntilTheNextSuccessfulCollection()
    {
        var store = NewStore();

        // The message is stored trimmed, along with who hit the error.
        store.SaveInventoryFailure("n1", "  WinRM: access denied  ", "jan");
        var failed = store.GetInventoryStatuses().Single();
        Assert.Equal(("WinRM: access denied", "jan", true), (failed.LastError, failed.LastErrorBy, failed.HasCurrentError));
        // A later failure replaces the earlier one, and 1500 characters are cut to MaxErrorLength.
        store.SaveInventoryFailure("n1", new string('x', 1500), "ewa");
        Assert.Equal((InventoryStatus.MaxErrorLength, "ewa"), (store.GetInventoryStatuses().Single().LastError!.Length, store.GetInventoryStatuses().Single().LastErrorBy));

        // The success is dated after the failure, because HasCurrentError compares the two times.
        store.SaveInventory(new InventoryRecord { NodeId = "n1", CollectedAt = DateTime.UtcNow.AddSeconds(1).ToString("o"), CollectedBy = "jan", DataJson = "{}" });
        Assert.False(store.GetInventoryStatuses().Single().HasCurrentError);
        Assert.Throws<ArgumentException>(() => store.SaveInventoryFailure("", "x", "jan"));
    }
}
