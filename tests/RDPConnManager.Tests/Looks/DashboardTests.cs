using RDPConnManager.Data.Api;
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
        var back = DashboardLayout.Parse(layout.Sanitized().ToJson())!;
        var tile = Assert.Single(back.Tiles);
        Assert.Equal(("clock", "m", "Asia/Tokyo"), (tile.Type, tile.Size, tile.Settings!["zone"]));
        Assert.Null(DashboardLayout.Parse("{broken"));
    }

    [Fact]
    public void ClockSettingsMapTheComboIndexToAZoneAndTrimTheCaption()
    {
        var unknown = new ClockSettingsViewModel("Mars/Olympus", "x");
        Assert.Equal((0, null, null), (unknown.ZoneIndex, unknown.Zone, unknown.ZoneCaption));

        var tokyo = new ClockSettingsViewModel("Asia/Tokyo", "  Biuro  ");
        Assert.Equal("Asia/Tokyo", tokyo.Zone);
        Assert.Equal("Biuro", tokyo.ZoneCaption);
        tokyo.Label = " ";
        Assert.Null(tokyo.ZoneCaption);
        tokyo.ZoneIndex = 1;
        Assert.Equal("Etc/UTC", tokyo.Zone);
    }

    [Fact]
    public async Task WeatherPlaceSearchNeedsTwoLettersAndPreselectsTheFirstFind()
    {
        var server = new FakeApiServer();
        var api = new ApiConnectionStore("https://rcm.example.test/", server);
        api.Login(FakeApiServer.Account, FakeApiServer.Password);
        server.Methods["FindPlaces"] = args => FakeApiServer.Ok(args.GetProperty("query").GetString() == "Kra"
            ? new[] { new WeatherPlace("Kraków", "Małopolska", "PL", 50.06, 19.94), new WeatherPlace("Kraśnik", "", "PL", 50.9, 22.2) }
            : Array.Empty<WeatherPlace>());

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
        Assert.Null(vm.Chosen);
        Assert.Equal(L.T("reports.dashboard.placeNotFound"), vm.Status);
    }
}
