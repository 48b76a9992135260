namespace SqlManager.Tests;

public class XeAnalysisTests
{
    [Fact]
    public void WritesAreFoundInCodeButNotInCommentsOrStrings()
    {
        Assert.True(XeAnalysis.IsWriteStatement("UPDATE dbo.Orders SET Qty = 1"));
        // Write keywords inside strings or comments do not count.
        Assert.False(XeAnalysis.IsWriteStatement("SELECT 'DELETE FROM x' -- UPDATE y"));
        Assert.False(XeAnalysis.IsWriteStatement("SELECT * FROM dbo.Orders"));
    }

    [Fact]
    public void TablesAreCountedAsWrittenOrReadWithAliasesAndTempTablesLeftOut()
    {
        XeEvent E(string text, long rows = 0) => new() { Kind = XeKind.Statement, Text = text, RowCount = rows };
        // The UPDATE through alias o is credited to dbo.Orders, and the joined dbo.Items counts as
        // read. Orders gets 2 writes and 3 + 2 = 5 changed rows. Items is read twice. #tmp is left
        // out.
        var tables = XeAnalysis.Tables(
        [
            E("UPDATE o SET Qty = 1 FROM dbo.Orders o JOIN dbo.Items i ON i.Id = o.ItemId", 3),
            E("INSERT INTO dbo.Orders (Id) SELECT Id FROM #tmp", 2),
            E("SELECT * FROM dbo.Items"),
        ], null);

        // The test relies on dbo.Orders coming first in the result.
        var orders = tables.First();
        Assert.Equal("dbo.Orders", orders.Name);
        Assert.Equal((2, 1, 1, 5L), (orders.Writes, orders.Updates, orders.Inserts, orders.RowsChanged));
        var items = Assert.Single(tables, t => t.Name == "dbo.Items");
        Assert.Equal((0, 2), (items.Writes, items.Reads));
        Assert.DoesNotContain(tables, t => t.Name.Contains("#tmp"));
    }

    [Fact]
    public void ATopClauseBeforeFromOrIntoStillNamesTheWrittenTable()
    {
        // TOP (n) is skipped before FROM or INTO, so the written table is still found. dbo.Log is
        // also read by the INSERT's SELECT.
        var tables = XeAnalysis.Tables(
        [
            new() { Kind = XeKind.Statement, Text = "DELETE TOP (100) FROM dbo.Log WHERE Id < 5" },
            new() { Kind = XeKind.Statement, Text = "INSERT TOP (5) INTO dbo.Archive SELECT * FROM dbo.Log" },
        ], null);

        var log = Assert.Single(tables, t => t.Name == "dbo.Log");
        Assert.Equal((1, 1, 1), (log.Writes, log.Deletes, log.Reads));
        Assert.Equal(1, Assert.Single(tables, t => t.Name == "dbo.Archive").Inserts);
    }
}
