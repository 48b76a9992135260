using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Import;

namespace RDPConnManager.Tests.Import;

/// <summary>The import plan built from the matches of a server list: the nodes to save, the nodes to delete and the target folder.</summary>
public sealed class ImportRunnerTests
{
    [Fact]
    public void NewHostsGoToANewFolderMovedOnesAreUpdatedAndMissingOnesDeleted()
    {
        var servers = new ConnectionNode { Kind = NodeKind.Folder, Name = "Servers" };
        var kept = new ConnectionNode { Kind = NodeKind.Connection, Name = "SRV-B", Host = "10.1.0.7", ParentId = servers.Id, SortOrder = 4 };
        var moved = new ConnectionNode { Kind = NodeKind.Connection, Name = "SRV-D", Host = "10.1.0.50:3390", ParentId = servers.Id, SortOrder = 2 };
        var gone = new ConnectionNode { Kind = NodeKind.Connection, Name = "SRV-Z", Host = "10.1.0.99", ParentId = servers.Id };
        gone.Settings.ImportSource = "ad:corp.local";
        gone.Settings.ImportKey = "guid-z";

        var list = ImportParser.ActiveDirectory("""
            [{"Name":"SRV-A","Id":"GUID-A","Dns":"srv-a.corp.local","Domain":"corp.local"},
             {"Name":"SRV-B","Id":"GUID-B","Ip":"10.1.0.7"},
             {"Name":"SRV-C","Id":"GUID-C","Ip":"10.1.0.8"},
             {"Name":"SRV-D","Id":"GUID-D","Dns":"srv-d.corp.local"}]
            """, "corp");
        var matches = ServerImport.Match(list, [servers, kept, moved, gone], preferDns: true);
        // The folder name is trimmed. The new folder goes under the chosen parent with sort order
        // 5 and comes first in Nodes.
        var plan = ImportRunner.Plan(matches, list, servers.Id, " AD ", "cred-1", 5, DateTime.Now);

        var folder = plan.Nodes[0];
        Assert.Equal((NodeKind.Folder, "AD", servers.Id, 5, folder.Id), (folder.Kind, folder.Name, folder.ParentId, folder.SortOrder, plan.FolderId));
        // New hosts fill the new folder from sort order 0, and with preferDns their DNS name
        // becomes the host. SRV-D, matched by name, keeps its parent, sort order, id and port 3390
        // while taking the DNS name. SRV-B matches by address and is left out of the plan.
        Assert.Equal([("SRV-A", "srv-a.corp.local", folder.Id, 0), ("SRV-C", "10.1.0.8", folder.Id, 1), ("SRV-D", "srv-d.corp.local:3390", servers.Id, 2)],
            plan.Nodes.Skip(1).Select(n => (n.Name, n.Host, n.ParentId, n.SortOrder)));
        Assert.Equal(moved.Id, plan.Nodes[3].Id);
        // Only the created nodes get the credential and the source. The source comes from the
        // items' domain corp.local, not from the fallback "corp".
        Assert.All(plan.Nodes.Skip(1).Take(2), n => Assert.Equal(("cred-1", "ad:corp.local"), (n.Settings.CredentialId, n.Settings.ImportSource)));
        // "gone" carries this source with a key absent from the list, so it is deleted.
        Assert.Equal([gone.Id], plan.Deletions.Select(n => n.Id));
        Assert.Equal((2, 1), (plan.Created, plan.Updated));

        // Updates and deletions alone stay in the chosen folder and make no new one.
        var noneNew = ImportRunner.Plan(matches.Where(m => m.Status != ImportStatus.New), list, servers.Id, "AD", null, 5, DateTime.Now);
        Assert.Equal((servers.Id, 1, 1), (noneNew.FolderId, noneNew.Nodes.Count, noneNew.Deletions.Count));
    }
}
