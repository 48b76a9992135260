using SqlManager;

namespace SqlManager.Tests;

public class SqlSafetyTests
{
    [Fact]
    public void DeleteWithoutWhereIsFlaggedAndFilteredOrJoinedDeleteIsNot()
    {
        var risky = SqlSafety.Analyze("DELETE FROM dbo.Orders");
        var safe = SqlSafety.Analyze("DELETE FROM dbo.Orders WHERE Id = 1");
        // A JOIN or CROSS APPLY counts as a filter, so neither statement is flagged.
        var joined = SqlSafety.Analyze("DELETE o FROM dbo.Orders o JOIN dbo.Gone g ON g.Id = o.Id;\nUPDATE o SET Qty = 0 FROM dbo.Lines o CROSS APPLY dbo.Open(o.Id) f");

        Assert.Contains(risky.Unfiltered, r => r.Target.Contains("Orders"));
        Assert.Empty(safe.Unfiltered);
        Assert.Empty(joined.Unfiltered);
        Assert.True(risky.ModifiesData);
    }

    [Fact]
    public void UnfilteredUpdateTruncateAndDropAreFlaggedWithTheirLines()
    {
        var a = SqlSafety.Analyze("SELECT 1\nGO\nUPDATE dbo.Stock SET Qty = 0\nTRUNCATE TABLE dbo.Log\nGO\nDROP TABLE dbo.Old", firstLine: 10);

        Assert.Equal(["UPDATE dbo.Stock (linia 12)", "TRUNCATE TABLE dbo.Log (linia 13)"], a.Unfiltered.Select(r => r.ToString()));
        Assert.True(a.HasDdl);
        Assert.False(a.HasModuleDdl);
    }

    [Fact]
    public void BackupPlanSelectsTheRowsTheStatementWillTouch()
    {
        var a = SqlSafety.Analyze("DELETE FROM dbo.Orders WHERE Id = 1;\nUPDATE o SET Qty = 0 FROM dbo.Lines o JOIN dbo.Head h ON h.Id = o.HeadId WHERE h.Closed = 1");

        Assert.Equal(2, a.Backups.Count);
        var delete = a.Backups[0];
        // The backup query reuses the statement's FROM and WHERE unchanged behind a TOP cap.
        // StatementSql keeps the original statement text.
        Assert.Equal("SELECT TOP (100001) * FROM dbo.Orders WHERE Id = 1", delete.Sql);
        Assert.Equal("DELETE FROM dbo.Orders WHERE Id = 1", delete.StatementSql);
        Assert.Null(delete.SkipReason);
        var update = a.Backups[1];
        Assert.Equal("dbo.Lines", update.Table);
        // For an aliased UPDATE the backup selects alias.*, so only the target table's columns
        // come back, and Table names the aliased table.
        Assert.StartsWith("SELECT TOP (100001) o.* FROM dbo.Lines o JOIN", update.Sql);
        // InlineSql(n) adds an empty marker column named with n and ends with "; " so several
        // backups can be joined into one batch.
        Assert.Equal("SELECT TOP (100001) N'' AS [__sqlens_backup_3], o.* FROM dbo.Lines o JOIN dbo.Head h ON h.Id = o.HeadId WHERE h.Closed = 1; ",
            update.InlineSql(3));
    }

    [Fact]
    public void BackupIsRefusedWhenItsRowsCannotBeKnownBeforehand()
    {
        // With TOP (n) the affected rows cannot be known in advance, so the backup is refused and
        // Sql is null.
        var top = SqlSafety.Analyze("DELETE TOP (5) FROM dbo.Orders").Backups.Single();
        var variables = SqlSafety.Analyze("IF @x = 1 BEGIN DELETE FROM dbo.Orders WHERE Id = @id END").Backups.Single();
        // Variables inside an IF block get no backup. A variable declared earlier in a
        // straight-line batch can be backed up inline.
        var linear = SqlSafety.Analyze("DECLARE @id int = 1; DELETE FROM dbo.Orders WHERE Id = @id").Backups.Single();

        Assert.StartsWith("TOP (n)", top.SkipReason);
        Assert.Null(top.Sql);
        Assert.NotNull(variables.SkipReason);
        Assert.True(variables.UsesVariables);
        Assert.Null(linear.SkipReason);
        Assert.True(linear.Inline);
    }

    [Theory]
    [InlineData("CREATE OR ALTER PROCEDURE dbo.P AS DELETE FROM dbo.Orders")]
    [InlineData("DELETE FROM #work; TRUNCATE TABLE #work")]
    [InlineData("SELECT 'DELETE FROM dbo.Orders' -- UPDATE dbo.x SET a = 1")]
    [InlineData("IF UPDATE(Qty) PRINT 1")]
    public void ModuleBodiesTempTablesTextAndColumnTestsAreNotRisky(string sql)
    {
        var a = SqlSafety.Analyze(sql);

        Assert.Empty(a.Unfiltered);
        Assert.Empty(a.Backups);
    }

    [Fact]
    public void TransactionControlIsDetected()
    {
        // BEGIN TRAN counts as transaction control; a plain BEGIN...END block does not.
        Assert.True(SqlSafety.Analyze("BEGIN TRAN; UPDATE dbo.T SET a = 1 WHERE b = 2; COMMIT").HasTransactionControl);
        Assert.False(SqlSafety.Analyze("BEGIN SELECT 1 END").HasTransactionControl);
    }

    [Fact]
    public void SingleSelectRejectsIntoAndSecondStatements()
    {
        // A CTE joined by UNION ALL is still one SELECT. INTO, or any second statement, with or
        // without a semicolon, is rejected.
        Assert.True(SqlSafety.IsSingleSelect("WITH c AS (SELECT 1 AS a) SELECT a FROM c UNION ALL SELECT 2"));
        Assert.False(SqlSafety.IsSingleSelect("SELECT * INTO dbo.Copy FROM dbo.T"));
        Assert.False(SqlSafety.IsSingleSelect("SELECT 1 SELECT 2"));
        Assert.False(SqlSafety.IsSingleSelect("SELECT 1; DELETE FROM dbo.T"));
    }
}
