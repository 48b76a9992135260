using Microsoft.Data.Sqlite;
using RDPConnManager.Data;
using RDPConnManager.Models;
using RDPConnManager.Security;

namespace RDPConnManager.Tests;

public sealed class SqliteStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rcm-store-").FullName;

    /// <summary>A fresh local store, opened the way the program opens it.</summary>
    private IConnectionStore NewStore()
    {
        var store = new AppConfig { DatabaseType = DatabaseType.Sqlite, SqlitePath = Path.Combine(_dir, "connections.db") }.CreateStore();
        store.EnsureSchema();
        store.Actor = "jan";
        return store;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void NodesSaveLoadEditAndDeleteWithStaleVersionConflict()
    {
        var store = NewStore();
        Assert.IsType<SqliteConnectionStore>(store);
        var client = new ConnectionNode { Kind = NodeKind.Client, Name = "Acme" };
        var server = new ConnectionNode { Kind = NodeKind.Connection, Name = "DC01", Host = "dc01.acme.test", ParentId = client.Id };
        store.UpsertMany([client, server]);

        Assert.Equal(2, store.LoadAll().Count);
        var stale = store.GetNode(server.Id)!;
        Assert.Equal(("dc01.acme.test", 1, "jan"), (stale.Host, stale.Version, stale.ModifiedBy));

        server.Host = "dc02.acme.test";
        store.Upsert(server);
        Assert.Equal(2, server.Version);
        store.Upsert(server); // nothing changed: no new version
        Assert.Equal(2, store.GetNode(server.Id)!.Version);

        stale.Host = "dc03.acme.test";
        var conflict = Assert.Throws<ConcurrencyException>(() => store.Upsert(stale));
        Assert.Equal(("jan", false, 1), (conflict.ModifiedBy, conflict.Deleted, stale.Version));
        Assert.Equal("dc02.acme.test", store.GetNode(server.Id)!.Host);

        store.Delete([server.Id]);
        Assert.Null(store.GetNode(server.Id));
        Assert.True(Assert.Throws<ConcurrencyException>(() => store.Upsert(server)).Deleted);
        Assert.Single(store.LoadAll());
    }

    [Fact]
    public void HistoryKeepsEachVersionAndRestoreBringsItBack()
    {
        var store = NewStore();
        var node = new ConnectionNode { Kind = NodeKind.Connection, Name = "SQL01", Host = "sql01" };
        store.Upsert(node);
        node.Host = "sql02";
        store.Upsert(node);

        var history = store.GetHistory("node", node.Id);
        Assert.Equal(["update", "create"], history.Select(h => h.Action));
        var restored = (ConnectionNode)store.Restore(history[1])!;
        Assert.Equal(("sql01", 3), (store.GetNode(node.Id)!.Host, restored.Version));

        // A deleted node comes back from its delete snapshot.
        store.Delete([node.Id]);
        var deleted = store.GetHistory("node", node.Id)[0];
        Assert.Equal("delete", deleted.Action);
        store.Restore(deleted);
        Assert.Equal("sql01", store.GetNode(node.Id)!.Host);
        Assert.Equal("restore", store.GetHistory("node", node.Id)[0].Action);
    }

    [Fact]
    public void AuditEntriesAreHashChainedInOrder()
    {
        var store = (DbConnectionStore)NewStore();
        store.AddAudit("jan", "login", null, "PC-1");
        store.AddAudit("jan", "secret.reveal", "n1", "DC01");
        store.AddAudit("ewa", "logout");

        var rows = store.GetAuditPage(0, 100);
        Assert.Equal(["login", "secret.reveal", "logout"], rows.Select(r => r.Action));
        string? previous = null;
        foreach (var row in rows)
        {
            Assert.Equal(AuditChain.Entry(previous!, row.At, row.UserLogin, row.Action, row.NodeId, row.Details), row.Hash);
            previous = row.Hash;
        }
        Assert.Equal(["logout", "secret.reveal"], store.GetAudit(2).Select(a => a.Action));
        Assert.Equal(rows[1..].Select(r => r.Id), store.GetAuditPage(rows[0].Id, 100).Select(r => r.Id));
    }

    [Fact]
    public void MasterKeyEnvelopeIsStoredAndUnlocksOnlyWithItsPassword()
    {
        var store = NewStore();
        Assert.Null(store.GetMasterEnvelope());
        var crypto = CryptoService.CreateNew("correct horse battery", out var envelope);
        store.SetMasterEnvelope(envelope);
        var secret = crypto.Encrypt("Pa55word!");

        var reopened = NewStore().GetMasterEnvelope()!;
        Assert.Null(CryptoService.TryUnlock("wrong password", reopened));
        Assert.Equal("Pa55word!", CryptoService.TryUnlock("correct horse battery", reopened)!.Decrypt(secret));
    }

    [Fact]
    public void SchemaFromANewerVersionIsRefusedAndSqlServerIsNotOffered()
    {
        var store = NewStore();
        store.EnsureSchema(); // idempotent on an existing file
        store.SetSetting("schema.version", "9");
        Assert.Throws<VersionMismatchException>(() => store.EnsureSchema());
        Assert.Throws<InvalidOperationException>(() => new AppConfig { DatabaseType = DatabaseType.SqlServer }.CreateStore());
    }
}
