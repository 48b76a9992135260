using ClosedXML.Excel;
using RDPConnManager.Data;
using RDPConnManager.Link;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Import;
using RDPConnManager.Wpf.Services.RemoteTools;
using RDPConnManager.Wpf.ViewModels.Reports;

namespace RDPConnManager.Tests;

public class WpfReportsTests
{
    [Fact]
    public void KnowledgeMarkupParsesTheToolbarSyntaxIntoBlocksAndInlines()
    {
        var blocks = KbMarkup.Parse("## Setup\nFirst line\nsecond **bold** and *it* with `code` [docs](https://example.org/a)\n\n- one\n3. three\n> note\n---\n```\nx = 1\n```\n"
                                    + KbMarkup.ImageTag("img-7", "screen"));

        Assert.Equal([KbBlockKind.Heading, KbBlockKind.Paragraph, KbBlockKind.Bullet, KbBlockKind.Numbered,
                      KbBlockKind.Quote, KbBlockKind.Rule, KbBlockKind.Code, KbBlockKind.Image], blocks.Select(b => b.Kind));
        Assert.Equal(2, blocks[0].Level);
        Assert.Equal(3, blocks[3].Level);
        Assert.Equal("x = 1", blocks[6].Code);
        Assert.Equal(("img-7", "screen"), (blocks[7].ImageId, blocks[7].Alt));
        var inlines = blocks[1].Inlines;
        Assert.Equal("First line second ", inlines[0].Text);
        Assert.Contains(inlines, i => i is { Kind: KbInlineKind.Bold, Text: "bold" });
        Assert.Contains(inlines, i => i is { Kind: KbInlineKind.Italic, Text: "it" });
        Assert.Contains(inlines, i => i is { Kind: KbInlineKind.Code, Text: "code" });
        Assert.Contains(inlines, i => i is { Kind: KbInlineKind.Link, Text: "docs", Url: "https://example.org/a" });
    }

    [Fact]
    public void KnowledgeLinksOpenOnlyForWebAndMail()
    {
        Assert.Equal("https://example.org/", KbMarkup.SafeUrl(" https://example.org "));
        Assert.NotNull(KbMarkup.SafeUrl("mailto:it@example.org"));
        foreach (var bad in new[] { null, "", "javascript:alert(1)", "file:///c:/windows", "relative/path" })
            Assert.Null(KbMarkup.SafeUrl(bad));
        // An unclosed marker stays plain text.
        Assert.Equal([KbInlineKind.Text], KbMarkup.Inlines("2 * 3 = 6").Select(i => i.Kind));
    }

    [Fact]
    public void NetworkScanResultBecomesAnImportListInAddressOrder()
    {
        const string json = """
            {"range":"10.0.0.0/24","scanner":"","scanned":254,"total":254,"elapsedMs":2500,"truncated":true,
             "hosts":[{"address":"10.0.0.10","name":"srv10.corp.local.","ports":[3389]},
                      {"address":"10.0.0.9","ports":[22]},
                      {"address":"not-an-ip"}]}
            """;
        var list = ImportParser.Scan(json);

        Assert.Equal(ImportSourceKind.NetworkScan, list.Kind);
        Assert.Equal("scan:10.0.0.0/24", list.SourceKey);
        Assert.True(list.Partial);
        Assert.Equal(["10.0.0.9", "10.0.0.10"], list.Items.Select(i => i.Key));
        Assert.Equal("10.0.0.9", list.Items[0].Name);
        Assert.Equal("srv10.corp.local", list.Items[1].DnsName);
        Assert.Equal("RDP", list.Items[1].ServicesText);
        Assert.Empty(ImportParser.Scan("null").Items);
    }

    [Fact]
    public void DirectoryImportKeysItemsAndMatchesThemToExistingConnections()
    {
        const string json = """
            [{"Name":"SRV-A","Id":"GUID-A","Dn":"CN=SRV-A,OU=Oddzialy\\, IT,DC=corp,DC=local","Domain":"corp.local","Ip":"10.1.0.5, 10.1.0.6","Enabled":true},
             {"Name":"SRV-B","Id":"GUID-B","Ip":["10.1.0.7"]},
             {"Name":"","Id":"GUID-C"}]
            """;
        var list = ImportParser.ActiveDirectory(json, "fallback");
        Assert.Equal("ad:corp.local", list.SourceKey);
        Assert.Equal(["guid-a", "guid-b"], list.Items.Select(i => i.Key));
        Assert.Equal(["10.1.0.5", "10.1.0.6"], list.Items[0].Addresses);

        var existing = new ConnectionNode { Name = "old", Kind = NodeKind.Connection, Host = "10.1.0.7:3389" };
        var gone = new ConnectionNode { Name = "gone", Kind = NodeKind.Connection, Host = "10.1.0.99" };
        gone.Settings.ImportSource = "ad:corp.local";
        gone.Settings.ImportKey = "guid-z";
        var matches = ServerImport.Match(list, [existing, gone], preferDns: false);

        Assert.Equal([ImportStatus.New, ImportStatus.Exists, ImportStatus.Missing], matches.Select(m => m.Status));
        Assert.Same(existing, matches[1].Node);
        Assert.Same(gone, matches[2].Node);
    }

    [Fact]
    public void HistoryDiffMarksAddedAndRemovedLines()
    {
        var diff = LineDiff.Compute("a\nb\nc", "a\nc\nd");
        Assert.Equal([(LineDiff.Kind.Same, "a"), (LineDiff.Kind.Removed, "b"), (LineDiff.Kind.Same, "c"), (LineDiff.Kind.Added, "d")], diff);
        Assert.Empty(LineDiff.Compute("", ""));
    }

    [Fact]
    public void ReportExportWritesTypedColumnsAndBoldTotals()
    {
        var path = Path.Combine(Path.GetTempPath(), $"rcm-report-{Guid.NewGuid():N}.xlsx");
        try
        {
            var book = new XlsxWriter();
            var sheet = book.AddSheet("A sheet name longer than thirty-one characters")
                .Column("Client", 20).Column("Hours", 10, XlsxWriter.Format.Number2).Column("Time", 10, XlsxWriter.Format.Duration);
            sheet.Rows.Add(["ACME", 1.5, TimeSpan.FromHours(36)]);
            sheet.BoldRows.Add(sheet.Rows.Count);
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
        Assert.Equal("ACME_ Sp. z o.o.", ReportCommon.SafeName(" ACME/ Sp. z o.o. "));
        Assert.Equal("_", ReportCommon.SafeName("  "));
    }
}

public sealed class WpfRecordingTests : TempStoreTest
{
    [Fact]
    public async Task PlayerTimelineLaysSegmentsEndToEndAndFetchesTheChosenOne()
    {
        var store = NewStore();
        var at = DateTime.UtcNow.AddHours(-1);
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

        Assert.Equal([0L, 1000L, 3000L], Enumerable.Range(0, 3).Select(vm.SegmentOffsetMs));
        Assert.Equal(4500, vm.TimelineMaximum);
        Assert.Equal(2500, vm.InitialSeekMs);

        var path = new TaskCompletionSource<string>();
        vm.EnsureSegment(1, p => path.TrySetResult(p));
        Assert.Equal(new byte[] { 2, 2 }, File.ReadAllBytes(await path.Task.WaitAsync(TimeSpan.FromSeconds(10))));
        vm.OnClosed();
    }

    [Fact]
    public void ReportScheduleSaveChecksTimeAndRecipientsAndKeepsOnlyOfferedChannels()
    {
        // As the report centre hands a new schedule to its editor: no time, the user's address.
        var schedule = new ReportSchedule { Enabled = true, Recipients = ["ja@example.org"], Period = "lastMonth" };
        var catalog = new ReportCatalog([], [], CanMail: true, Email: "ja@example.org", IsAdmin: false, MaxRows: 100);
        var vm = new ReportScheduleViewModel(schedule, catalog, [new("lastMonth", "Last month")]);

        vm.SaveCommand.Execute(null);
        Assert.Equal(RDPConnManager.Localization.L.T("reports.schedule.badTime"), vm.Error);
        Assert.Null(vm.Result);

        vm.Time = "7:05";
        vm.Recipients = " ";
        vm.SaveCommand.Execute(null);
        Assert.Equal(RDPConnManager.Localization.L.T("reports.schedule.noRecipient"), vm.Error);
        Assert.Null(schedule.Time);

        vm.Recipients = "a@example.org; b@example.org";
        vm.Teams = true;
        vm.SaveCommand.Execute(null);
        Assert.Same(schedule, vm.Result);
        Assert.Equal("07:05", schedule.Time);
        Assert.Equal(["a@example.org", "b@example.org"], schedule.Recipients);
        Assert.Equal(["mail"], schedule.Channels);
    }
}
