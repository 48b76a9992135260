using System.Globalization;

namespace RDPConnManager.Localization;

/// <summary>CLDR cardinal plural categories for the interface languages.</summary>
public static class PluralRules
{
    /// <summary>Returns "one", "few", "many" or "other" for <paramref name="count"/> in <paramref name="language"/>.</summary>
    public static string Select(string language, double count)
    {
        var n = Math.Abs(count);
        // v = 0 (no visible fraction digits): only whole numbers take one/few/many.
        if (n != Math.Floor(n)) return "other";
        long i = (long)n, i10 = i % 10, i100 = i % 100;
        bool few = i10 is >= 2 and <= 4 && i100 is < 12 or > 14;
        switch (L.Normalize(language) ?? (language == L.Pseudo ? L.Fallback : language))
        {
            case "pl":
                return i == 1 ? "one" : few ? "few" : "many";
            case "uk":
            case "ru":
                return i10 == 1 && i100 != 11 ? "one" : few ? "few" : "many";
            default:
                return i == 1 ? "one" : "other";
        }
    }
}
