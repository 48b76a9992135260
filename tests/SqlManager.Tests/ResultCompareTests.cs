using System.Data;

namespace SqlManager.Tests;

public class ResultCompareTests
{
    private static DataTable Table(params (int Id, string? Name, decimal Qty)[] rows)
    {
        var t = new DataTable();
        t.Columns.Add("Id", typeof(int));
        t.Columns.Add("Name", typeof(string));
        t.Columns.Add("Qty", typeof(decimal));
        foreach (var r in rows) t.Rows.Add(r.Id, (object?)r.Name ?? DBNull.Value, r.Qty);
        return t;
    }

    [Fact]
    public void KeyedCompareFindsChangedAndOneSidedRows()
    {
        var left = Table((1, "a", 1m), (2, "b", 2m), (3, "c", 3m));
        // Id 1 matches, Id 2 differs only in the case of Name, Id 3 exists only on the left and Id
        // 4 only on the right.
        var right = Table((1, "a", 1m), (2, "B", 2m), (4, "d", 4m));

        var match = ResultCompare.MatchColumns(left, right);
        Assert.Equal(["Id"], ResultCompare.SuggestKey(left, right, match));

        var r = ResultCompare.Compare(left, right, new CompareOptions { KeyColumns = ["Id"] });
        Assert.Equal((1, 1, 1, 1), (r.Unchanged, r.Changed, r.OnlyLeft, r.OnlyRight));
        var changed = r.Rows.Single(x => x.Status == DiffStatus.Changed);
        // IsChanged takes a position in r.Columns, found here by caption.
        Assert.True(changed.IsChanged(r.Columns.FindIndex(c => c.Caption == "Name")));

        // With IgnoreCase, "b" and "B" are equal, so no row counts as changed.
        var ignoringCase = ResultCompare.Compare(left, right, new CompareOptions { KeyColumns = ["Id"], IgnoreCase = true });
        Assert.Equal(0, ignoringCase.Changed);
    }

    [Fact]
    public void ValuesCompareAcrossNumericTypesAndNullOnlyEqualsNull()
    {
        var o = new CompareOptions();
        // Numbers compare by value across types (int 1 equals decimal 1.0).
        Assert.True(ResultCompare.ValuesEqual(1, 1.0m, o));
        // DBNull and null equal each other but never a zero.
        Assert.True(ResultCompare.ValuesEqual(DBNull.Value, null, o));
        Assert.False(ResultCompare.ValuesEqual(DBNull.Value, 0, o));
        Assert.True(ResultCompare.ValuesEqual("x  ", "x", new CompareOptions { IgnoreTrailingSpaces = true }));
    }

    [Fact]
    public void WithoutKeyRowsArePairedByPositionAndExtraRowsAreOneSided()
    {
        // Without key columns rows pair by position and Positional is set. The left table's second
        // row has no partner and counts as OnlyLeft.
        var r = ResultCompare.Compare(Table((1, "a", 1m), (2, "b", 2m)), Table((1, "a", 1m)), new CompareOptions());
        Assert.True(r.Positional);
        Assert.Equal((1, 1), (r.Unchanged, r.OnlyLeft));
    }
}
