using System.Text.RegularExpressions;
using RDPConnManager.Localization;
using RDPConnManager.Security;

namespace RDPConnManager.Tests;

/// <summary>The Polish string table against the keys the source names.</summary>
public class LocalizationTableTests
{
    /// <summary>
    /// A key starts with a lower-case letter and has at least one dotted part, so plain words in
    /// strings are not taken for keys.
    /// </summary>
    private const string Key = @"(?<key>[a-z][A-Za-z0-9]*(?:\.[A-Za-z0-9_]+)+)";

    // L.T/F/N (also qualified, through an alias or Localizer, or bare under `using static L`), with a
    // literal key or a two-way conditional of literal keys; {l:Translate key}; Localized* attributes.
    private static readonly Regex[] Patterns =
    [
        new(@"(?:\b(?:L|LM|Localizer)\.|(?<![\w.]))[TFN]\(\s*""" + Key + @""""),
        new(@"(?:\b(?:L|LM|Localizer)\.|(?<![\w.]))[TFN]\(\s*[^""();]*\?\s*""" + Key + @"""\s*:\s*""" + Key.Replace("<key>", "<key2>") + @""""),
        new(@"\{l:Translate\s+" + Key),
        new(@"Localized(?:Description|DisplayName|Category)\(\s*""" + Key + @""""),
    ];

    /// <summary>
    /// Walks up from the test binary to the folder holding Program.sln and throws if none is found,
    /// so the wrong tree is never scanned.
    /// </summary>
    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Program.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("Program.sln not found above " + AppContext.BaseDirectory);
    }

    private static SortedSet<string> KeysInSource()
    {
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        string root = RepoRoot();
        // Only these three projects are scanned; keys used elsewhere go unchecked.
        foreach (var part in new[] { "003_RDPConnManager", "002_RDPConnManagerNetwork", "005_RDPConnManagerWpf" })
        {
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, part), "*.*", SearchOption.AllDirectories))
            {
                if (!file.EndsWith(".cs", StringComparison.Ordinal) && !file.EndsWith(".xaml", StringComparison.Ordinal)) continue;
                // Generated files under obj are skipped.
                if (file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")) continue;
                var text = File.ReadAllText(file);
                // Both keys of a two-way conditional are collected.
                foreach (var pattern in Patterns)
                    foreach (Match m in pattern.Matches(text))
                        foreach (var group in new[] { "key", "key2" })
                            if (m.Groups[group].Success) keys.Add(m.Groups[group].Value);
            }
        }
        return keys;
    }

    [Fact]
    public void EveryKeyTheSourceNamesHasAPolishText()
    {
        var keys = KeysInSource();
        // A lower count means the patterns or paths stopped matching, which would let the test
        // pass with nothing checked.
        Assert.True(keys.Count > 4000, $"only {keys.Count} keys found: the scan lost its way");
        var pl = L.In(L.Fallback);
        var missing = new List<string>();
        EventHandler<string> onMissing = (_, key) => missing.Add(key);
        // MissingKey is static, so the handler is removed in finally and later tests cannot feed
        // this list.
        L.MissingKey += onMissing;
        try
        {
            foreach (var key in keys)
                pl.T(key);
        }
        finally { L.MissingKey -= onMissing; }
        Assert.Empty(missing);
    }

    [Fact]
    public void FormattingFillsEveryPlaceholderOfRealKeys()
    {
        var pl = L.In(L.Fallback);
        string[] texts =
        [
            PasswordPolicy.Requirements,
            pl.F("admin.crowdsec.status", ("machine", "gw1"), ("time", "10:00"), ("url", "http://127.0.0.1:8080")),
            pl.F("ui.app.openFailed", ("error", "disk full"), ("file", "rdp.db")),
            pl.F("main.tunnel.usedByOthers", ("name", "SRV1"), ("others", "Anna"), ("problem", "timeout"), ("tunnel", "VPN A")),
            pl.N("admin.groups.menu.added", 1, ("group", "Serwis"), ("name", "Anna")),
            pl.N("admin.apiDiagnostics.summary", 3, ("avg", "12 ms"), ("errors", 0), ("perMinute", 4), ("since", "10:00")),
        ];
        // A '{' left in any text means a placeholder went unfilled.
        Assert.All(texts, text => Assert.DoesNotContain('{', text));
        // The password requirements must show 12 and 16 once formatted.
        Assert.Contains("12", texts[0]);
        Assert.Contains("16", texts[0]);
        Assert.Contains("disk full", texts[2]);
        Assert.Contains("rdp.db", texts[2]);

        // The count picks the Polish plural form of the table entry.
        Assert.Equal("1 wpis", pl.N("admin.audit.count.entries", 1));
        // Polish uses one form for 1, another for 2 to 4 and a third for 5 and up; these counts
        // cover each.
        Assert.Equal("3 wpisy", pl.N("admin.audit.count.entries", 3));
        Assert.Equal("5 wpisów", pl.N("admin.audit.count.entries", 5));
    }
}
