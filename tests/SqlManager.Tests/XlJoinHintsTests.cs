using SqlManager;

namespace SqlManager.Tests;

/// <summary>Join hints read the active product's documentation, so they share XlDocumentationTests' collection.</summary>
[Collection(nameof(XlDocumentation))]
public class XlJoinHintsTests
{
    [Fact]
    public void MakeAliasSkipsUsedAndReservedAliases()
    {
        // "trn" is already used, so a numeric suffix is added.
        Assert.Equal("trn2", XlJoinHints.MakeAlias("TraNag", "TrN", new HashSet<string> { "trn" }));
        // "of" is refused even when no aliases are in use.
        Assert.Equal("of2", XlJoinHints.MakeAlias("OfertyFirm", "Of", new HashSet<string>()));
        // A prefix starting with a digit is not used, and the alias comes from the name's
        // capitals.
        Assert.Equal("tn", XlJoinHints.MakeAlias("TraNag", "1x", new HashSet<string>()));
    }

    [Fact]
    public void ConditionsForAJoinedTableComeFromGidPointersOrDocumentedRelations()
    {
        XlDocumentation.Activate(ErpProduct.Xl);
        var columns = new Dictionary<string, ISet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["TraNag"] = new HashSet<string>(["TrN_GIDTyp", "TrN_GIDNumer", "TrN_KntTyp", "TrN_KntNumer"], StringComparer.OrdinalIgnoreCase),
            ["KntKarty"] = new HashSet<string>(["Knt_GIDTyp", "Knt_GIDNumer"], StringComparer.OrdinalIgnoreCase),
        };
        XlJoinTable kntKarty = new("KntKarty", "CDN", "k"), traNag = new("TraNag", "CDN", "n");

        var gid = XlJoinHints.ConditionsFor(kntKarty, [traNag], t => columns.GetValueOrDefault(t));
        // With joinedFirst false the sides swap, putting the earlier table's columns first.
        var gidJoinedLast = XlJoinHints.ConditionsFor(kntKarty, [traNag], t => columns.GetValueOrDefault(t), joinedFirst: false);

        Assert.Equal(["k.Knt_GIDTyp = n.TrN_KntTyp AND k.Knt_GIDNumer = n.TrN_KntNumer"], gid.Select(c => c.Condition));
        Assert.Equal(["n.TrN_KntTyp = k.Knt_GIDTyp AND n.TrN_KntNumer = k.Knt_GIDNumer"], gidJoinedLast.Select(c => c.Condition));

        XlDocumentation.Activate(ErpProduct.Bpm);
        // No columns are known here, so the condition can only come from the documented relation.
        var documented = XlJoinHints.ConditionsFor(new("DF_WorkDS", "do", "s"), [new("DF_Work", "do", "w")], _ => null);

        Assert.Equal(["s.DWS_DWDId = w.DWD_ID"], documented.Select(c => c.Condition));
        // Leaves Xl active, as it was when this test began.
        XlDocumentation.Activate(ErpProduct.Xl);
    }
}
