using System.Text.Json;
using RDPConnManager.Data;

namespace RDPConnManager.Models;

/// <summary>
/// The teams of a local store, kept as one JSON setting, and the membership questions asked of
/// them: which teams a user is in, whom a manager manages and which access groups a team grants.
/// </summary>
public static class TeamDirectory
{
    public const string SettingKey = "teams.directory";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static List<Team> Load(DbConnectionStore store)
    {
        var json = store.GetSetting(SettingKey);
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<Team>>(json, Json) ?? []; }
        catch (JsonException) { return []; }
    }

    public static void Save(DbConnectionStore store, IEnumerable<Team> teams)
        => store.SetSetting(SettingKey, JsonSerializer.Serialize(teams.ToList(), Json));

    /// <summary>The teams <paramref name="userId"/> manages or belongs to.</summary>
    public static IEnumerable<Team> TeamsOf(IEnumerable<Team> teams, string userId)
        => teams.Where(t => t.Includes(userId));

    /// <summary>The members of the teams <paramref name="userId"/> manages.</summary>
    public static IReadOnlyCollection<string> ManagedUserIds(IEnumerable<Team> teams, string userId)
        => teams.Where(t => t.ManagerUserId == userId).SelectMany(t => t.AllUserIds()).ToHashSet(StringComparer.Ordinal);

    /// <summary>The access groups granted through the teams of <paramref name="userId"/>.</summary>
    public static IEnumerable<string> GroupIdsOf(IEnumerable<Team> teams, string userId)
        => TeamsOf(teams, userId).SelectMany(t => t.GroupIds).Distinct(StringComparer.Ordinal);
}
