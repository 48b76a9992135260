using RDPConnManager.Data.Api;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Tests.Reports;

/// <summary>The billing window's month rows and sums against the server, and the report periods' date ranges.</summary>
public class ReportSumsTests
{
    private static string Hours(double hours) => L.F("reports.work.hours", ("hours", hours.ToString("0.00", L.Culture)));

    private static string Money(decimal amount, string currency) => amount.ToString("N2", L.Culture) + " " + currency;

    [Fact]
    public void AClosedMonthFlagsWhatMovedSinceClosingAndSumsEachCurrency()
    {
        var (api, server) = ChannelTests.SignedIn();
        var lastMonth = DateTime.Today.AddMonths(-1).ToString("yyyy-MM");
        // The closed snapshot still holds c3 'Gone', which is missing from the current rows.
        var closure = new BillingClosure
        {
            Month = lastMonth, ClosedAt = "2026-12-01T10:00:00Z", ClosedBy = "ewa",
            Rows = [new("c1", "Acme", 3, 5, 5.5, 550m, "PLN"), new("c2", "Beta", 2, 2, 2, 100m, "EUR"), new("c3", "Gone", 1, 1, 1, null, null!)],
        };
        // Acme's billable drifts only 0.004 h. Beta's sessions and amounts moved. Walk-in has no
        // client id and no closed counterpart.
        List<BillingRow> current = [new("c1", "Acme", 3, 5, 5.504, 550m, "PLN"), new("c2", "Beta", 3, 2.5, 2.504, 125.2m, "EUR"), new(null!, "Walk-in", 1, 0.5, 1, 80m, null!)];
        server.Methods["GetBillingClosures"] = _ => FakeApiServer.Ok(new[] { closure });
        server.Methods["GetBillingMonth"] = args => args.GetProperty("month").GetString() == lastMonth
            ? FakeApiServer.Ok(new BillingMonth(lastMonth, closure, current))
            : FakeApiServer.Ok(new BillingMonth("open", null, current));
        var vm = new BillingViewModel(api);

        vm.OnLoaded();
        Assert.True(SpinWait.SpinUntil(() => vm.Status.Length > 0, 5000));

        // Eighteen months are offered, the current month first. The selection starts on last
        // month, at index 1, which is closed.
        Assert.Equal((18, lastMonth, true), (vm.Months.Count, vm.Month!.Key, vm.Months[1].Closed));
        Assert.Equal(["Acme", "Beta", "Walk-in", "Gone"], vm.Rows.Select(r => r.Client));
        // A 0.004 h drift doesn't flag Acme. Beta moved. Walk-in and Gone have no counterpart on
        // the other side.
        Assert.Equal([false, true, true, true], vm.Rows.Select(r => r.Changed));
        // '—' marks a row with no closed figure. Gone shows its closed hours even though it has no
        // current row.
        Assert.Equal([Hours(5.5), Hours(2), "—", Hours(1)], vm.Rows.Select(r => r.ClosedBillable));
        // Sums cover current rows only: sessions 3+3+1 = 7, hours 5+2.5+0.5 = 8, billable
        // 5.504+2.504+1 = 9.008. Walk-in's 80 with no currency adds to PLN: 550 + 80 = 630.
        Assert.Equal(L.F("reports.billing.totals", ("sessions", L.N("reports.work.sessionCount", 7)), ("hours", Hours(8)), ("billable", Hours(9.008)))
                     + " · " + Money(630m, "PLN") + " + " + Money(125.2m, "EUR"), vm.Totals);
        // Beta, Walk-in and Gone make the three changed clients.
        Assert.EndsWith(L.F("reports.billing.changedAfter", ("clients", L.N("reports.billing.clients", 3))), vm.Status);

        // The open month has no closure: no row is flagged, the closed column is empty, and Gone
        // drops out.
        vm.Month = vm.Months[0];
        Assert.True(SpinWait.SpinUntil(() => vm.Status == L.T("reports.billing.statusOpen"), 5000));
        Assert.Equal(["Acme", "Beta", "Walk-in"], vm.Rows.Select(r => r.Client));
        Assert.All(vm.Rows, r => Assert.Equal((false, ""), (r.Changed, r.ClosedBillable)));
    }

    [Fact]
    public void PeriodsRunFromMondayAndEndTheDayBeforeTheMonth()
    {
        // A Sunday afternoon. Weeks start on Monday, and the time of day is dropped from every
        // range.
        var sunday = new DateTime(2026, 3, 15, 14, 30, 0);
        (DateTime, DateTime) Days(string from, string to) => (DateTime.Parse(from), DateTime.Parse(to));

        Assert.Equal(Days("2026-03-15", "2026-03-15"), ReportPeriods.Range("today", sunday));
        Assert.Equal(Days("2026-03-14", "2026-03-14"), ReportPeriods.Range("yesterday", sunday));
        Assert.Equal(Days("2026-03-09", "2026-03-15"), ReportPeriods.Range("week", sunday));
        Assert.Equal(Days("2026-03-02", "2026-03-08"), ReportPeriods.Range("lastWeek", sunday));
        Assert.Equal(Days("2026-03-09", "2026-03-15"), ReportPeriods.Range("last7", sunday));
        // Last month ends on the day before this month starts, here 28 February.
        Assert.Equal(Days("2026-02-01", "2026-02-28"), ReportPeriods.Range("lastMonth", sunday));
        // Ranges count today: 14 Feb to 15 Mar is 15 + 15 = 30 days, and 'quarter' is 90 days the
        // same way.
        Assert.Equal(Days("2026-02-14", "2026-03-15"), ReportPeriods.Range("last30", sunday));
        Assert.Equal(Days("2025-12-16", "2026-03-15"), ReportPeriods.Range("quarter", sunday));
        Assert.Equal(Days("2026-01-01", "2026-03-15"), ReportPeriods.Range("year", sunday));
        // 'all' reaches back one year, starting the day after the same date.
        Assert.Equal(Days("2025-03-16", "2026-03-15"), ReportPeriods.Range("all", sunday));
        // An unknown period falls back to the month so far.
        Assert.Equal(Days("2026-03-01", "2026-03-15"), ReportPeriods.Range("no-such-period", sunday));
    }
}
