using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Tests.Access;

/// <summary>Base of tests that sign accounts in over a store with two clients and their nodes, some of which the accounts may use.</summary>
public abstract class AccessTreeTest : TempStoreTest
{
    protected readonly IConnectionStore _store;
    protected readonly ConnectionNode _acme = new() { Kind = NodeKind.Client, Name = "Acme", Client = new ClientInfo { RecordingRequired = true } };
    protected readonly ConnectionNode _beta = new() { Kind = NodeKind.Client, Name = "Beta", Client = new ClientInfo { BrokerOnly = true } };
    protected readonly ConnectionNode _site, _srv, _moved, _far;

    protected AccessTreeTest()
    {
        _store = NewStore();
        _site = new() { Kind = NodeKind.Folder, Name = "Site", ParentId = _acme.Id };
        _srv = new() { Kind = NodeKind.Connection, Name = "SRV", Host = "srv", ParentId = _site.Id };
        _moved = new() { Kind = NodeKind.Connection, Name = "Moved", Host = "moved", ParentId = _beta.Id };
        _far = new() { Kind = NodeKind.Connection, Name = "Far", Host = "far", ParentId = _beta.Id };
        _store.UpsertMany([_acme, _beta, _site, _srv, _moved, _far]);
        foreach (var (login, role, nodes) in new[] { ("ewa", UserRole.Editor, new[] { _site.Id, _moved.Id }), ("ola", UserRole.User, new[] { _site.Id }) })
        {
            var user = new AppUser { Login = login, Role = role };
            _store.SaveUser(user);
            _store.SetUserNodes(user.Id, nodes);
        }
    }

    /// <summary>The access and tree of a signed-in account, loaded the way the main window loads them.</summary>
    protected (AccessPolicy Access, NodeTree Tree) SignIn(string login)
    {
        var access = new DatabaseSession(_store, CryptoService.FromKey(new byte[32]), _store.FindUser(login)).LoadAccess();
        var tree = new NodeTree();
        tree.Load(_store.LoadAll());
        access.Recompute(tree);
        return (access, tree);
    }
}
