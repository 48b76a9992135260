using System.Text.Json;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Localization;

namespace RDPConnManager.Tests.Favorites;

/// <summary>The favourites of a profile, kept in the config under the store's profile key, and their exchange with the account.</summary>
public sealed class FavoritesTests : TempStoreTest
{
    /// <summary>
    /// Every change must save and keep one flat order in which ungrouped favourites come before
    /// grouped ones.
    /// </summary>
    [Fact]
    public void FavouritesAreAddedGroupedReorderedAndRemovedInOneFlatOrder()
    {
        var store = NewStore();
        var config = new AppConfig();
        var saves = 0;
        var favorites = new FavoritesService(config, store.ProfileKey, () => saves++);

        foreach (var id in new[] { "a", "b", "c", "d" })
            favorites.Add(id);
        // Adding an id that is already a favourite leaves a single entry.
        favorites.Add("a");
        // The group name is trimmed, so "  Servers " is stored as "Servers".
        var group = favorites.CreateGroup("  Servers ");
        favorites.Move("b", group.Id, 0);
        Assert.True(favorites.MoveNear("d", "b", after: true));
        Assert.True(favorites.MoveBy("a", -1));
        // "a" already stands first, so this move cannot happen and returns false.
        Assert.False(favorites.MoveBy("a", -1));
        // b and d are both in Servers, so they follow the ungrouped a and c.
        Assert.Equal(["a", "c", "b", "d"], favorites.Ids);
        Assert.Equal(("Servers", group.Id), (group.Name, favorites.GroupOf("d")!.Id));

        // Unknown ids and repeats in the requested order are ignored; only "c" moves, ahead of
        // "a".
        favorites.Reorder(null, ["c", "unknown", "c"]);
        Assert.True(favorites.Remove("b"));
        Assert.False(favorites.Remove("b"));
        // Deleting the group hands its remaining item "d" back to the ungrouped list, after "c"
        // and "a".
        Assert.True(favorites.DeleteGroup(group.Id));
        Assert.Equal(["c", "a", "d"], config.FavoritesFor(store.ProfileKey));
        Assert.Empty(favorites.Groups);
        // Twelve saves pin which of the calls above persist the config, so a change in which calls
        // save shows up here.
        Assert.Equal(12, saves);
    }

    [Fact]
    public void AnOddConfigKeepsEachIdOnceInOneGroupAndAnEmptyPruneKeepsAll()
    {
        var config = new AppConfig();
        // Duplicates and the empty id are dropped; each id keeps its first place.
        config.Favorites["p"] = ["x", "x", "", "y", "z"];
        // Both groups claim "z" and only the first keeps it; "gone" is not a favourite and is
        // dropped.
        config.FavoriteGroups["p"] = [new FavoriteGroup { Items = ["z", "gone"] }, new FavoriteGroup { Items = ["z", "y"] }];
        var favorites = new FavoritesService(config, "p", () => { });

        // x is ungrouped and comes first, then z of the first group, then y of the second.
        Assert.Equal(["x", "z", "y"], favorites.Ids);
        Assert.Equal(["z", "y"], favorites.Groups.Select(g => string.Join(",", g.Items)));
        // Pruning against an empty set removes nothing; against x and y it removes only z.
        Assert.Equal(0, favorites.Prune([]));
        Assert.Equal(1, favorites.Prune(["x", "y"]));
        Assert.Equal(["x", "y"], favorites.Ids);
    }

    [Fact]
    public async Task TheAccountSetIsPulledThenALocalChangeIsPushedAndItsEchoKnown()
    {
        var (api, server) = ChannelTests.SignedIn();
        var onServer = new AccountFavorites { Stamp = "s1", Ids = ["n1", "n2"], Groups = [new FavoriteGroup { Id = "g1", Name = "Prod", Items = ["n2"] }] };
        server.Methods["GetMyFavorites"] = _ => FakeApiServer.Ok(onServer);
        server.Methods["SaveMyFavorites"] = args =>
        {
            onServer = args.GetProperty("favorites").Deserialize<AccountFavorites>(ApiCrypto.Json)!;
            onServer.Stamp = "s2";
            return FakeApiServer.Ok(onServer);
        };
        var config = new AppConfig();
        var favorites = new FavoritesService(config, api.ProfileKey, () => { });
        var sync = new FavoritesSync(favorites, api, config, api.ProfileKey, FakeApiServer.Account, () => { });

        Assert.Equal(FavoritesPullResult.Changed, await sync.PullAsync());
        Assert.Equal(["n1", "n2"], favorites.Ids);
        Assert.Equal("Prod", favorites.GroupOf("n2")!.Name);

        // The new id joins the ungrouped part ahead of the grouped "n2", and that is the order the
        // server receives.
        favorites.Add("n3");
        sync.MarkChanged();
        Assert.True(sync.Pending);
        Assert.True(await sync.PushAsync());
        Assert.Equal(["n1", "n3", "n2"], onServer.Ids);
        Assert.False(sync.Pending);
        // The stamp the server returned for this push is remembered, so pulling it back reports
        // NoChange instead of reapplying it.
        Assert.True(sync.IsOwnStamp("s2"));
        Assert.Equal(FavoritesPullResult.NoChange, await sync.PullAsync());
    }

    [Fact]
    public async Task AFreshAccountTakesOnlyItsOwnSetAndAPendingChangeWinsOverThePull()
    {
        var (api, server) = ChannelTests.SignedIn();
        server.Methods["GetMyFavorites"] = _ => FakeApiServer.Ok(null);
        var config = new AppConfig();
        var favorites = new FavoritesService(config, api.ProfileKey, () => { });
        favorites.Add("n1");
        // A stored login other than the signed-in account's marks the local set as not this
        // account's. The pull replaces it with the account's empty set and queues no push.
        config.FavoritesSyncFor(api.ProfileKey).Login = "ewa";
        var sync = new FavoritesSync(favorites, api, config, api.ProfileKey, FakeApiServer.Account, () => { });

        Assert.Equal(FavoritesPullResult.Changed, await sync.PullAsync());
        Assert.True(favorites.IsEmpty);
        Assert.False(sync.Pending);

        favorites.Add("n2");
        // While a local change is pending, neither a null nor a different server set overwrites
        // it; Apply asks for a push instead.
        Assert.Equal(FavoritesPullResult.NeedsPush, sync.Apply(null!));
        Assert.True(sync.Pending);
        Assert.Equal(FavoritesPullResult.NeedsPush, sync.Apply(new AccountFavorites { Ids = ["other"] }));
        Assert.Equal(["n2"], favorites.Ids);
    }

    [Fact]
    public async Task AServerWithoutTheCallKeepsTheSetLocalAndAFailedPushStaysPending()
    {
        var (api, server) = ChannelTests.SignedIn();
        var config = new AppConfig();
        var favorites = new FavoritesService(config, api.ProfileKey, () => { });
        var sync = new FavoritesSync(favorites, api, config, api.ProfileKey, FakeApiServer.Account, () => { });
        favorites.Add("n1");
        sync.MarkChanged();
        // This server has no GetMyFavorites, and its SaveMyFavorites fails.
        server.Methods["SaveMyFavorites"] = _ => new RpcResult(false, null, "disk full", "error", null);

        // A failed push keeps the change pending and records the error.
        Assert.False(await sync.PushAsync());
        Assert.True(sync.Pending);
        Assert.NotNull(sync.LastError);

        // A server without the call turns sync off. Pending is cleared and later pushes succeed
        // without calling, so the save count stays at one.
        Assert.Equal(FavoritesPullResult.Unsupported, await sync.PullAsync());
        Assert.False(sync.Pending);
        Assert.True(await sync.PushAsync());
        Assert.Equal(1, server.Calls.Count(c => c == "SaveMyFavorites"));
    }

    [Fact]
    public void AnAccountSetLosesBadIdsGivesAnItemToItsFirstGroupAndRefusesTooMany()
    {
        // Sanitized removes repeated ids and the id with a space. It keeps each item only in its
        // first group and drops group items that are not among the ids. A repeated group id is
        // replaced, a blank name gets the localized default, and names are cut to 100 characters.
        var clean = new AccountFavorites
        {
            Stamp = "s",
            Ids = ["a", "a", "b c", "b", "c"],
            Groups =
            [
                new FavoriteGroup { Id = "g", Name = "  ", Items = ["b", "only-here"] },
                new FavoriteGroup { Id = "g", Name = new string('n', 120), Items = ["b", "c"] },
            ],
        }.Sanitized();

        Assert.Equal(["a", "b", "c"], clean.Ids);
        Assert.Equal(["b", "c"], clean.Groups.Select(g => string.Join(",", g.Items)));
        Assert.Equal("g", clean.Groups[0].Id);
        Assert.NotEqual("g", clean.Groups[1].Id);
        Assert.Equal((L.T("core.favorites.newGroup"), 100), (clean.Groups[0].Name, clean.Groups[1].Name.Length));
        // SameAs compares ids and groups; the stamp does not count.
        Assert.True(clean.SameAs(new AccountFavorites { Ids = clean.Ids, Groups = clean.Groups }));
        Assert.Null(AccountFavorites.Parse("{not json"));

        // One item over MaxItems makes Sanitized throw rather than trim.
        var tooMany = new AccountFavorites { Ids = Enumerable.Range(0, AccountFavorites.MaxItems + 1).Select(i => "n" + i).ToList() };
        Assert.Throws<InvalidOperationException>(() => tooMany.Sanitized());
    }
}
