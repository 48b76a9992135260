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
}
