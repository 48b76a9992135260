using RDPConnManager.Wpf.Services.Citrix;

namespace RDPConnManager.Tests;

public class WpfMainCitrixTests
{
    /// <summary>
    /// The name serves as both the identifier and the display name.
    /// </summary>
    private static CitrixResource Res(string name, bool desktop = false) => new(name, name, desktop, "launch/" + name, null, "");

    [Fact]
    public void NodeResourceNameFindsTheStoreResource()
    {
        var list = new[] { Res("My  Desktop", true), Res("Office"), Res("Office", true), Res("Office Tools") };
        // Matching trims, ignores case and collapses inner spaces, so a single space finds the
        // double-spaced name.
        Assert.Equal((list[0], CitrixMatchKind.Exact), (CitrixStoreFront.Find(list, " my desktop ").Resource, CitrixStoreFront.Find(list, " my desktop ").Kind));
        // Two resources are named Office, and the desktop one wins.
        Assert.Equal(list[2], CitrixStoreFront.Find(list, "office").Resource);
        Assert.Equal((list[3], CitrixMatchKind.Partial), (CitrixStoreFront.Find(list, "tools").Resource, CitrixStoreFront.Find(list, "tools").Kind));
        // A partial match is taken only when it hits a single resource.
        Assert.Equal(CitrixMatchKind.Ambiguous, CitrixStoreFront.Find(list, "off").Kind);
        Assert.Equal(CitrixMatchKind.NotFound, CitrixStoreFront.Find(list, "crm").Kind);
        Assert.Equal(CitrixMatchKind.NoName, CitrixStoreFront.Find(list, "  ").Kind);
    }

    [Fact]
    public void PortalAddressMustBePlainHttps()
    {
        // An address with no scheme gets https and a trailing slash; plain http, credentials in
        // the address and spaces are refused.
        Assert.Equal("https://citrix.example.com/", CitrixPortal.ParsePortal("citrix.example.com")?.AbsoluteUri);
        Assert.Null(CitrixPortal.ParsePortal("http://citrix.example.com"));
        Assert.Null(CitrixPortal.ParsePortal("https://user:pw@citrix.example.com"));
        Assert.Null(CitrixPortal.ParsePortal("citrix.example.com/a b"));
        var portal = CitrixPortal.ParsePortal("https://citrix.example.com/Citrix/StoreWeb")!;
        Assert.True(CitrixPortal.IsSameOrigin(portal, "https://citrix.example.com/other"));
        // The host must equal the portal's host, not merely begin with it.
        Assert.False(CitrixPortal.IsSameOrigin(portal, "https://citrix.example.com.evil.test/"));
    }
}
