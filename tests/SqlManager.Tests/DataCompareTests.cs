namespace SqlManager.Tests;

public class DataCompareTests
{
    /// <summary>
    /// This holds one row of each diff kind. Id is identity and Ver is rowversion, which cannot be
    /// written.
    /// </summary>
    private static DcTableResult Result()
    {
        DcColumn id = new() { Name = "Id", Type = "int", IsIdentity = true };
        DcColumn name = new() { Name = "Name", Type = "nvarchar", MaxLength = 100 };
        DcColumn stamp = new() { Name = "Ver", Type = "rowversion" };
        var info = new DcTableInfo { Schema = "dbo", Name = "Items" };
        info.Columns.AddRange([id, name, stamp]);
        var r = new DcTableResult { Spec = new DcTableSpec { Schema = "dbo", Name = "Items" }, TargetInfo = info, KeyCount = 1, KeyName = "PK_Items" };
        r.Columns.AddRange([id, name, stamp]);
        r.TargetColumns.AddRange([id, name, stamp]);
        r.Rows.Add(new DcDiffRow { Status = DcRowStatus.OnlyInSource, Source = [1, "new", new byte[] { 1 }] });
        r.Rows.Add(new DcDiffRow { Status = DcRowStatus.Different, Source = [2, "O'Hara", new byte[] { 2 }], Target = [2, "old", new byte[] { 3 }], Changed = [1, 2] });
        r.Rows.Add(new DcDiffRow { Status = DcRowStatus.OnlyInTarget, Target = [3, "gone", new byte[] { 4 }] });
        return r;
    }

    [Fact]
    public void ScriptInsertsWithIdentityUpdatesWritableColumnsAndCommentsDeletesOut()
    {
        var script = DataCompare.BuildScript([Result()], "s", "Src", "t", "Tgt", new DataCompare.ScriptOptions(), "test", out var statements);

        // Only the insert and the update count; the commented-out delete does not.
        Assert.Equal(2, statements);
        Assert.Contains("SET IDENTITY_INSERT [dbo].[Items] ON;", script);
        // Ver is left out of the INSERT. Writing Id needs IDENTITY_INSERT on.
        Assert.Contains("INSERT INTO [dbo].[Items] ([Id], [Name]) VALUES (1, N'new');", script);
        // Changed lists Name and Ver, but only Name is set; Ver is named in a trailing comment.
        // The apostrophe is doubled.
        Assert.Contains("UPDATE [dbo].[Items] SET [Name] = N'O''Hara' WHERE [Id] = 2; -- pominięto: Ver", script);
        Assert.Contains("-- DELETE FROM [dbo].[Items] WHERE [Id] = 3;", script);
        Assert.Contains("BEGIN TRANSACTION;", script);
    }

    [Fact]
    public void DeletesAreScriptedWhenRequested()
    {
        var script = DataCompare.BuildScript([Result()], "s", "Src", "t", "Tgt",
            new DataCompare.ScriptOptions { Inserts = false, Updates = false, Deletes = true }, "test", out var statements);
        Assert.Equal(1, statements);
        // With Deletes on, the DELETE starts its own line with no comment marker.
        Assert.Contains("\nDELETE FROM [dbo].[Items] WHERE [Id] = 3;", script.Replace("\r\n", "\n"));
        Assert.DoesNotContain("INSERT INTO", script);
    }

    [Fact]
    public void LiteralsFollowTheTargetColumnType()
    {
        DcColumn date = new() { Name = "D", Type = "date" };
        DcColumn dt = new() { Name = "T", Type = "datetime" };
        Assert.Equal("'2024-05-01'", DataCompare.Literal(new DateTime(2024, 5, 1), date));
        Assert.Equal("'2024-05-01T10:30:00.000'", DataCompare.Literal(new DateTime(2024, 5, 1, 10, 30, 0), dt));
        // A non-date value is written by its own type, even under a date column.
        Assert.Equal("1.5E0", DataCompare.Literal(1.5d, date));
        Assert.Equal("NULL", DataCompare.Literal(null, date));
        // A column named with a LastModBy suffix counts as technical.
        Assert.True(DataCompare.IsTechnical(new DcColumn { Name = "Orders_LastModBy", Type = "int" }));
    }
}
