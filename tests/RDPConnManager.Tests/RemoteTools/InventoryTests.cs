using System.Text;
using RDPConnManager.Models;

namespace RDPConnManager.Tests.RemoteTools;

public class InventoryTests
{
    /// <summary>
    /// The payload is base64 of UTF-8 text between "RCM", a status character and ":RCM", so the
    /// text cannot contain the delimiters.
    /// </summary>
    internal static string Marker(char ok, string text) => "RCM" + ok + ":" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + ":RCM";

    [Fact]
    public void InventoryScriptOutputIsReadIntoTheSnapshot()
    {
        const string json = """
            {"ComputerName":" PC-01 ","Os":"Microsoft Windows 11 Pro","OsDisplayVersion":"23H2","OsBuild":"22631","OsUbr":"4602",
             "CpuCores":"8","RamGb":31.7,
             "Disks":{"Name":"C:","SizeGb":100,"FreeGb":5},
             "Network":[{"Name":"Ethernet","Mac":"00-11-22-33-44-55","Ip":"10.0.0.5","Gateway":["10.0.0.1",""]}],
             "Programs":[{"Name":"  7-Zip ","Version":"23.01 "},{"Name":""}]}
            """;
        // Script noise before the marker, and a fake marker the script printed earlier, are ignored.
        var stdout = "WARNING: noise\r\n" + Marker('0', "spoofed") + "\r\n" + Marker('1', json);
        // Only the last marker counts.
        var data = InventoryData.Parse(PowerShellRemoting.ParseOutput(stdout, "", 0));

        // The "Microsoft " prefix is dropped, and version, build and UBR are joined; the core
        // count arrives as a string.
        Assert.Equal(("PC-01", "Windows 11 Pro (23H2, 22631.4602)", 8, 31.7), (data.ComputerName, data.OsText, data.CpuCores, data.RamGb));
        // A single disk object is read as a one-item list.
        Assert.Equal("C:", Assert.Single(data.Disks).Name);
        // 5 GB free of 100 counts as low.
        Assert.True(data.LowDisk);
        Assert.Equal(["10.0.0.5"], data.Network[0].Ip);
        // An empty gateway entry is dropped.
        Assert.Equal(["10.0.0.1"], data.Network[0].Gateway);
        // A program without a name is dropped; name and version are trimmed.
        Assert.Equal(("7-Zip", "23.01"), (Assert.Single(data.Programs).Name, data.Programs[0].Version));
    }

    [Fact]
    public void ScriptFailuresAndBadOutputAreReported()
    {
        // Status character 0 throws with the trimmed message.
        Assert.Equal("Access denied (line 3)",
            Assert.Throws<PowerShellScriptException>(() => PowerShellRemoting.ParseOutput(Marker('0', " Access denied (line 3)"), "", 1)).Message);
        // In CLIXML, error strings are joined with a space, entities are decoded and the trailing
        // CR LF escapes are removed.
        const string clixml = "#< CLIXML\r\n<Objs><S S=\"Error\">Cannot connect &amp; retry_x000D__x000A_</S><S S=\"Error\">to host</S></Objs>";
        Assert.Equal("Cannot connect & retry to host",
            Assert.Throws<PowerShellScriptException>(() => PowerShellRemoting.ParseOutput("", clixml, 1)).Message);
        Assert.Equal("plain failure", Assert.Throws<PowerShellScriptException>(() => PowerShellRemoting.ParseOutput("", " plain failure ", 1)).Message);

        // Bad or empty JSON gives an empty snapshot instead of throwing.
        Assert.Null(InventoryData.Parse("{not json").ComputerName);
        Assert.Null(InventoryData.Parse("").ComputerName);
        // From an array, only the first object is read.
        Assert.Equal("A", InventoryData.Parse("[{\"ComputerName\":\"A\"},{\"ComputerName\":\"B\"}]").ComputerName);
    }

    [Fact]
    public void WakePacketCarriesTheReportedMacSixteenTimesAndRefusesAnEmptyOne()
    {
        // Win32_NetworkAdapterConfiguration reports "00:1A:2B:3C:4D:5E"; an adapter without a real address reports zeros.
        var data = new InventoryData();
        // The zero MAC is skipped even though its address matches.
        data.Network.Add(new InventoryNetwork { Mac = "00:00:00:00:00:00", Ip = ["10.0.5.17"] });
        data.Network.Add(new InventoryNetwork { Mac = "00:1A:2B:3C:4D:5E", Ip = ["fe80::1", "10.0.5.17"], Subnet = ["64", "255.255.255.0"], Gateway = ["10.0.5.1"] });

        var (mac, broadcast) = data.MacFor("10.0.5.17");

        // The MAC comes back with dashes.
        Assert.Equal(("00-1A-2B-3C-4D-5E", "10.0.5.255"), (mac, broadcast));
        byte[] bytes = [0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E];
        // Six 0xFF bytes followed by sixteen copies of the MAC make 102 bytes.
        Assert.Equal([0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, .. Enumerable.Repeat(bytes, 16).SelectMany(b => b)], WakeOnLan.MagicPacket(mac!));
        Assert.Throws<ArgumentException>(() => WakeOnLan.MagicPacket("00:00:00:00:00:00"));
    }
}
