using Microsoft.Data.Sqlite;
using RDPConnManager.Data;

namespace RDPConnManager.Tests;

/// <summary>Base of tests that need a fresh local store in a folder of their own, removed afterwards.</summary>
public abstract class TempStoreTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("rcm-").FullName;

    /// <summary>A SQLite store opened the way the program opens it: a new file, or the named one again.</summary>
    protected IConnectionStore NewStore(string? file = null)
    {
        var store = new AppConfig { DatabaseType = DatabaseType.Sqlite, SqlitePath = Path.Combine(Dir, file ?? Guid.NewGuid().ToString("N") + ".db") }.CreateStore();
        store.EnsureSchema();
        store.Actor = "jan";
        return store;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
