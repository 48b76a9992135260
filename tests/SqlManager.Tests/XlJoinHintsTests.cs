using SqlManager;

namespace SqlManager.Tests;

public class XlJoinHintsTests
{
    [Fact]
    public void MakeAliasSkipsUsedAndReservedAliases()
    {
        Assert.Equal("trn2", XlJoinHints.MakeAlias("TraNag", "TrN", new HashSet<string> { "trn" }));
        Assert.Equal("of2", XlJoinHints.MakeAlias("OfertyFirm", "Of", new HashSet<string>()));
        Assert.Equal("tn", XlJoinHints.MakeAlias("TraNag", "1x", new HashSet<string>()));
    }
}
