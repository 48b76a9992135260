using ClosedXML.Excel;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Tests.Reports;

public class WpfReportsTests
{
    [Fact]
    public void HistoryDiffMarksAddedAndRemovedLines()
    {
        // b is removed and d added, while a and c keep their order as unchanged lines.
        var diff = LineDiff.Compute("a\nb\nc", "a\nc\nd");
        Assert.Equal([(LineDiff.Kind.Same, "a"), (LineDiff.Kind.Removed, "b"), (LineDiff.Kind.Same, "c"), (LineDiff.Kind.Added, "d")], diff);
        // Two empty texts give no lines at all, not one empty unchanged line.
        Assert.Empty(LineDiff.Compute("", ""));
    }

    [Fact]
    public void ReportExportWritesTypedColumnsAndBoldTotals()
    {
        var path = Path.Combine(Path.GetTempPath(), $"rcm-report-{Guid.NewGuid():N}.xlsx");
        try
        {
            var book = new XlsxWriter();
            // Sheet names are cut to 31 characters, the xlsx limit.
            var sheet = book.AddSheet("A sheet name longer than thirty-one characters")
                .Column("Client", 20).Column("Hours", 10, XlsxWriter.Format.Number2).Column("Time", 10, XlsxWriter.Format.Duration);
            // Duration cells hold days, so 36 hours reads back as 1.5.
            sheet.Rows.Add(["ACME", 1.5, TimeSpan.FromHours(36)]);
            // BoldRows holds zero-based indexes into Rows. Taken before the add, Count is the
            // total row's index, which lands on sheet row 3 under the header.
            sheet.BoldRows.Add(sheet.Rows.Count);
            // A null value leaves its cell empty.
            sheet.Rows.Add(["Total", 1.5m, null]);
            book.Save(path);

            using var read = new XLWorkbook(path);
            var ws = read.Worksheet(1);
            Assert.Equal(31, ws.Name.Length);
            Assert.Equal("Client", ws.Cell(1, 1).GetString());
            Assert.Equal(1.5, ws.Cell(2, 2).GetDouble());
            Assert.Equal(1.5, ws.Cell(2, 3).Value.GetUnifiedNumber());
            Assert.True(ws.Cell(3, 1).Style.Font.Bold);
            Assert.False(ws.Cell(2, 1).Style.Font.Bold);
            Assert.True(ws.Cell(3, 3).IsEmpty());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ReportFileNamesLoseInvalidCharacters()
    {
        // '/' becomes '_' and the outer spaces are trimmed. Inner spaces and dots stay.
        Assert.Equal("ACME_ Sp. z o.o.", ReportCommon.SafeName(" ACME/ Sp. z o.o. "));
        // A name with nothing left after trimming becomes '_', so a file name is never empty.
        Assert.Equal("_", ReportCommon.SafeName("  "));
    }

    [Fact]
    public void ReportScheduleSaveChecksTimeAndRecipientsAndKeepsOnlyOfferedChannels()
    {
        // As the report centre hands a new schedule to its editor: no time, the user's address.
        var schedule = new ReportSchedule { Enabled = true, Recipients = ["ja@example.org"], Period = "lastMonth" };
        // Only mail is offered here, so a Teams choice can't survive a save.
        var catalog = new ReportCatalog([], [], CanMail: true, Email: "ja@example.org", IsAdmin: false, MaxRows: 100);
        var vm = new ReportScheduleViewModel(schedule, catalog, [new("lastMonth", "Last month")]);

        // The missing time is reported first, before the recipients are looked at.
        vm.SaveCommand.Execute(null);
        Assert.Equal(RDPConnManager.Localization.L.T("reports.schedule.badTime"), vm.Error);
        Assert.Null(vm.Result);

        vm.Time = "7:05";
        vm.Recipients = " ";
        vm.SaveCommand.Execute(null);
        Assert.Equal(RDPConnManager.Localization.L.T("reports.schedule.noRecipient"), vm.Error);
        // A failed save leaves the schedule untouched and Result null.
        Assert.Null(schedule.Time);

        // Recipients split on ';' and are trimmed. The time 7:05 is stored zero-padded as 07:05.
        vm.Recipients = "a@example.org; b@example.org";
        vm.Teams = true;
        vm.SaveCommand.Execute(null);
        Assert.Same(schedule, vm.Result);
        Assert.Equal("07:05", schedule.Time);
        Assert.Equal(["a@example.org", "b@example.org"], schedule.Recipients);
        Assert.Equal(["mail"], schedule.Channels);
    }
}

public sealed class WpfRecordingTests : TempStoreTest
{
    [Fact]
    public async Task PlayerTimelineLaysSegmentsEndToEndAndFetchesTheChosenOne()
    {
        var store = NewStore();
        var at = DateTime.UtcNow.AddHours(-1);
        // Each segment gets its own fill byte, so the fetched file shows which one came back.
        foreach (var (ms, fill) in new[] { (1000, (byte)1), (2000, (byte)2), (1500, (byte)3) })
        {
            store.AddRecordingSegment("s1", new RecordingSegment { At = at.ToString("o"), DurationMs = ms, Width = 800, Height = 600, Fps = 5, Data = [fill, fill] });
            at = at.AddMilliseconds(ms);
        }
        var db = new RDPConnManager.Data.DatabaseSession(store, RDPConnManager.Security.CryptoService.FromKey(new byte[32]), null);
        var session = new SessionInfo { Id = "s1", NodeName = "srv", UserLogin = "jan", StartedAt = DateTime.UtcNow.ToString("o") };
        var vm = new RecordingViewModel(db, session, isAdmin: true, startAtMs: 2500);
        var ready = new TaskCompletionSource();
        vm.IndexReady += () => ready.TrySetResult();
        vm.OnLoaded();
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Offsets are running sums of the durations (0, 1000, 3000), and the maximum is the total,
        // 1000 + 2000 + 1500 = 4500.
        Assert.Equal([0L, 1000L, 3000L], Enumerable.Range(0, 3).Select(vm.SegmentOffsetMs));
        Assert.Equal(4500, vm.TimelineMaximum);
        // 2500 ms falls inside the second segment.
        Assert.Equal(2500, vm.InitialSeekMs);

        var path = new TaskCompletionSource<string>();
        // Index 1 is the second segment, whose data is [2, 2].
        vm.EnsureSegment(1, p => path.TrySetResult(p));
        Assert.Equal(new byte[] { 2, 2 }, File.ReadAllBytes(await path.Task.WaitAsync(TimeSpan.FromSeconds(10))));
        vm.OnClosed();
    }

}
