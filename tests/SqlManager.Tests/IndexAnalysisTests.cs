using SqlManager;

namespace SqlManager.Tests;

public class IndexAnalysisTests
{
    [Fact]
    public void A_narrower_missing_index_merges_into_the_wider_one_with_weighted_impact()
    {
        var snap = new IndexAnalysis.Snapshot();
        snap.Missing.Add(new IndexAnalysis.MissingRaw { ObjectId = 5, Schema = "CDN", Table = "TraNag", Equality = ["TrN_GIDTyp"],
            Inequality = ["TrN_Data2", "TrN_Data3"], Included = ["TrN_Stan"], Seeks = 30, AvgUserImpact = 80, AvgTotalUserCost = 2 });
        snap.Missing.Add(new IndexAnalysis.MissingRaw { ObjectId = 5, Schema = "CDN", Table = "TraNag", Equality = ["trn_gidtyp"],
            Inequality = ["TrN_Data2"], Included = ["TrN_Stan", "TrN_KntNumer"], Seeks = 10, AvgUserImpact = 20, AvgTotalUserCost = 2 });

        // Equality columns match regardless of case, and the second index's key columns are a
        // prefix of the first's, so the two merge.
        var row = Assert.Single(IndexAnalysis.BuildMissing(snap));

        Assert.Equal(["TrN_Data2", "TrN_Data3"], row.Inequality);
        Assert.Equal(["TrN_Stan", "TrN_KntNumer"], row.Included);
        // Seeks add up: 30 + 10 = 40.
        Assert.Equal(40, row.SeeksScans);
        // Impact is weighted by seeks: (30*80 + 10*20) / 40 = 65.
        Assert.Equal(65, row.AvgUserImpact, 3);
        Assert.Equal(2, row.MergedCount);
    }
}
