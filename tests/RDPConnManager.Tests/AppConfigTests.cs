using System.Runtime.CompilerServices;
using RDPConnManager.Data;

namespace RDPConnManager.Tests;

public class AppConfigTests
{
    /// <summary>Points the app's config folder at a temp folder before any test touches AppConfig.</summary>
    [ModuleInitializer]
    internal static void UseTempConfigFolder()
        => Environment.SetEnvironmentVariable("RDPCONNMANAGER_CONFIG_DIR", Directory.CreateTempSubdirectory("rcm-config-").FullName);

    [Fact]
    public void SaveMergesWithWhatAnotherInstanceWroteAndKeepsDeletions()
    {
        // The check makes sure the module initializer has already redirected the config folder.
        // Without it, the delete below could remove a real user's config.json.
        Assert.StartsWith(Path.GetTempPath().TrimEnd('/'), AppConfig.ConfigDirectory);
        File.Delete(Path.Combine(AppConfig.ConfigDirectory, "config.json"));
        var first = AppConfig.Load();
        var second = AppConfig.Load();

        first.LastLogins["api:https://a"] = "jan";
        first.Save();
        second.LastLogins["sqlite:/b.db"] = "ewa";
        second.DatabaseType = DatabaseType.Api;
        second.Save();

        var merged = AppConfig.Load();
        Assert.Equal(DatabaseType.Api, merged.DatabaseType);
        Assert.Equal(["api:https://a", "sqlite:/b.db"], merged.LastLogins.Keys.Order());

        // A key removed in memory since loading does not come back from disk.
        merged.LastLogins.Remove("api:https://a");
        merged.Save();
        first.Save();
        Assert.Equal(["sqlite:/b.db"], AppConfig.Load().LastLogins.Keys);

        // A config file that cannot be parsed must load as defaults rather than throw. Sqlite is
        // the expected default DatabaseType.
        File.WriteAllText(Path.Combine(AppConfig.ConfigDirectory, "config.json"), "{ damaged");
        Assert.Equal(DatabaseType.Sqlite, AppConfig.Load().DatabaseType);
    }
}
