using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace SqlManager;

/// <summary>
/// Różnica dwóch X-Rayów: zmienione wartości podsumowania, dodane i usunięte powiązania oraz sekcje, których wiersze się zmieniły.
/// Wiersze sekcji porównywane są jako wielozbiór odcisków (wartości połączone separatorem, NULL jako ∅).
/// </summary>
public sealed class XRayDiff
{
    public sealed record SectionChange(
        int Added, int Removed, int RowsBefore, int RowsAfter, string? Error)
    {
        /// <summary>
        /// Error replaces the counts entirely. Parts that are zero or unchanged are dropped, so the
        /// text can be empty.
        /// </summary>
        public string Text => Error ?? string.Join(", ",
            new[]
            {
                Added   > 0 ? $"+{Added} {Rows(Added)}"     : null,
                Removed > 0 ? $"−{Removed} {Rows(Removed)}" : null,
                RowsBefore != RowsAfter ? $"było {RowsBefore}, jest {RowsAfter}" : null,
            }.Where(x => x != null));

        /// <summary>
        /// Polish plural: 1 takes "wiersz", endings 2–4 take "wiersze" except 12–14, and everything
        /// else takes "wierszy". So 3 and 22 give "wiersze", while 12 and 25 give "wierszy".
        /// </summary>
        private static string Rows(int n) => n == 1 ? "wiersz" :
            n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? "wiersze" : "wierszy";
    }

    public List<(string Sub, string Was, string Teraz)> Facts { get; } = [];
    public List<string> Links { get; } = [];
    public Dictionary<string, SectionChange> Sections { get; } = new();

    public bool IsEmpty =>
        Facts.Count == 0 && Links.Count == 0 && Sections.Count == 0;

    /// <summary>Jedna linia opisująca, co się zmieniło; pusta, gdy nie ma różnic.</summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            if (Facts.Count > 0) parts.Add($"podsumowanie ({Facts.Count})");
            if (Links.Count > 0) parts.Add($"powiązania ({Links.Count})");
            if (Sections.Count > 0) parts.Add("sekcje: " + string.Join(", ", Sections.Keys));
            return string.Join(" · ", parts);
        }
    }

    public static XRayDiff Compute(XRayResult before, XRayResult after)
    {
        var r = new XRayDiff();

        // If a Label appears more than once, only its first value is compared.
        var factsBefore = before.Facts.GroupBy(f => f.Label).ToDictionary(g => g.Key, g => g.First().Value);
        var factsAfter = after.Facts.GroupBy(f => f.Label).ToDictionary(g => g.Key, g => g.First().Value);
        // After's keys come first, so new and changed facts precede removed ones. A Label missing on
        // one side gives null there.
        foreach (var label in after.Facts.Select(f => f.Label).Concat(before.Facts.Select(f => f.Label)).Distinct())
        {
            factsBefore.TryGetValue(label, out var was);
            factsAfter.TryGetValue(label, out var now);
            if (was != now) r.Facts.Add((label, was, now));
        }

        // Links are matched by (Typ, Numer) only, so a change of name or roles is not reported.
        var linksBefore = before.Links.Select(l => (l.Typ, l.Numer)).ToHashSet();
        var linksAfter = after.Links.Select(l => (l.Typ, l.Numer)).ToHashSet();
        foreach (var l in after.Links.Where(l => !linksBefore.Contains((l.Typ, l.Numer))))
            r.Links.Add($"+ {l.Name} ({string.Join(", ", l.Roles)})");
        foreach (var l in before.Links.Where(l => !linksAfter.Contains((l.Typ, l.Numer))))
            r.Links.Add($"− {l.Name} ({string.Join(", ", l.Roles)})");

        foreach (var s in after.Sections)
        {
            // Sections present in only one snapshot are never reported.
            var o = before.Sections.FirstOrDefault(x => x.Section.Title == s.Section.Title);
            if (o == null) continue;

            if (s.Error != null || o.Error != null)
            {
                // Failing in both snapshots with the same error is no change, and rows are not
                // compared.
                if (s.Error != o.Error)
                    r.Sections[s.Section.Title] = new(0, 0, o.Rows, s.Rows,
                        s.Error != null ? "błąd zapytania" : "zapytanie już działa");
                continue;
            }

            // Sekcje porównywane są jako wielozbiór wierszy, a nie wiersz po wierszu, więc sama zmiana kolejności nie jest różnicą.
            var bag = new Dictionary<string, int>();
            foreach (var sig in Signatures(o.Table))
                bag[sig] = bag.GetValueOrDefault(sig) + 1;
            var gone = 0;
            foreach (var sig in Signatures(s.Table))
            {
                // Each after-row consumes one matching before-occurrence, so duplicates count
                // separately. An unmatched after-row is counted in gone and stored as Added.
                if (bag.TryGetValue(sig, out var k) && k > 0) bag[sig] = k - 1;
                else gone++;
            }
            // Before-occurrences left unconsumed are rows missing from after; they are stored as
            // Removed.
            var added = bag.Values.Sum();
            if (gone > 0 || added > 0)
                r.Sections[s.Section.Title] = new(gone, added, o.Rows, s.Rows, null);
        }

        return r;
    }

    private static IEnumerable<string> Signatures(DataTable? t)
    {
        // A null table has no rows, so every row on the other side counts as a difference.
        if (t == null) yield break;
        foreach (DataRow row in t.Rows)
            yield return string.Join("\x1F", row.ItemArray.Select(v =>
                v is System.DBNull or null ? "∅" : System.Convert.ToString(v, CultureInfo.InvariantCulture)));
    }
}
