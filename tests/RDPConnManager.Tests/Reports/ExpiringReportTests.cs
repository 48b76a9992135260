using RDPConnManager.Data;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Tests.Reports;

/// <summary>The expiring report's rows: what the store lists up to the horizon and how the days left read.</summary>
public sealed class ExpiringReportTests : TempStoreTest
{
    [Fact]
    public void ItemsUpToTheHorizonComeOldestFirstWithTheirClientAndDaysLeft()
    {
        var store = NewStore();
        var client = new ConnectionNode { Kind = NodeKind.Client, Name = "Acme" };
        store.UpsertMany([client]);
        static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
        // Covers overdue, today, tomorrow, inside and past the 30-day horizon, and no date at all.
        foreach (var (title, until) in new[] { ("Licencja", Day(10)), ("Certyfikat", Day(-3)), ("Domena", Day(45)), ("Bez daty", ""), ("Hasło", Day(1)), ("Dziś", Day(0)) })
            store.SaveClientItem(new ClientItem { ClientId = client.Id, Category = ClientItemCategory.License, Title = title, ValidUntil = until });
        // An item whose client doesn't exist is still listed, with '?' as its client name.
        store.SaveClientItem(new ClientItem { ClientId = "no-such-client", Title = "Sierota", ValidUntil = Day(5) });

        var items = store.GetExpiringItems(DateTime.Today.AddDays(30));

        // Oldest date first. 'Domena' at 45 days is past the horizon, and the dateless item is
        // never listed.
        Assert.Equal(["Certyfikat", "Dziś", "Hasło", "Sierota", "Licencja"], items.Select(i => i.Title));
        Assert.Equal(["Acme", "Acme", "Acme", "?", "Acme"], items.Select(i => i.ClientName));
        // Negative days read as overdue with the count made positive (-3 gives 3). 0 reads as
        // today, 1 as tomorrow, and more as a plural day count.
        Assert.Equal(
            [L.F("reports.expiring.overdueDays", ("days", 3)), L.T("reports.expiring.today"), L.T("reports.expiring.tomorrow"),
             L.N("reports.expiring.inDays", 5), L.N("reports.expiring.inDays", 10)],
            items.Select(i => ExpiringViewModel.DaysText(i.DaysLeft)));
    }
}
