using System.IO;
using RDPConnManager.Link;
using RDPConnManager.Localization;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.ViewModels.Tunnels;
using RDPConnManager.Wpf.Views.Tunnels;

namespace RDPConnManager.Tests;

public class WpfTunnelsTests
{
    /// <summary>
    /// The first argument is null, so tests built on this helper go only through Show and
    /// ShowDiagnosis.
    /// </summary>
    private static TunnelCheckViewModel Check() =>
        new(null!, new TunnelDefinition { Name = "hq", Type = TunnelType.OpenVpn, Location = TunnelLocation.Gateway }, isAdmin: true);

    [Fact]
    public void TunnelCheckNamesTheBrokenLinkBeforeDeadHosts()
    {
        var vm = Check();
        // Both steps fail, yet the gateway's message is the one shown: the broken link is reported
        // ahead of the hosts behind it.
        vm.Show(new TunnelCheck
        {
            Steps =
            [
                new("gateway", "Gateway", "gw1", false, null, "gateway offline"),
                new("host", "srv1", "10.0.0.5", false, 12, "no answer"),
            ],
        });
        Assert.Equal(InfoBarSeverity.Error, vm.Info.Severity);
        Assert.Equal("gateway offline", vm.Info.Message);
        Assert.Equal(["fail", "fail"], vm.Steps.Select(s => s.State));

        // A step whose result is null shows as "skip". One dead host among others gives Warning,
        // not Error.
        vm.Show(new TunnelCheck { Steps = [new("host", "a", null, true, 3, null), new("host", "b", null, false, null, null), new("host", "c", null, null, null, null)] });
        Assert.Equal(InfoBarSeverity.Warning, vm.Info.Severity);
        Assert.Equal(["ok", "fail", "skip"], vm.Steps.Select(s => s.State));
        Assert.Equal("3 ms", vm.Steps[0].Time);

        // When every step succeeds, the severity is Success and no diagnosis is kept.
        vm.Show(new TunnelCheck { Steps = [new("host", "a", null, true, 3, null)] });
        Assert.Equal(InfoBarSeverity.Success, vm.Info.Severity);
        Assert.Null(vm.Diagnosis);
    }

    [Fact]
    public async Task TunnelHistorySlotsPointsAndWeighsConnectTimesByConnections()
    {
        var now = DateTime.Now;
        // Two hours back, floored to a 15-minute boundary (10:37 becomes 10:30). Buckets start on
        // such boundaries.
        var slot = new DateTime(now.AddHours(-2).Ticks - now.AddHours(-2).Ticks % TimeSpan.FromMinutes(15).Ticks, DateTimeKind.Local);
        // Points carry UTC round-trip strings. The view model must turn them back into local time
        // to land in the right slot.
        string At(DateTime local) => local.ToUniversalTime().ToString("O");
        List<TunnelHistoryPoint> points =
        [
            new(At(slot.AddMinutes(1)), 1000, 10, 3, 1, 100, 450, 1),
            new(At(slot.AddMinutes(2)), 24, 0, 0, 0, 400, 450, 0),
            new(At(slot.AddMinutes(30)), 0, 0, 1, 0, null, 900, 0),
        ];
        int asked = 0;
        // Range 0 asks the loader for one day. Building the view model does not call the loader;
        // only LoadAsync does.
        var vm = new TunnelHistoryViewModel(days => { asked = days; return points; }, new TunnelDefinition { Name = "hq" }) { RangeIndex = 0 };
        Assert.Equal(0, asked);
        await vm.LoadAsync();

        Assert.Equal(1, asked);
        var buckets = vm.Chart!.Buckets;
        var first = buckets.Single(b => b.Start == slot);
        // The first two points share a slot, so received bytes add up: 1000 + 24 = 1024. The 175
        // ms is a weighted figure; a plain mean of 100 and 400 would be 250.
        Assert.Equal((1024L, 3, 1, 175.0, 1.0), (first.Received, first.Connections, first.Failed, first.ConnectMs!.Value, first.UpShare));
        // A slot whose only point has no connect time keeps null rather than 0.
        Assert.Null(buckets.Single(b => b.Start == slot.AddMinutes(30)).ConnectMs);
        Assert.Equal("4", vm.Tiles[2].Value);
        Assert.Equal("175 ms", vm.Tiles[3].Value);
        Assert.False(vm.IsEmpty);

        // A throwing loader ends in an Error info carrying the exception message, and loading is
        // cleared.
        var failing = new TunnelHistoryViewModel(_ => throw new InvalidOperationException("offline"), new TunnelDefinition { Name = "hq" });
        await failing.LoadAsync();
        Assert.Equal((InfoBarSeverity.Error, "offline"), (failing.Info.Severity, failing.Info.Message));
        Assert.False(failing.IsLoading);
    }

    [Fact]
    public void TunnelImportPlansByFolderPathAndGatewayNameAndSkipsWhatHasNoPlace()
    {
        // The path is the client folder name and gateway is the gateway name as exported.
        TunnelExportEntry Entry(string name, string nodeId, TunnelLocation location, string path, string gateway) =>
            TunnelExportEntry.From(new TunnelDefinition { Name = name, NodeId = nodeId, Type = TunnelType.OpenVpn, Location = location }, path, gateway);
        var file = TunnelExportFile.Parse(new TunnelExportFile
        {
            ExportedBy = "jan",
            Tunnels =
            [
                Entry("A", "elsewhere", TunnelLocation.Server, "Acme", ""),
                Entry("B", "b", TunnelLocation.Gateway, "Beta", "gw-x"),
                Entry("C", "c", TunnelLocation.Gateway, "Gamma", "GW-2"),
                Entry("D", "gone", TunnelLocation.Server, "Nowhere", ""),
            ],
        }.ToJson());
        var tree = new NodeTree();
        tree.Load([.. new[] { ("a", "Acme"), ("b", "Beta"), ("c", "Gamma") }.Select(f => new ConnectionNode { Id = f.Item1, Name = f.Item2, Kind = NodeKind.Folder })]);
        List<TunnelStatus> rows = [new() { Tunnel = new TunnelDefinition { Id = "t-a", NodeId = "a" } }];
        List<GatewayDefinition> gateways = [new() { Id = "g1", Name = "gw-1" }, new() { Id = "g2", Name = "gw-2" }];

        var plan = new TunnelImportViewModel(null!, tree, rows, file, gateways, "tunnels.json");
        // A's folder "Acme" already holds a tunnel, so it updates it even though the exported
        // NodeId differs. B's "gw-x" matches no paired gateway. C's "GW-2" matches "gw-2"
        // regardless of case. D's folder is not in the tree.
        Assert.Equal(["update", "skip", "new", "skip"], plan.Rows.Select(r => r.ActionKind));
        Assert.Same(rows[0].Tunnel, plan.Rows[0].Existing);
        Assert.Equal("g2", plan.Rows[2].Gateway!.Id);
        Assert.Equal(L.F("tunnels.import.noGateway", ("name", "gw-x")), plan.Rows[1].Problem);
        Assert.Equal(L.F("tunnels.import.noClient", ("path", "Nowhere")), plan.Rows[3].Problem);
        // Rows that cannot be placed start unchecked.
        Assert.False(plan.Rows[3].Checked);
        Assert.Equal(["new", "update", "skip"], plan.Counters.Select(c => c.Kind));

        // With one paired gateway, a gateway name that matches nothing lands on it.
        Assert.Equal("g1", new TunnelImportViewModel(null!, tree, rows, file, [gateways[0]], "t.json").Rows[1].Gateway!.Id);
        // A file whose Format is not the export format is refused.
        Assert.Throws<InvalidOperationException>(() => TunnelExportFile.Parse("{\"Format\":\"other\"}"));
    }

    [Fact]
    public void TunnelDiagnosisOffersFixesAndFallsBackToTheFirstFailure()
    {
        var vm = Check();
        var fix = new TunnelFix("serverCertificate", "AB12", "Pin certificate");
        // A failed step that carries a fix gives Warning rather than Error.
        vm.ShowDiagnosis(new TunnelDiagnosis
        {
            Gateway = "gw1",
            Steps = [new("tls", "TLS", null, false, null, "untrusted", null, fix), new("route", "Route", null, true, 1, null)],
        });
        Assert.Equal(InfoBarSeverity.Warning, vm.Info.Severity);
        Assert.True(vm.Steps[0].HasFix);
        Assert.Equal("Pin certificate", vm.Steps[0].FixToolTip);

        // With no fix on offer, the first failure's message is shown, not the last.
        vm.ShowDiagnosis(new TunnelDiagnosis { Steps = [new("route", "Route", null, false, null, "no route"), new("dns", "DNS", null, false, null, "no dns")] });
        Assert.Equal(InfoBarSeverity.Error, vm.Info.Severity);
        Assert.Equal("no route", vm.Info.Message);
    }

    [Fact]
    public void FortiClientProfilesBecomeTunnelPresets()
    {
        // The entry with a blank server is dropped, leaving two presets. The port is stripped from
        // the server.
        var list = FortiClientImport.Parse("""
            <forticlient_configuration>
              <sslvpn><connections>
                <connection><name>Office SSL</name><server>vpn.example.com:443</server></connection>
                <connection><name>Blank</name><server> </server></connection>
              </connections></sslvpn>
              <ipsecvpn><connections><connection>
                <name>Site</name>
                <ike_settings><server>203.0.113.9</server><version>1</version><mode>aggressive</mode><dhgroup>14;19</dhgroup>
                  <localid>branch</localid><proposals><proposal>AES256|SHA256</proposal><proposal>BLOWFISH|SHA1</proposal></proposals></ike_settings>
                <ipsec_settings><pfs>0</pfs><proposals><proposal>AES128GCM|SHA256</proposal></proposals>
                  <remote_networks><network><addr>10.1.0.0</addr><mask>255.255.0.0</mask></network><network><addr>0.0.0.0</addr><mask>0.0.0.0</mask></network></remote_networks></ipsec_settings>
              </connection></connections></ipsecvpn>
            </forticlient_configuration>
            """);
        Assert.Equal(2, list.Count);
        Assert.Equal(("gw-fortissl", "vpn.example.com"), (list[0].Preset, list[0].Server));
        var ipsec = list[1];
        Assert.Equal("gw-ipsec-xauth", ipsec.Preset);
        // Each usable IKE proposal is crossed with both DH groups. The BLOWFISH proposal yields
        // nothing.
        Assert.Equal("aes256-sha256-modp2048,aes256-sha256-ecp256", ipsec.IkeProposals);
        Assert.Equal("aes128gcm16", ipsec.EspProposals);
        Assert.Equal("10.1.0.0/16", ipsec.Routes);
        Assert.Equal("branch", ipsec.LocalId);

        Assert.Throws<InvalidOperationException>(() => FortiClientImport.Parse("<other/>"));
        // A DOCTYPE declaring an external entity must throw rather than be resolved.
        Assert.ThrowsAny<System.Xml.XmlException>(() => FortiClientImport.Parse("<!DOCTYPE x [<!ENTITY e SYSTEM \"file:///etc/passwd\">]><forticlient_configuration>&e;</forticlient_configuration>"));
    }

    [Fact]
    public void StormshieldProfileInlinesItsFilesAndRefusesMissingOnes()
    {
        var folder = Directory.CreateTempSubdirectory("rcm-sns").FullName;
        try
        {
            // The profile points at ca by a path outside the folder and at ta.key by a relative
            // name. Build reads both from the site folder.
            File.WriteAllText(Path.Combine(folder, "openvpn_client.ovpn"),
                "client\nremote 198.51.100.4 1194\nca \"/old/ca.crt\"\ntls-auth ta.key 1\nauth-retry interact\nverb 0\n");
            File.WriteAllText(Path.Combine(folder, "ca.crt"), "CA-PEM");
            File.WriteAllText(Path.Combine(folder, "ta.key"), "TA-KEY");
            var site = new StormshieldImport.Site("198.51.100.4", folder, DateTime.Now, false);

            var config = StormshieldImport.Build(site, compatibility: true);
            Assert.Contains("<ca>\nCA-PEM\n</ca>", config.ReplaceLineEndings("\n"));
            // The direction argument of tls-auth moves to key-direction when the key is inlined.
            Assert.Contains("key-direction 1\n<tls-auth>\nTA-KEY\n</tls-auth>", config.ReplaceLineEndings("\n"));
            Assert.Contains("auth-retry none", config);
            Assert.Contains("verb 3", config);

            File.Delete(Path.Combine(folder, "ta.key"));
            // A file the profile references but the folder lacks makes Build throw instead of
            // writing a config without it.
            Assert.Throws<InvalidOperationException>(() => StormshieldImport.Build(site, false));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void EgressRequirementMatchesAddressesAndRanges()
    {
        // Null means nothing can be decided: either no requirement is set or the address is
        // unknown.
        Assert.Null(EgressAddress.Matches(" ", "203.0.113.7"));
        Assert.Null(EgressAddress.Matches("203.0.113.7", null));
        // The requirement is a comma-separated list of addresses and CIDR ranges; any one match is
        // enough.
        Assert.True(EgressAddress.Matches("198.51.100.1, 203.0.113.0/24", "203.0.113.7"));
        Assert.False(EgressAddress.Matches("203.0.113.8", "203.0.113.7"));
    }

    [Fact]
    public void ScanRangesAreReadAsBlocksOrSpansAndWideOnesRefused()
    {
        Assert.True(NetworkScan.TryParseRange("10.1.2.77/24", out var block, out _));
        Assert.Equal(("10.1.2.0", "10.1.2.255"), (block.First.ToString(), block.Last.ToString()));
        // The end of a span may give only the last octet. Surrounding spaces are trimmed.
        Assert.True(NetworkScan.TryParseRange(" 10.1.2.10-60 ", out var span, out _));
        Assert.Equal("10.1.2.60", span.Last.ToString());
        // A /8 holds 16,777,216 addresses and is refused with a message.
        Assert.False(NetworkScan.TryParseRange("10.0.0.0/8", out _, out var wide));
        Assert.NotNull(wide);
        // These are a reversed span, an incomplete address, a host name, and a span of 131,073
        // addresses.
        foreach (var bad in new[] { "10.1.2.60-10.1.2.10", "10.1.2", "host", "10.0.0.0-10.2.0.0" })
            Assert.False(NetworkScan.TryParseRange(bad, out _, out _));
        // Ordinal order of the keys is numeric order: .9 comes before .10, and IPv4 comes before
        // IPv6.
        Assert.Equal(["10.0.0.9", "10.0.0.10", "fe80::1"],
            new[] { "fe80::1", "10.0.0.10", "10.0.0.9" }.OrderBy(NetworkScan.SortKey, StringComparer.Ordinal));
    }

    [Fact]
    public void TunnelFormShowsTheFieldsItsPresetUses()
    {
        TunnelPreset Preset(string key) => TunnelPresets.All.Single(p => p.Key == key);
        // The agent has no keep-alive switch; the certificate password comes with the certificate.
        Assert.False(TunnelViewModel.FieldVisible(Preset("agent"), "keepalive"));
        Assert.True(TunnelViewModel.FieldVisible(Preset("agent"), "name"));
        Assert.True(TunnelViewModel.FieldVisible(Preset("gw-gp"), "certpass"));
        Assert.False(TunnelViewModel.FieldVisible(Preset("win-ikev2"), "certpass"));
        Assert.False(TunnelViewModel.FieldVisible(Preset("win-ikev2"), "psk"));
        Assert.True(TunnelViewModel.FieldVisible(Preset("gw-stormshield"), "stormshield"));
        Assert.False(TunnelViewModel.FieldVisible(Preset("gw-openvpn"), "stormshield"));
    }
}
