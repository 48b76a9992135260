using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Import;

namespace RDPConnManager.Tests.Import;

/// <summary>The import plan built from the rows chosen in the server import window, written to a local store.</summary>
public sealed class ImportRunnerTests : TempStoreTest
{
    [Fact]
    public void ChosenRowsBecomeANewFolderAfterTheLastSiblingAndMissingOnesAreDeleted()
    {
        var store = NewStore();
        var acme = new ConnectionNode { Kind = NodeKind.Client, Name = "Acme" };
        var servers = new ConnectionNode { Kind = NodeKind.Folder, Name = "Servers", ParentId = acme.Id };
        var kept = new ConnectionNode { Kind = NodeKind.Connection, Name = "SRV-B", Host = "10.1.0.7", ParentId = servers.Id, SortOrder = 4 };
        var gone = new ConnectionNode { Kind = NodeKind.Connection, Name = "SRV-Z", Host = "10.1.0.99", ParentId = servers.Id };
        gone.Settings.ImportSource = "ad:corp.local";
        gone.Settings.ImportKey = "guid-z";
        store.UpsertMany([acme, servers, kept, gone]);

        var list = ImportParser.ActiveDirectory("""
            [{"Name":"SRV-A","Id":"GUID-A","Dns":"srv-a.corp.local","Domain":"corp.local"},
             {"Name":"SRV-B","Id":"GUID-B","Ip":"10.1.0.7"},
             {"Name":"SRV-C","Id":"GUID-C","Ip":"10.1.0.8"}]
            """, "corp");
        var existing = store.LoadAll();
        var matches = ServerImport.Match(list, existing, preferDns: true);
        // As the window does: new rows come chosen, the missing one is ticked, and new nodes follow the last sibling.
        var chosen = matches.Where(m => m.Status is ImportStatus.New or ImportStatus.Missing).ToList();
        var sortOrder = existing.Where(n => n.ParentId == servers.Id).Max(n => n.SortOrder) + 1;
        var plan = ImportRunner.Plan(chosen, list, servers.Id, " AD ", "cred-1", sortOrder, DateTime.Now);

        // What ImportRunner.Save writes for a profile without a server (its host is the WPF main window).
        store.UpsertMany(plan.Nodes);
        store.Delete(plan.Deletions.Select(n => n.Id).ToList());

        var stored = store.LoadAll();
        var folder = stored.Single(n => n.Id == plan.FolderId);
        Assert.Equal(("AD", servers.Id, 5, 2, 0), (folder.Name, folder.ParentId, folder.SortOrder, plan.Created, plan.Updated));
        var added = stored.Where(n => n.ParentId == folder.Id).OrderBy(n => n.SortOrder).ToList();
        Assert.Equal([("SRV-A", "srv-a.corp.local", 0), ("SRV-C", "10.1.0.8", 1)], added.Select(n => (n.Name, n.Host, n.SortOrder)));
        Assert.All(added, n => Assert.Equal(("cred-1", "ad:corp.local"), (n.Settings.CredentialId, n.Settings.ImportSource)));
        Assert.DoesNotContain(stored, n => n.Id == gone.Id);
        Assert.Contains(stored, n => n.Id == kept.Id);

        var onlyDeletions = ImportRunner.Plan(matches.Where(m => m.Status == ImportStatus.Missing), list, servers.Id, "AD", null, sortOrder, DateTime.Now);
        Assert.Equal((0, servers.Id, 1), (onlyDeletions.Nodes.Count, onlyDeletions.FolderId, onlyDeletions.Deletions.Count));
    }
}
