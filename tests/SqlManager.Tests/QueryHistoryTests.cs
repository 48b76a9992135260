using System.Runtime.CompilerServices;

namespace SqlManager.Tests;

public class QueryHistoryTests
{
    /// <summary>Points the module's data folder (ApplicationData, XDG_CONFIG_HOME here) at a temp folder before any test touches it.</summary>
    [ModuleInitializer]
    internal static void UseTempDataFolder()
        => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("sqlens-config-").FullName);

    [Fact]
    public void ExecutionsAreKeptNewestFirstAndCanBeRemovedOrCleared()
    {
        // History is one shared store, so each test starts by clearing it.
        QueryHistory.Clear();
        var time = new DateTime(2026, 3, 5, 8, 0, 0);
        QueryHistory.Append(new HistoryEntry { Time = time, Sql = "SELECT 1", Database = "ERP" });
        // Whitespace-only SQL is not stored, which is why only two entries load.
        QueryHistory.Append(new HistoryEntry { Time = time.AddSeconds(1), Sql = "  " });
        QueryHistory.Append(new HistoryEntry { Time = time.AddSeconds(2), Sql = new string('x', 200_001), Error = true });

        var all = QueryHistory.Load();
        Assert.Equal(2, all.Count);
        // SQL longer than 200,000 characters is cut to 200,000, and a line break follows the kept
        // part.
        Assert.Equal((200_000, true), (all[0].Sql.IndexOf(Environment.NewLine), all[0].Error));
        Assert.Equal(("SELECT 1", "ERP", time), (all[1].Sql, all[1].Database, all[1].Time));

        QueryHistory.Remove([all[0]]);
        Assert.Equal(["SELECT 1"], QueryHistory.Load().Select(e => e.Sql));
        QueryHistory.Clear();
        Assert.Empty(QueryHistory.Load());
    }

    [Fact]
    public void AFullHistoryKeepsTheNewestEntriesInOrder()
    {
        QueryHistory.Clear();
        // Appends MaxEntries + 501 entries. With MaxEntries at 5000 that is 5501 entries, SELECT
        // 0..5500. The oldest 501 (0..500) are dropped.
        for (int i = 0; i <= QueryHistory.MaxEntries + 500; i++)
            QueryHistory.Append(new HistoryEntry { Sql = "SELECT " + i });

        var kept = QueryHistory.Load();

        Assert.Equal(QueryHistory.MaxEntries, kept.Count);
        Assert.Equal(["SELECT 5500", "SELECT 5499"], kept.Take(2).Select(e => e.Sql));
        Assert.Equal("SELECT 501", kept[^1].Sql);
    }
}
