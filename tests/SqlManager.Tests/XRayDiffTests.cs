using System.Data;
using SqlManager;

namespace SqlManager.Tests;

public class XRayDiffTests
{
    /// <summary>
    /// Sections are matched between results by title, which also keys the diff's Sections.
    /// </summary>
    private static readonly XRaySection Lines = new("Pozycje", "≡", "SELECT 1");
    private static readonly XRaySection Payments = new("Płatności", "$", "SELECT 2");

    private static DataTable Rows(params object?[] values)
    {
        var t = new DataTable();
        t.Columns.Add("V", typeof(object));
        foreach (var v in values) t.Rows.Add(v ?? DBNull.Value);
        return t;
    }

    private static XRayResult Result(string status, DataTable lines, string? paymentsError, params XRayLink[] links)
    {
        var r = new XRayResult();
        r.Facts.Add(("Numer", "FS-1"));
        r.Facts.Add(("Status", status));
        r.Links.AddRange(links);
        r.Sections.Add(new XRaySectionResult { Section = Lines, Table = lines });
        r.Sections.Add(new XRaySectionResult { Section = Payments, Error = paymentsError });
        return r;
    }

    [Fact]
    public void ComputeReportsChangedFactsLinksAndSectionRows()
    {
        // Rows are compared as a multiset, ignoring order. 1,2,2,null against 2,1,3,null loses one
        // 2 and gains a 3: +1, −1.
        var before = Result("bufor", Rows(1, 2, 2, null), null, new XRayLink(14, 5, "WZ-5", ["Źródło"]));
        var after = Result("zatwierdzony", Rows(2, 1, 3, null), "timeout", new XRayLink(14, 6, "WZ-6", ["Źródło", "Korekta"]));

        var d = XRayDiff.Compute(before, after);

        Assert.Equal([("Status", "bufor", "zatwierdzony")], d.Facts);
        // Added links are listed before removed ones, each with its roles in parentheses.
        Assert.Equal(["+ WZ-6 (Źródło, Korekta)", "− WZ-5 (Źródło)"], d.Links);
        Assert.Equal("+1 wiersz, −1 wiersz", d.Sections["Pozycje"].Text);
        // A section that gained an error reports the error instead of row counts.
        Assert.Equal("błąd zapytania", d.Sections["Płatności"].Text);
        // The summary counts changed facts and links, and names the changed sections.
        Assert.Equal("podsumowanie (1) · powiązania (2) · sekcje: Pozycje, Płatności", d.Summary);
    }

    [Fact]
    public void ReorderedRowsAndTheSameErrorAreNoChange()
    {
        // Reordered rows and the same error on both sides count as no change, giving an empty
        // summary.
        var before = Result("bufor", Rows(1, 2, 3), "timeout");
        var after = Result("bufor", Rows(3, 1, 2), "timeout");

        var d = XRayDiff.Compute(before, after);

        Assert.True(d.IsEmpty);
        Assert.Equal("", d.Summary);
    }

    [Fact]
    public void SectionTextCountsRowsInPolish()
    {
        // Polish plurals: 3 and 22 take "wiersze", 12 and 25 take "wierszy". Totals are shown only
        // when they differ: 20 + 3 − 12 = 11. The 5 to 5 case omits them.
        Assert.Equal("+3 wiersze, −12 wierszy, było 20, jest 11", new XRayDiff.SectionChange(3, 12, 20, 11, null).Text);
        Assert.Equal("+22 wiersze, −25 wierszy", new XRayDiff.SectionChange(22, 25, 5, 5, null).Text);
    }
}
