using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.ViewModels.Dashboard;

namespace RDPConnManager.Tests.Looks;

public class DashboardTests
{
    [Fact]
    public void LayoutSavesAndLoadsBackSanitized()
    {
        var layout = new DashboardLayout
        {
            Tiles = [new() { Type = "clock", Size = "xl", Settings = new() { ["zone"] = "Asia/Tokyo" } }, new() { Type = " " }],
        };
        // Sanitizing drops the tile with a blank type and turns the unknown size "xl" into "m";
        // tile settings survive the JSON round trip.
        var back = DashboardLayout.Parse(layout.Sanitized().ToJson())!;
        var tile = Assert.Single(back.Tiles);
        Assert.Equal(("clock", "m", "Asia/Tokyo"), (tile.Type, tile.Size, tile.Settings!["zone"]));
        // Unparsable JSON gives null instead of throwing.
        Assert.Null(DashboardLayout.Parse("{broken"));
    }

    [Fact]
    public void ClockSettingsMapTheComboIndexToAZoneAndTrimTheCaption()
    {
        var unknown = new ClockSettingsViewModel("Mars/Olympus", "x");
        // An unknown zone selects index 0 and clears both zone and caption, even with a label
        // given.
        Assert.Equal((0, null, null), (unknown.ZoneIndex, unknown.Zone, unknown.ZoneCaption));

        var tokyo = new ClockSettingsViewModel("Asia/Tokyo", "  Biuro  ");
        Assert.Equal("Asia/Tokyo", tokyo.Zone);
        Assert.Equal("Biuro", tokyo.ZoneCaption);
        tokyo.Label = " ";
        // A blank label gives no caption rather than an empty one.
        Assert.Null(tokyo.ZoneCaption);
        tokyo.ZoneIndex = 1;
        // Index 1 of the combo is UTC.
        Assert.Equal("Etc/UTC", tokyo.Zone);
    }

    [Fact]
    public async Task WeatherPlaceSearchNeedsTwoLettersAndPreselectsTheFirstFind()
    {
        var (api, server) = ChannelTests.SignedIn();
        server.Methods["FindPlaces"] = args => FakeApiServer.Ok(args.GetProperty("query").GetString() == "Kra"
            ? new[] { new WeatherPlace("Kraków", "Małopolska", "PL", 50.06, 19.94), new WeatherPlace("Kraśnik", "", "PL", 50.9, 22.2) }
            : Array.Empty<WeatherPlace>());

        // The query is trimmed, so " K " counts as one letter, below the two-letter minimum, and
        // nothing can be accepted.
        var vm = new WeatherPlaceViewModel(api, " K ");
        await vm.SearchCommand.ExecuteAsync();
        Assert.Equal(L.T("reports.dashboard.minLetters"), vm.Status);
        Assert.False(vm.Accept());

        vm.Query = " Kra ";
        await vm.SearchCommand.ExecuteAsync();
        Assert.Equal(2, vm.Results.Count);
        Assert.Equal("Kraków", vm.Chosen?.Name);
        Assert.True(vm.Accept());

        vm.Query = "Xyz";
        await vm.SearchCommand.ExecuteAsync();
        // A search with no results clears the earlier choice instead of keeping it.
        Assert.Null(vm.Chosen);
        Assert.Equal(L.T("reports.dashboard.placeNotFound"), vm.Status);
    }

    private static SessionInfo Session(string login, DateTime start, double minutes) => new()
    {
        UserLogin = login,
        StartedAt = start.ToUniversalTime().ToString("o"),
        EndedAt = start.AddMinutes(minutes).ToUniversalTime().ToString("o"),
    };

    [Fact]
    public void WorktimeSumsTheUsersSessionsOntoTheDayTheyStartedThisWeekOnly()
    {
        // Minutes go to the day a session starts: the one starting Wednesday 23:00 adds all 120 to
        // Wednesday. Logins match ignoring case; sessions before this Monday, from next Monday on,
        // of another user or with negative length are left out.
        var monday = new DateTime(2026, 12, 7, 0, 0, 0, DateTimeKind.Local);
        var days = WorktimeTileViewModel.Week(
        [
            Session("anna", monday.AddHours(9), 90),
            Session("ANNA", monday.AddDays(2).AddHours(23), 120),
            Session("anna", monday.AddDays(6).AddHours(8), 30),
            Session("anna", monday.AddDays(-1).AddHours(8), 60),
            Session("anna", monday.AddDays(7), 60),
            Session("piotr", monday.AddHours(9), 45),
            Session("anna", monday.AddDays(4), -15),
        ], "anna", monday);
        Assert.Equal([90, 0, 120, 0, 0, 0, 30], days);
        // Sunday is index 6, so the week runs Monday to Sunday.
        Assert.Equal(6, WorktimeTileViewModel.DayIndex(monday.AddDays(-1)));
    }

    [Fact]
    public void MessagesPutUnreadConversationsFirstThenTheNewest()
    {
        Conversation Chat(string id, string at, int unread) => new(id, id, id, "", "", at, false, unread);
        var ordered = MessagesTileViewModel.Order(
        [
            Chat("old", "2026-12-01T10:00:00Z", 0),
            Chat("unreadOld", "2026-11-30T10:00:00Z", 2),
            Chat("new", "2026-12-05T10:00:00Z", 0),
            Chat("unreadNew", "2026-12-02T10:00:00Z", 1),
        ]);
        // Unread chats come first, each group newest first; "unreadNew" leads on time even though
        // "unreadOld" has more unread.
        Assert.Equal(["unreadNew", "unreadOld", "new", "old"], ordered.Select(c => c.UserId));
    }

    [Fact]
    public void PeopleKeepEachPersonsLongestSessionLongestFirst()
    {
        var start = DateTime.Now.AddHours(-5);
        var people = PeopleTileViewModel.ByPerson(
        [
            Session("anna", start, 30),
            Session("piotr", start, 200),
            Session("Anna", start, 120),
        ]);
        // Logins are grouped ignoring case; only the longest session per person remains, keeping
        // that session's spelling of the login.
        Assert.Equal([("piotr", 200.0), ("Anna", 120.0)], people.Select(s => (s.UserLogin, Math.Round(s.Duration.TotalMinutes))));
    }
}
