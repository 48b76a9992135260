using RDPConnManager.Data;
using RDPConnManager.Models;

namespace RDPConnManager.Tests.Admin;

/// <summary>The audit page's query (beneath AuditViewModel): the store's SQL and the in-memory filter give the same rows.</summary>
public sealed class AuditQueryTests : TempStoreTest
{
    [Fact]
    public void LoginsAndEventsSplitAndTheSearchAlsoFindsTheEntriesOfMatchedNodes()
    {
        var store = NewStore();
        store.AddAudit("jan", "login");
        store.AddAudit("ewa", "login.failed", null, "10.0.0.5");
        store.AddAudit("jan", "node.delete", "node-1", "usunięto");
        store.AddAudit("ewa", "secret.copy", "node-2", "Acme VPN");
        store.AddAudit("ewa", "logout");

        // A window of one hour either side of now covers all five entries, and Top 5000 is above
        // the row count.
        AuditQuery Query(string kind, string? text = null, List<string>? nodes = null) => new()
        {
            Kind = kind, Text = text, NodeIds = nodes, Top = 5000,
            From = DateTime.UtcNow.AddHours(-1).ToString("o"), To = DateTime.UtcNow.AddHours(1).ToString("o"),
        };
        // Both helpers sort the actions, so only the set of rows is compared and not their order.
        string[] Sql(AuditQuery q) => store.QueryAudit(q).Select(e => e.Action).Order().ToArray();
        // The in-memory path filters the latest 5000 rows with the same query, which must give the
        // same result as the SQL.
        string[] Memory(AuditQuery q) => AuditFilter.Apply(store.GetAudit(5000), q).Select(e => e.Action).Order().ToArray();

        // "logins" covers login, login.failed and logout, and the remaining entries count as
        // events.
        var logins = Query("logins");
        Assert.Equal(["login", "login.failed", "logout"], Sql(logins));
        Assert.Equal(Sql(logins), Memory(logins));

        // "acme" finds the details case-insensitively, and node-1's entry through the node list.
        var search = Query("events", "acme", ["node-1"]);
        Assert.Equal(["node.delete", "secret.copy"], Sql(search));
        Assert.Equal(Sql(search), Memory(search));
        // Upper-case "EWA" matches the login ewa, which has three entries.
        var byUser = Query("all", "EWA");
        Assert.Equal(["login.failed", "logout", "secret.copy"], Sql(byUser));
        Assert.Equal(Sql(byUser), Memory(byUser));

        // The range's end is exclusive, and Top keeps the newest rows.
        var later = Query("all");
        // A window that starts an hour ahead leaves out every entry.
        later.From = DateTime.UtcNow.AddHours(1).ToString("o");
        later.To = DateTime.UtcNow.AddHours(2).ToString("o");
        Assert.Empty(store.QueryAudit(later));
        Assert.Empty(AuditFilter.Apply(store.GetAudit(5000), later));
        var top = Query("all");
        // logout was added last, so with Top = 1 it is the only row.
        top.Top = 1;
        Assert.Equal("logout", store.QueryAudit(top).Single().Action);
    }
}
