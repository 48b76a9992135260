using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.UI;

namespace RDPConnManager.Tests;

public class LocalizationTests
{
    [Fact]
    public void UnknownKeyRaisesMissingKeyAndShowsTheKey()
    {
        var missing = new List<string>();
        EventHandler<string> handler = (_, key) => missing.Add(key);
        // MissingKey is static, so the handler is removed in finally; a leftover handler would
        // keep collecting keys raised by other tests.
        L.MissingKey += handler;
        try
        {
            Assert.Equal("tests.no.such.key", L.T("tests.no.such.key"));
            Assert.Equal("tests.no.such.plural", L.N("tests.no.such.plural", 3));
            Assert.False(L.Has("tests.no.such.key"));
        }
        finally { L.MissingKey -= handler; }
        // Checked after detaching: Has reports an unknown key without raising MissingKey, so only
        // the two lookups are recorded.
        Assert.Equal(["tests.no.such.key", "tests.no.such.plural"], missing);
    }

    [Fact]
    public void OtherLanguagesFallBackToThePolishTable()
    {
        var pl = L.In("pl").T("common.yes");
        Assert.NotEqual("common.yes", pl);
        Assert.Equal(pl, L.In("en").T("common.yes"));
        // qps shows the Polish text wrapped in brackets and keeps the Polish culture, so
        // untranslated strings stand out while dates and numbers still format.
        Assert.Equal("[" + pl + "]", L.In("qps").T("common.yes"));
        Assert.Equal("pl", L.In("qps").Culture.TwoLetterISOLanguageName);
    }

    [Theory]
    [InlineData(1, "one")]
    [InlineData(2, "few")]
    [InlineData(12, "many")]
    [InlineData(22, "few")]
    [InlineData(21, "many")]
    [InlineData(1.5, "other")]
    public void PolishPluralCategories(double count, string expected)
        => Assert.Equal(expected, PluralRules.Select("pl", count));

    [Fact]
    public void PolishTextPicksTheFormByCount()
        => Assert.Equal("5 plików", PolishText.Count(5, "plik", "pliki", "plików"));

    [Theory]
    [InlineData("pl-PL", "pl")]
    [InlineData("EN", "en")]
    [InlineData("de", null)]
    [InlineData(null, null)]
    public void NormalizeKeepsOnlySupportedLanguages(string? tag, string? expected)
        => Assert.Equal(expected, L.Normalize(tag));

    [Fact]
    public void UseSwitchesTheLanguageUntilDisposed()
    {
        var before = L.Language;
        using (L.Use("uk"))
        {
            Assert.Equal("uk", L.Language);
            Assert.Equal("uk", L.Culture.TwoLetterISOLanguageName);
        }
        // Disposing restores whichever language was active before, not a fixed default.
        Assert.Equal(before, L.Language);
    }

    [Fact]
    public void EnumConverterShowsAndReadsTheLocalizedDescription()
    {
        var converter = new EnumDescriptionConverter(typeof(ClientItemCategory));
        var text = (string)converter.ConvertTo(null!, null!, ClientItemCategory.Access, typeof(string));

        Assert.Equal(L.T("core.clientItem.category.access"), text);
        Assert.NotEqual("core.clientItem.category.access", text);
        Assert.Equal(ClientItemCategory.Access, converter.ConvertFrom(null, null, text));
    }
}
