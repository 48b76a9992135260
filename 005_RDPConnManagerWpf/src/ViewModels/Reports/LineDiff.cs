namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>
/// Zeilenweiser LCS-Diff: vergleicht zwei Texte Zeile für Zeile und liefert die
/// Merge-Sequenz.
/// </summary>
public static class LineDiff
{
    /// <summary>Zeilenkategorie im Diff.</summary>
    public enum Kind { Same, Added, Removed }

    /// <summary>Liefert die Diff-Sequenz der Zeilen von <paramref name="before"/> nach <paramref name="after"/>.</summary>
    public static List<(Kind kind, string text)> Compute(string before, string after)
    {
        // An empty text yields no lines at all; Split on an empty string would return one empty
        // line and report a spurious change.
        var a = before.Length == 0 ? Array.Empty<string>() : before.Split('\n');
        var b = after.Length == 0 ? Array.Empty<string>() : after.Split('\n');

        // DP-Matrix (n+1)×(m+1) ints — wird sie zu groß, gelten alle alten Zeilen
        // als entfernt und alle neuen als hinzugefügt.
        const int cellLimit = 4_000_000;
        // The long cast keeps the product from overflowing int; for example 3000 × 2000 lines is
        // 6,000,000 cells, above the limit.
        if ((long)a.Length * b.Length > cellLimit)
            return a.Select(l => (Kind.Removed, l)).Concat(b.Select(l => (Kind.Added, l))).ToList();

        // LCS-Tabelle; dann Backtracking zum Merge (Same/Added/Removed,
        // bei Gleichstand zuerst entfernen — die alte Zeile kommt vor der neuen).
        var lcs = new int[a.Length + 1, b.Length + 1];
        // Filled backwards so lcs[i, j] holds the LCS length of the suffixes a[i..] and b[j..];
        // row n and column m stay zero.
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var ops = new List<(Kind kind, string text)>();
        var x = 0; var y = 0;
        while (x < a.Length && y < b.Length)
        {
            // Equal lines are always taken as a match; otherwise the larger remaining LCS decides,
            // with ties removing first.
            if (a[x] == b[y]) { ops.Add((Kind.Same, a[x])); x++; y++; }
            else if (lcs[x + 1, y] >= lcs[x, y + 1]) ops.Add((Kind.Removed, a[x++]));
            else ops.Add((Kind.Added, b[y++]));
        }
        while (x < a.Length) ops.Add((Kind.Removed, a[x++]));
        while (y < b.Length) ops.Add((Kind.Added, b[y++]));
        return ops;
    }
}
