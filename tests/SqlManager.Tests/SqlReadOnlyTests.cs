using SqlManager;

namespace SqlManager.Tests;

public class SqlReadOnlyTests
{
    [Fact]
    public void ReadingBatchesPassAndAreSplitOnGo()
    {
        // Keywords in the string and the comment are ignored, and "GO 2" still separates batches.
        // GO lines are left out of BatchTexts, while the comment stays in its batch.
        var r = SqlReadOnly.Check("DECLARE @n int = 5;\nSELECT TOP (@n) * FROM dbo.T WHERE Note = 'DELETE' -- DROP\nGO 2\nsp_who2\nGO\nEXEC sys.sp_helptext N'dbo.V'");

        Assert.True(r.Allowed);
        Assert.Equal(["DECLARE @n int = 5;\nSELECT TOP (@n) * FROM dbo.T WHERE Note = 'DELETE' -- DROP", "sp_who2", "EXEC sys.sp_helptext N'dbo.V'"], r.BatchTexts!);
    }

    [Theory]
    [InlineData("SELECT 1;\nUPDATE dbo.T SET a = 1", "UPDATE", 2)]
    [InlineData("SELECT * INTO dbo.Copy FROM dbo.T", "INTO", 1)]
    [InlineData("SELECT * FROM [OPENROWSET](x)", "[OPENROWSET]", 1)]
    [InlineData("BEGIN TRANSACTION", "BEGIN", 1)]
    [InlineData("SELECT NEXT VALUE FOR dbo.Seq", "NEXT", 1)]
    [InlineData("EXEC app.sp_who", "sp_who", 1)]
    [InlineData("EXEC ('DELETE FROM dbo.T')", "EXEC", 1)]
    [InlineData("EXECUTE AS USER = 'x'", "AS", 1)]
    [InlineData("dbo.SaveOrder 1", "SaveOrder", 1)]
    [InlineData("EXEC sp_spaceused 'dbo.T', @updateusage = 'true'", ",", 1)]
    [InlineData("SET IMPLICIT_TRANSACTIONS ON", "IMPLICIT_TRANSACTIONS", 1)]
    public void WritingOrUnlistedStatementsAreDenied(string sql, string token, int line)
    {
        var r = SqlReadOnly.Check(sql);

        Assert.False(r.Allowed);
        Assert.NotNull(r.Message);
        Assert.Equal(token, r.Token);
        Assert.Equal(line, r.Line);
    }

    [Theory]
    [InlineData("")]
    [InlineData("-- only a comment\n/* and another */")]
    [InlineData("SELECT 'open")]
    [InlineData("SELECT 1 /* open")]
    [InlineData("SELECT [open")]
    public void EmptyOrUnterminatedTextIsDenied(string sql)
    {
        // Text with no statement, or with an unclosed string, comment or bracket, is never
        // allowed.
        Assert.False(SqlReadOnly.Check(sql).Allowed);
    }
}
