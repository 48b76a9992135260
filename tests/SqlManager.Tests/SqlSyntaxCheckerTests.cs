namespace SqlManager.Tests;

public class SqlSyntaxCheckerTests
{
    [Fact]
    public void GoLinesSplitBatchesAndBelongToNone()
    {
        // GO matches in any case, with surrounding spaces and a trailing comment. A GO inside a
        // string does not split. Each batch keeps the line break before its GO, StartLine is
        // 1-based, and Offset points into the full text.
        const string text = "SELECT 1\r\n  go  \r\nSELECT 2\nGO -- next\nSELECT 'GO'";
        var batches = SqlSyntaxChecker.SplitBatches(text, SqlSyntaxChecker.LineStarts(text));

        Assert.Equal(["SELECT 1\r\n", "SELECT 2\n", "SELECT 'GO'"], batches.Select(b => b.Text));
        Assert.Equal([1, 3, 5], batches.Select(b => b.StartLine));
        Assert.Equal(text.IndexOf("SELECT 2"), batches[1].Offset);
    }

    [Fact]
    public void ScriptEndingWithGoYieldsAnEmptyLastBatch()
    {
        // A trailing GO yields an empty last batch, so callers must cope with empty text.
        const string text = "SELECT 1\nGO";
        var batches = SqlSyntaxChecker.SplitBatches(text, SqlSyntaxChecker.LineStarts(text));
        Assert.Equal(2, batches.Count);
        Assert.Equal("", batches[1].Text);
    }

    [Fact]
    public void LocalCheckMarksUnclosedStringOnItsLineWithoutAServer()
    {
        var result = SqlSyntaxChecker.Analyze("SELECT 1\nSELECT 'abc\nGO\nSELECT (1", "", new Dictionary<string, List<SqlSyntaxChecker.ServerError>>(), CancellationToken.None);
        Assert.Equal([2, 4], result.Diagnostics.Select(d => d.Line));
        Assert.Null(result.ServerCache);
    }
}
