/*
 * Gathers read-only statistics for a database's linked git repository by running git commands in
 * its local folder and parsing their text output. Compute returns null when no link exists. It
 * returns an Empty record with zero counters when the folder has no .git or HEAD cannot be
 * counted, and a filled record otherwise. Git reports timestamps as Unix seconds, which are
 * converted to local time.
 */
using System.Globalization;
using System.IO;
using System.Linq;

namespace SqlManager;

/// <summary>Allmänna (icke-delkategoriserade) statistiken för kopplat repo — exakt vad git kan beräkna, utan gissningar.</summary>
public sealed record GitHubRepoStats(
    string FullName, string HtmlUrl, string Branch, bool Private, DateTime LinkedAt,
    int Commits, DateTime? FirstCommit, DateTime? LastCommit, string? LastMessage, string? LastAuthor,
    int Commits7d, int Commits30d, int? Pending, int Objects, int ObjectsChanged30d,
    IReadOnlyList<(string A, int Count)> Authors, IReadOnlyList<(string Name, int Count, DateTime Last)> TopObjects, string? Error)
{
    public static GitHubRepoStats? Compute(string server, string database)
    {
        // Parses a trimmed Unix-seconds string into local time; non-numeric text yields null
        // instead of throwing.
        static DateTime? Epoch(string cn) =>
            long.TryParse(cn.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? DateTimeOffset.FromUnixTimeSeconds(v).LocalDateTime : null;

        var l = GitHubSync.Link(server, database);
        if (l is null) return null;                                   // inte kopplat → inget kort
        var folder = GitHubSync.RepoFolder(server, database);
        if (!Directory.Exists(Path.Combine(folder, ".git"))) return Empty(l, "");

        var (rc, rOut) = ObjectVersionStore.RunGit(folder, 15000, "rev-list", "--count", "HEAD");
        if (rc != 0) return Empty(l, "");                              // kopplat men tomt/okänd → noll räknare
        // A failed parse leaves commits at 0.
        int.TryParse(rOut.Trim(), out var commits);

        // The format prints timestamp, author and subject on separate lines, so indexes 0, 1 and 2
        // are read in that order when the record is built.
        var last = ObjectVersionStore.RunGit(folder, 15000, "log", "-1", "--format=%ct%n%an%n%s", "HEAD").Output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
        var roots = ObjectVersionStore.RunGit(folder, 15000, "log", "--max-parents=0", "--format=%ct", "HEAD").Output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // Root commits have no parents, and with several roots the earliest wins; Min skips nulls,
        // so the result is null when none parse.
        var first = roots.Select(Epoch).Where(d => d.HasValue).Min();

        var c7 = Since(folder, "7.days");
        var c30 = Since(folder, "30.days");
        var authors = ObjectVersionStore.RunGit(folder, 15000, "log", "--format=%an", "HEAD").Output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).Where(a => a.Length > 0)
            .GroupBy(a => a).Select(g => (A: g.Key, N: g.Count())).OrderByDescending(t => t.N).ThenBy(t => t.A).ToList();
        // Only .sql files at the repository root are counted, since any path containing a slash is
        // in a subfolder.
        var objects = ObjectVersionStore.RunGit(folder, 15000, "ls-files", "--", "*.sql").Output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim()).Count(f => f.Length > 0 && !f.Contains('/'));

        // Ändringar per objekt ur ett enda git log med --name-only.
        var log = ObjectVersionStore.RunGit(folder, 30000, "log", "--format=#%ct", "--name-only", "HEAD").Output;
        var last30 = new Dictionary<string, (int N, DateTime Last)>(StringComparer.OrdinalIgnoreCase);
        var changed30 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        DateTime? ts = null;
        // Each "#<seconds>" header sets ts for the file names listed after it, until the next
        // header replaces it.
        foreach (var raw in log.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line[0] == '#') { ts = Epoch(line[1..]); continue; }
            if (line.Contains('/') || !line.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) continue;
            // Drops the four-character ".sql" suffix, so "dbo.Orders.sql" becomes "dbo.Orders".
            var obj = line[..^4];
            var when = ts ?? DateTime.MinValue;
            // Counts every commit in the whole history that touched the object and keeps its
            // latest timestamp; a missing stamp counts as MinValue.
            last30[obj] = last30.TryGetValue(obj, out var e) ? (e.N + 1, e.Last > when ? e.Last : when) : (1, when);
            if (when >= DateTime.Now.AddDays(-30)) changed30.Add(obj);
        }
        // Keeps the 15 most-changed objects, with ties broken by the most recent change.
        var top = last30.OrderByDescending(kv => kv.Value.N).ThenByDescending(kv => kv.Value.Last).Take(15)
                        .Select(kv => (kv.Key, kv.Value.N, kv.Value.Last)).ToList();

        return new GitHubRepoStats(l.FullName, l.HtmlUrl, l.Branch, l.Private, l.LinkedAt, commits, first,
            last.Length > 0 ? Epoch(last[0]) : null, last.Length > 2 ? last[2] : null, last.Length > 1 ? last[1] : null,
            c7, c30, GitHubSync.PendingCommits(server, database), objects, changed30.Count, authors, top, null);
    }

    internal static GitHubRepoStats Empty(GitHubRepoLink l, string error) => new(l.FullName, l.HtmlUrl, l.Branch,
        l.Private, l.LinkedAt, 0, null, null, null, null, 0, 0, null, 0, 0,
        Array.Empty<(string, int)>(), Array.Empty<(string, int, DateTime)>(), error);

    /// <summary>
    /// Counts commits since a git date expression such as "7.days"; any git or parse failure gives
    /// 0.
    /// </summary>
    internal static int Since(string folder, string since)
    {
        var (c, o) = ObjectVersionStore.RunGit(folder, 15000, "rev-list", "--count", "--since=" + since, "HEAD");
        return c == 0 && int.TryParse(o.Trim(), out var n) ? n : 0;
    }
}
