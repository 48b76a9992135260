namespace SqlManager.Tests;

public class DataSearchTests
{
    private static DataSearchTable Table()
    {
        var t = new DataSearchTable { Schema = "dbo", Name = "Customers" };
        t.Columns.AddRange([
            new DataSearchColumn("Id", "int", 4, 10, 0),
            new DataSearchColumn("Code", "varchar", 5, 0, 0),
            new DataSearchColumn("Name", "nvarchar", 200, 0, 0),
            new DataSearchColumn("Notes", "nvarchar", -1, 0, 0),
            new DataSearchColumn("Amount", "decimal", 9, 9, 2),
            new DataSearchColumn("Rate", "decimal", 5, 5, 2),
        ]);
        return t;
    }

    [Fact]
    public void NumberIsSearchedInFittingNumericColumnsAndCountSqlOrsThePredicates()
    {
        var v = DataSearchValue.Parse("1234", 0, out var error)!;
        Assert.Null(error);

        var preds = DataSearchEngine.BuildPredicates(Table(), v, new DataSearchOptions());
        // Rate is decimal(5,2), so it tops out at 999.99 and cannot hold 1234. Text columns are
        // not searched for numbers.
        Assert.Equal(["Id", "Amount"], preds.Select(p => p.Column.Name));
        Assert.Equal("[Id] = @i32", preds[0].ParamSql);

        var sql = DataSearchEngine.BuildCountSql(Table(), preds);
        // One scan gives the total plus a per-column count, and WHERE ORs the same predicates.
        Assert.Equal("SELECT COUNT_BIG(*), COUNT_BIG(CASE WHEN [Id] = @i32 THEN 1 END), COUNT_BIG(CASE WHEN [Amount] = @dec THEN 1 END)"
            + " FROM [dbo].[Customers] WITH (NOLOCK) WHERE [Id] = @i32 OR [Amount] = @dec OPTION (MAXDOP 2);", sql);
    }

    [Fact]
    public void QuotedTextUsesEscapedLikeAndSkipsColumnsTooShortOrMaxUnlessAsked()
    {
        var v = DataSearchValue.Parse("'50%_off'", 0, out _)!;
        Assert.Equal(DataSearchKind.Text, v.Kind);

        var preds = DataSearchEngine.BuildPredicates(Table(), v, new DataSearchOptions { Mode = DataSearchMode.Contains });
        // The value is 7 characters long, so Code (5) cannot hold it. Notes is max and is skipped
        // unless asked for.
        var name = Assert.Single(preds);
        // % and _ are escaped with a backslash declared as the ESCAPE character.
        Assert.Equal(@"[Name] LIKE N'%50\%\_off%' ESCAPE '\'", name.LiteralSql);

        var withMax = DataSearchEngine.BuildPredicates(Table(), v, new DataSearchOptions { Mode = DataSearchMode.Exact, IncludeMax = true });
        Assert.Equal(["Name", "Notes"], withMax.Select(p => p.Column.Name));
        Assert.Equal("[Name] = @sn", withMax[0].ParamSql);
    }

    [Fact]
    public void LikePatternsFollowTheMode()
    {
        // [ is escaped too. StartsWith adds only a trailing %.
        Assert.Equal(@"a\[b%", DataSearchEngine.LikePattern("a[b", DataSearchMode.StartsWith));
        // The escape character itself is doubled.
        Assert.Equal(@"%a\\b%", DataSearchEngine.LikePattern(@"a\b", DataSearchMode.Contains));
        Assert.Null(DataSearchValue.Parse("  ", 0, out var error));
        Assert.NotNull(error);
    }
}
