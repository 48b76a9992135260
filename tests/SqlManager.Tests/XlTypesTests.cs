using SqlManager;

namespace SqlManager.Tests;

public class XlTypesTests
{
    [Fact]
    public void ToDateTimeReadsDaysSecondsAndClockValues()
    {
        Assert.Equal(new DateTime(2020, 1, 9), XlTypes.ToDateTime(XlDateKind.Date, 80_000));
        // A timestamp of 80_000 gives the same day as a date of 80_000, so small timestamps count
        // as days.
        Assert.Equal(new DateTime(2020, 1, 9), XlTypes.ToDateTime(XlDateKind.Timestamp, 80_000));
        Assert.Equal(new DateTime(2021, 9, 9, 1, 46, 40), XlTypes.ToDateTime(XlDateKind.Timestamp, 1_000_000_000));
        // 360_001 must come out as exactly one hour, with no fraction.
        Assert.Equal(new TimeSpan(1, 0, 0), XlTypes.ToDateTime(XlDateKind.Time, 360_001)!.Value.TimeOfDay);
    }

    /// <summary>
    /// 36_000 falls below the accepted day range, while 80_000 is inside it. 3_000_000_000 exceeds
    /// Int32.MaxValue and must give null rather than throw.
    /// </summary>
    [Theory]
    [InlineData(XlDateKind.None, 80_000)]
    [InlineData(XlDateKind.Date, 0)]
    [InlineData(XlDateKind.Date, 999_999)]
    [InlineData(XlDateKind.Date, 36_000)]
    [InlineData(XlDateKind.Timestamp, 3_000_000_000)]
    [InlineData(XlDateKind.Time, 8_640_002)]
    public void ToDateTimeGivesNoDateForPlaceholdersAndOutOfRangeValues(XlDateKind kind, long value)
    {
        Assert.Null(XlTypes.ToDateTime(kind, value));
    }

    /// <summary>
    /// Brackets around the name are ignored. When the name alone does not decide, the description
    /// can give a kind or rule one out.
    /// </summary>
    [Theory]
    [InlineData("TrN_Data2", null, XlDateKind.Date)]
    [InlineData("[Knt_DataZal]", null, XlDateKind.Date)]
    [InlineData("Twr_CzasModyfikacji", "liczba sekund", XlDateKind.Timestamp)]
    [InlineData("ZaN_GodzinaWystawienia", null, XlDateKind.Time)]
    [InlineData("TrN_DataTyp", null, XlDateKind.None)]
    [InlineData("Knt_Termin", "ilość dni na zapłatę", XlDateKind.None)]
    [InlineData("Knt_Termin", "Data i czas zapisu", XlDateKind.Timestamp)]
    [InlineData("Knt_Ostatni", "data ostatniej wizyty", XlDateKind.Date)]
    [InlineData("Knt_Ostatni", "Opis", XlDateKind.None)]
    public void GetDateKindUsesTheNameThenTheDescription(string column, string? description, XlDateKind expected)
    {
        Assert.Equal(expected, XlTypes.GetDateKind(column, description));
    }

    [Fact]
    public void GidLookupBuildsNavigationAndFindsColumnPairs()
    {
        Assert.Equal("SELECT * FROM CDN.TraNag WHERE TrN_GIDTyp = 1521 AND TrN_GIDNumer = 7;", XlTypes.NavigateSql(1521, 7));
        Assert.Equal("SELECT * FROM CDN.KntKarty WHERE Knt_GIDNumer = 7;", XlTypes.NavigateSql(32, 7));
        // A zero number gives no statement, and so does an unknown type.
        Assert.Null(XlTypes.NavigateSql(32, 0));
        Assert.Null(XlTypes.NavigateSql(-999, 1));

        string[] cols = ["TrE_GIDTyp", "TrE_GIDNumer", "TrE_TwrTyp", "TrE_TwrNumer", "TrN_TrNTyp", "TrN_TrNNumer", "TrE_ZamSubGIDNumer", "TrE_ZamGIDTyp", "TrE_ZamGIDNumer"];
        Assert.Equal(("TrE_TwrTyp", "TrE_TwrNumer"), XlTypes.FindGidPair(cols, "TrE_TwrNumer"));
        // A Sub column resolves to the pair without Sub.
        Assert.Equal(("TrE_ZamGIDTyp", "TrE_ZamGIDNumer"), XlTypes.FindGidPair(cols, "TrE_ZamSubGIDNumer"));
        // TrN_TrNNumer gets no pair even though TrN_TrNTyp is in the list.
        Assert.Null(XlTypes.FindGidPair(cols, "TrN_TrNNumer"));
        Assert.Null(XlTypes.FindGidPair(cols, "TrE_Ilosc"));
    }
}
