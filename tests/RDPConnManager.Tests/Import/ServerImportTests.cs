/*
 * Runs the server import on in-memory JSON. ImportParser turns a Hyper-V guest listing, a
 * directory query or a network scan result into an import list. Each list has a kind, a lowercased
 * source key and sorted, keyed items. ServerImport.Match sets those items against stored
 * connection nodes and gives each pairing a status. NewConnection then builds a node from a new
 * match, and WithAddress builds a copy of a stored node with the proposed address. The matcher
 * relies on normalization the parsers apply, pinned here: keys are lowercased, a trailing DNS dot
 * is trimmed, and items with no id or an empty name are dropped.
 */
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services.Import;

namespace RDPConnManager.Tests.Import;

/// <summary>The server import's sources (network scan, directory, Hyper-V) and how a found host becomes or updates a connection.</summary>
public class ServerImportTests
{
    [Fact]
    public void HyperVGuestsBecomeConnectionsKeyedToTheirHost()
    {
        // The second guest gives Ip as an array and its DNS name with a trailing dot, so both
        // shapes are parsed. The third has no Id and must not become an item.
        const string json = """
            [{"Name":"web01","Id":"VM-1","Host":"HV01","Os":"Ubuntu 22.04","Ip":"10.2.0.5","State":"Running","Generation":2},
             {"Name":"app01","Id":"VM-2","Dns":"app01.corp.local.","Ip":["10.2.0.6"]},
             {"Name":"no-id"}]
            """;
        // The source key comes from the guests' Host field, lowercased from HV01 to hv01, so the
        // fallback argument goes unused here.
        var list = ImportParser.HyperV(json, "fallback");
        Assert.Equal((ImportSourceKind.HyperV, "hyperv:hv01"), (list.Kind, list.SourceKey));
        // Items come back sorted by name, which puts app01 ahead of web01 and fixes the order of
        // matches below.
        Assert.Equal(["app01", "web01"], list.Items.Select(i => i.Name));

        // With no stored nodes both items match as new. preferDns makes a DNS name, where one
        // exists, the proposed host.
        var matches = ServerImport.Match(list, [], preferDns: true);
        var now = new DateTime(2026, 12, 1, 12, 0, 0);
        // A null credential id leaves the connection inheriting credentials. The second call
        // passes one, so that connection keeps it and does not inherit.
        var app = ServerImport.NewConnection(matches[0], list, "folder-1", null, now);
        var web = ServerImport.NewConnection(matches[1], list, "folder-1", "cred-1", now);

        // The trailing dot is stripped from the DNS name, and a guest with no OS hint gets RDP on
        // port 3389.
        Assert.Equal(("app01.corp.local", 3389, ConnectionProtocol.Rdp, true, null), (app.Host, app.Port, app.Settings.Protocol, app.InheritCredentials, app.Settings.CredentialId));
        // No DNS name: the address is used; the OS proposes SSH.
        Assert.Equal(("10.2.0.5", 22, ConnectionProtocol.Ssh, false, "cred-1"), (web.Host, web.Port, web.Settings.Protocol, web.InheritCredentials, web.Settings.CredentialId));
        // The key is the lowercased VM Id, which is what a later import looks for when it matches
        // by key.
        Assert.Equal(("hyperv:hv01", "vm-1", "folder-1"), (web.Settings.ImportSource, web.Settings.ImportKey, web.ParentId));
        // A JSON null gives an empty list rather than an exception.
        Assert.Empty(ImportParser.HyperV("null", "hv02").Items);
    }

    [Fact]
    public void AConnectionFoundOnlyByNameIsChangedAndTakesTheNewAddressKeepingItsPort()
    {
        // The item's Name differs from the stored node's only by case, and the stored node has no
        // import key, so the pairing must come from the name.
        var list = ImportParser.ActiveDirectory("""[{"Name":"SRV-X","Id":"GUID-X","Dns":"srv-x.corp.local"}]""", "corp");
        // The stored host carries a port suffix, which the address change has to keep.
        var stored = new ConnectionNode { Kind = NodeKind.Connection, Name = "srv-x", Host = "10.9.9.9:3390" };

        var match = ServerImport.Match(list, [stored], preferDns: true).Single();
        Assert.Equal((ImportStatus.AddressChanged, "srv-x.corp.local"), (match.Status, match.Address));

        // WithAddress returns a copy. The new host keeps :3390 and gains this source and key,
        // while the stored object is left as it was.
        var moved = ServerImport.WithAddress(stored, match.Address!, list, match.Candidate!.Key);
        Assert.Equal(("srv-x.corp.local:3390", "ad:corp", "guid-x"), (moved.Host, moved.Settings.ImportSource, moved.Settings.ImportKey));
        Assert.Equal("10.9.9.9:3390", stored.Host);
        // Only the host part of a URL is swapped; scheme, port and path stay. A bare IPv6 address
        // is replaced whole rather than split at its colons.
        Assert.Equal("https://10.0.0.9:8443/app", ServerImport.ReplaceHost("https://portal:8443/app", "10.0.0.9"));
        Assert.Equal("fe80::1", ServerImport.ReplaceHost("fe80::2", "fe80::1"));
    }

    [Fact]
    public void AHostInOneDomainDoesNotMatchTheSameShortNameInAnother()
    {
        var list = ImportParser.ActiveDirectory("""[{"Name":"SRV1","Id":"GUID-1","Dns":"srv1.b.pl"}]""", "b");
        // srv1 matches the first label of the stored host, but the domains differ, so a short-name
        // match must not count.
        var stored = new ConnectionNode { Kind = NodeKind.Connection, Name = "web", Host = "srv1.a.pl" };

        Assert.Equal(ImportStatus.New, ServerImport.Match(list, [stored], preferDns: true).Single().Status);
    }

    [Fact]
    public void AnImportedConnectionFoundByItsKeyWithANewAddressIsChanged()
    {
        var list = ImportParser.ActiveDirectory("""[{"Name":"SRV-Y","Id":"GUID-Y","Ip":"10.1.0.21"}]""", "corp");
        var stored = new ConnectionNode { Kind = NodeKind.Connection, Name = "old name", Host = "10.1.0.20" };
        stored.Settings.ImportSource = "ad:corp";
        stored.Settings.ImportKey = "guid-y";

        // Name and address both differ, so only the matching source and lowercased key link the
        // two. With preferDns off, the IP becomes the proposed address.
        var match = ServerImport.Match(list, [stored], preferDns: false).Single();
        Assert.Equal((ImportStatus.AddressChanged, "10.1.0.21"), (match.Status, match.Address));
    }

    [Fact]
    public void NetworkScanResultBecomesAnImportListInAddressOrder()
    {
        // truncated marks the list Partial. The entry whose address doesn't parse must be dropped.
        const string json = """
            {"range":"10.0.0.0/24","scanner":"","scanned":254,"total":254,"elapsedMs":2500,"truncated":true,
             "hosts":[{"address":"10.0.0.10","name":"srv10.corp.local.","ports":[3389]},
                      {"address":"10.0.0.9","ports":[22]},
                      {"address":"not-an-ip"}]}
            """;
        var list = ImportParser.Scan(json);

        Assert.Equal(ImportSourceKind.NetworkScan, list.Kind);
        Assert.Equal("scan:10.0.0.0/24", list.SourceKey);
        Assert.True(list.Partial);
        Assert.Equal(["10.0.0.9", "10.0.0.10"], list.Items.Select(i => i.Key));
        // A host with no name uses its address as the name. Port 3389 is shown as RDP.
        Assert.Equal("10.0.0.9", list.Items[0].Name);
        Assert.Equal("srv10.corp.local", list.Items[1].DnsName);
        Assert.Equal("RDP", list.Items[1].ServicesText);
        Assert.Empty(ImportParser.Scan("null").Items);
    }

    [Fact]
    public void DirectoryImportKeysItemsAndMatchesThemToExistingConnections()
    {
        // The Dn holds an escaped comma, and Ip is a comma-separated string on the first item and
        // an array on the second. The third item has an empty Name and is dropped.
        const string json = """
            [{"Name":"SRV-A","Id":"GUID-A","Dn":"CN=SRV-A,OU=Oddzialy\\, IT,DC=corp,DC=local","Domain":"corp.local","Ip":"10.1.0.5, 10.1.0.6","Enabled":true},
             {"Name":"SRV-B","Id":"GUID-B","Ip":["10.1.0.7"]},
             {"Name":"","Id":"GUID-C"}]
            """;
        var list = ImportParser.ActiveDirectory(json, "fallback");
        // The Domain field wins over the fallback when the source key is built.
        Assert.Equal("ad:corp.local", list.SourceKey);
        Assert.Equal(["guid-a", "guid-b"], list.Items.Select(i => i.Key));
        Assert.Equal(["10.1.0.5", "10.1.0.6"], list.Items[0].Addresses);

        var existing = new ConnectionNode { Name = "old", Kind = NodeKind.Connection, Host = "10.1.0.7:3389" };
        var gone = new ConnectionNode { Name = "gone", Kind = NodeKind.Connection, Host = "10.1.0.99" };
        gone.Settings.ImportSource = "ad:corp.local";
        gone.Settings.ImportKey = "guid-z";
        // existing has no key and is matched by address with its :3389 suffix ignored. gone
        // carries this source but a key the list lacks.
        var matches = ServerImport.Match(list, [existing, gone], preferDns: false);

        // The stored node absent from the list is reported as Missing, after the list's own items.
        Assert.Equal([ImportStatus.New, ImportStatus.Exists, ImportStatus.Missing], matches.Select(m => m.Status));
        Assert.Same(existing, matches[1].Node);
        Assert.Same(gone, matches[2].Node);
    }
}
