using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Import;

namespace RDPConnManager.Tests.Import;

/// <summary>The server import's Hyper-V source and how a found host becomes or updates a connection.</summary>
public class ServerImportTests
{
    [Fact]
    public void HyperVGuestsBecomeConnectionsKeyedToTheirHost()
    {
        const string json = """
            [{"Name":"web01","Id":"VM-1","Host":"HV01","Os":"Ubuntu 22.04","Ip":"10.2.0.5","State":"Running","Generation":2},
             {"Name":"app01","Id":"VM-2","Dns":"app01.corp.local.","Ip":["10.2.0.6"]},
             {"Name":"no-id"}]
            """;
        var list = ImportParser.HyperV(json, "fallback");
        Assert.Equal((ImportSourceKind.HyperV, "hyperv:hv01"), (list.Kind, list.SourceKey));
        Assert.Equal(["app01", "web01"], list.Items.Select(i => i.Name));

        var matches = ServerImport.Match(list, [], preferDns: true);
        var now = new DateTime(2026, 12, 1, 12, 0, 0);
        var app = ServerImport.NewConnection(matches[0], list, "folder-1", null, now);
        var web = ServerImport.NewConnection(matches[1], list, "folder-1", "cred-1", now);

        Assert.Equal(("app01.corp.local", 3389, ConnectionProtocol.Rdp, true, null), (app.Host, app.Port, app.Settings.Protocol, app.InheritCredentials, app.Settings.CredentialId));
        // No DNS name: the address is used; the OS proposes SSH.
        Assert.Equal(("10.2.0.5", 22, ConnectionProtocol.Ssh, false, "cred-1"), (web.Host, web.Port, web.Settings.Protocol, web.InheritCredentials, web.Settings.CredentialId));
        Assert.Equal(("hyperv:hv01", "vm-1", "folder-1"), (web.Settings.ImportSource, web.Settings.ImportKey, web.ParentId));
        Assert.Empty(ImportParser.HyperV("null", "hv02").Items);
    }

    [Fact]
    public void AConnectionFoundOnlyByNameIsChangedAndTakesTheNewAddressKeepingItsPort()
    {
        var list = ImportParser.ActiveDirectory("""[{"Name":"SRV-X","Id":"GUID-X","Dns":"srv-x.corp.local"}]""", "corp");
        var stored = new ConnectionNode { Kind = NodeKind.Connection, Name = "srv-x", Host = "10.9.9.9:3390" };

        var match = ServerImport.Match(list, [stored], preferDns: true).Single();
        Assert.Equal((ImportStatus.AddressChanged, "srv-x.corp.local"), (match.Status, match.Address));

        var moved = ServerImport.WithAddress(stored, match.Address!, list, match.Candidate!.Key);
        Assert.Equal(("srv-x.corp.local:3390", "ad:corp", "guid-x"), (moved.Host, moved.Settings.ImportSource, moved.Settings.ImportKey));
        Assert.Equal("10.9.9.9:3390", stored.Host);
        Assert.Equal("https://10.0.0.9:8443/app", ServerImport.ReplaceHost("https://portal:8443/app", "10.0.0.9"));
        Assert.Equal("fe80::1", ServerImport.ReplaceHost("fe80::2", "fe80::1"));
    }
}
