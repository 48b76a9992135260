/*
 * Data types shared by the GitHub sync code: the repository link stored per database in the
 * settings, the repository details read from the API, a success/message result, and a snapshot
 * that maps object keys to their repository state.
 */
namespace SqlManager;

/// <summary>Dane repozytorium podłączonego do bazy.</summary>
public sealed class GitHubRepoLink
{
    public void OpenInBrowser() => GitHubUi.Open(HtmlUrl);

    public string Owner     { get; set; } = "";
    public string Name      { get; set; } = "";
    public string Branch    { get; set; } = "main";
    public string HtmlUrl   { get; set; } = "";
    public string CloneUrl  { get; set; } = "";
    public bool   Private   { get; set; } = true;
    public DateTime LinkedAt { get; set; }

    /// <summary>
    /// Derived from `Owner` and `Name`; `JsonIgnore` keeps it out of the saved settings.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FullName => Owner + "/" + Name;
}

/// <summary>Repozytorium GitHub.</summary>
public sealed record GitHubRepoInfo(
    string Owner, string Name, string HtmlUrl, string CloneUrl, string DefaultBranch,
    bool Private, string? Description)
{
    public string FullName => Owner + "/" + Name;
    public override string ToString() => FullName + (Private ? "  (prywatne)" : "");
}

public sealed record GitResult(bool Ok, string Message);

/// <summary>Stany obiektów względem repozytorium.</summary>
public sealed class GitObjectStates
{
    private readonly Dictionary<string, GitObjectState> _states;
    /// <summary>
    /// Keeps the passed dictionary itself as its store and records the construction time in
    /// `Taken`.
    /// </summary>
    internal GitObjectStates(GitHubRepoLink link, Dictionary<string, GitObjectState> states, bool upstreamKnown)
    {
        Link = link;
        _states = states;
        UpstreamKnown = upstreamKnown;
        Taken = DateTime.Now;
    }

    public GitHubRepoLink Link { get; }
    public DateTime Taken { get; }

    /// <summary>Czy stan upstreamu został zweryfikowany.</summary>
    public bool UpstreamKnown { get; }

    public int Count => _states.Count;
    public int PushedCount => _states.Values.Count(s => s == GitObjectState.Pushed);

    /// <summary>
    /// Normalizes schema and name through `ObjectKey` so lookups match the stored keys; returns
    /// null for objects that have no file in the repository.
    /// </summary>
    public GitObjectState? Get(string schema, string name)
        => _states.TryGetValue(GitHubSync.ObjectKey(schema, name), out GitObjectState s) ? s : null;

    /// <summary>
    /// Any state other than `Pushed` gets the waiting-for-push text.
    /// </summary>
    public static string Describe(GitObjectState state) => state switch
    {
        GitObjectState.Pushed => "wysłana do GitHub",
        _                     => "w repozytorium, czeka na wysyłkę (push)"
    };
}
