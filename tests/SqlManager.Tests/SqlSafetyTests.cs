using SqlManager;

namespace SqlManager.Tests;

public class SqlSafetyTests
{
    [Fact]
    public void DeleteWithoutWhereIsFlaggedAndFilteredDeleteIsNot()
    {
        var risky = SqlSafety.Analyze("DELETE FROM dbo.Orders");
        var safe = SqlSafety.Analyze("DELETE FROM dbo.Orders WHERE Id = 1");

        Assert.Contains(risky.Unfiltered, r => r.Target.Contains("Orders"));
        Assert.Empty(safe.Unfiltered);
        Assert.True(risky.ModifiesData);
    }
}
