using System.Text.Json;
using System.Text.Json.Serialization;

namespace RDPConnManager.Data;

/// <summary>
/// Ulubione przypisane do konta — wspólne na każdym komputerze, na którym to konto się loguje.
/// </summary>
public sealed class AccountFavorites
{
    /// <summary>
    /// Caps enforced by Sanitized: more distinct valid ids or non-null groups than these makes it
    /// throw instead of trimming.
    /// </summary>
    public const int MaxItems = 1000;
    public const int MaxGroups = 100;
    public const int MaxIdLength = 64;
    public const int MaxNameLength = 100;

    /// <summary>Znacznik wersji kolekcji nadany przez serwer.</summary>
    public string Stamp { get; set; }

    public List<string> Ids { get; set; } = [];

    public List<FavoriteGroup> Groups { get; set; } = [];

    /// <summary>
    /// Dozwolone id: niepuste, najwyżej <see cref="MaxIdLength"/> znaków, litery i cyfry ASCII
    /// oraz <c>-</c>, <c>.</c>, <c>_</c>, <c>{</c>, <c>}</c>.
    /// </summary>
    public static bool IsValidId(string id)
        => !string.IsNullOrEmpty(id)
           && id.Length <= MaxIdLength
           && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '{' or '}');

    /// <summary>
    /// Porządkuje zestaw: odrzuca niepoprawne i powtórzone id, każdy element zostawia najwyżej
    /// w jednej grupie, a na liście id stawia najpierw elementy spoza grup, potem te z grup.
    /// Przy przekroczeniu limitu elementów lub grup rzuca wyjątek.
    /// </summary>
    public AccountFavorites Sanitized()
    {
        // Invalid ids are dropped before the count check, so only valid distinct ids count toward
        // MaxItems.
        var ids = (Ids ?? []).Where(IsValidId).Distinct(StringComparer.Ordinal).ToList();
        var rawGroups = (Groups ?? []).Where(g => g is not null).ToList();
        if (ids.Count > MaxItems || rawGroups.Count > MaxGroups)
            throw new InvalidOperationException(
                L.F("core.favorites.tooMany", ("items", MaxItems), ("groups", MaxGroups)));
        // Group items must already be in Ids; an item listed only inside a group is discarded.
        var present = ids.ToHashSet(StringComparer.Ordinal);

        // Shared across all groups: the first group that claims an item keeps it, later groups
        // lose it.
        var grouped = new HashSet<string>(StringComparer.Ordinal);
        var groupIds = new HashSet<string>(StringComparer.Ordinal);
        var groups = rawGroups.Select(g =>
        {
            // Niepoprawne lub powtórzone id grupy dostaje nowe, żeby grupy się nie zlały.
            var id = IsValidId(g.Id) && groupIds.Add(g.Id) ? g.Id : Guid.NewGuid().ToString("N");
            // Records a freshly generated id too, so a later group whose id equals it is renamed
            // as well.
            groupIds.Add(id);
            var name = (g.Name ?? "").Trim();
            if (name.Length > MaxNameLength)
                // Utnij, ale nie do zera — grupa bez nazwy niczym by się nie wyróżniała.
                name = name[..MaxNameLength];
            // Empty or whitespace names become the localized default name, so every group has a
            // visible label.
            return new FavoriteGroup
            {
                Id = id,
                Name = name.Length == 0 ? L.T("core.favorites.newGroup") : name,
                Items = (g.Items ?? []).Where(i => i is not null && present.Contains(i) && grouped.Add(i)).ToList(),
                Collapsed = g.Collapsed,
            };
        }).ToList();

        // Ungrouped ids keep their original order, followed by grouped ids in group order; Stamp
        // is carried over unchanged.
        return new AccountFavorites
        {
            Ids = ids.Where(i => !grouped.Contains(i)).Concat(groups.SelectMany(g => g.Items)).ToList(),
            Groups = groups,
            Stamp = Stamp,
        };
    }

    /// <summary>Czy dwa zestawy opisują to samo (znacznika nie wlicza się, bo inaczej każdy zapis porównywałby się z własnym echem).</summary>
    public bool SameAs(AccountFavorites other)
    {
        // Order-sensitive: the same ids or groups in a different order count as a change.
        if (!Ids.SequenceEqual(other.Ids) || Groups.Count != other.Groups.Count)
            return false;
        return Groups.Zip(other.Groups).All(p => p.First.Id == p.Second.Id
                                                 && p.First.Name == p.Second.Name
                                                 && p.First.Collapsed == p.Second.Collapsed
                                                 && p.First.Items.SequenceEqual(p.Second.Items));
    }

    public string ToJson()
        => JsonSerializer.Serialize(this);

    /// <summary>
    /// Returns null for blank or malformed JSON; callers must handle null as well as a result.
    /// </summary>
    public static AccountFavorites Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<AccountFavorites>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
