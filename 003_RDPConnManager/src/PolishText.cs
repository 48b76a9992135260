using System;

namespace RDPConnManager {
    /// <summary>
    /// Polish localization helpers: plural forms and diacritic folding.
    /// </summary>
    public static class PolishText {
        /// <summary>Returns the Polish plural form (one / few / many) that fits <paramref name="count"/>.</summary>
        public static string Plural(long count, string one, string few, string many) =>
            PluralRules.Select("pl", (double)count) switch {
                "one" => one,
                "few" => few,
                _     => many,
            };
        /// <summary>
        /// Prints the number before the word, e.g. 5 gives "5" followed by the many form.
        /// </summary>
        public static string Count(long count, string one, string few, string many) =>
            $"{count} {Plural(count, one, few, many)}";

        /// <summary>Lower-cases the text and strips Polish diacritics, for accent-insensitive search.</summary>
        public static string Fold(string text) =>
            string.IsNullOrEmpty(text) ? "" : string.Create(text.Length, text, (span, source) => {
                // Each character maps to exactly one character, so the output length equals the
                // input length and string.Create can fill it in place.
                for (var i = 0; i < source.Length; i++)
                    span[i] = char.ToLowerInvariant(source[i]) switch {
                        'ą' => 'a', 'ć' => 'c', 'ę' => 'e', 'ł' => 'l', 'ń' => 'n',
                        'ó' => 'o', 'ś' => 's', 'ż' or 'ź' => 'z',
                        var c => c,
                    };
            });
    }
}
