using Microsoft.Data.Sqlite;
using RDPConnManager.Data;

namespace RDPConnManager.Tests;

/// <summary>Base of tests that need a fresh local store in a folder of their own, removed afterwards.</summary>
public abstract class TempStoreTest : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("rcm-").FullName;

    /// <summary>A new SQLite store, opened the way the program opens it.</summary>
    protected IConnectionStore NewStore()
    {
        var store = new AppConfig { DatabaseType = DatabaseType.Sqlite, SqlitePath = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".db") }.CreateStore();
        store.EnsureSchema();
        store.Actor = "jan";
        return store;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
