using System.Drawing;
using RDPConnManager.Models;
using RDPConnManager.Rdp;

namespace RDPConnManager.Tests;

public class WpfMainRdpTests
{
    [Fact]
    public void TargetValidationAcceptsHostsAndRejectsCommandLineBreakers()
    {
        // Surrounding spaces are trimmed, and a bracketed IPv6 address with a zone keeps its
        // brackets.
        Assert.Equal("srv-app01.example.local", TargetValidation.Host("  srv-app01.example.local "));
        Assert.Equal("[fe80::1%eth0]", TargetValidation.Host("[fe80::1%eth0]"));
        // A leading dash would be read as an ssh option; spaces, quotes, slashes and a leading dot
        // are refused as well.
        foreach (var bad in new[] { "", "-oProxyCommand=x", "-oProxyJump", "host name", "host\"", "a/b", ".lead" })
            Assert.Throws<InvalidOperationException>(() => TargetValidation.Host(bad));
        Assert.Equal(@"DOMAIN\admin", TargetValidation.User(@"DOMAIN\admin"));
        // The same leading-dash rule holds for the user name, while a domain backslash is allowed.
        Assert.Throws<InvalidOperationException>(() => TargetValidation.User("-l root"));
    }

    [Fact]
    public void JumpHostsAreNormalizedAndEmptyListsRejected()
    {
        // Spaces around the commas are removed, and each hop keeps its user and port.
        Assert.Equal("ops@bastion:2222,[fe80::1]:22,fe80::2",
            TargetValidation.JumpHosts(" ops@bastion:2222 , [fe80::1]:22, fe80::2 "));
        // A port over 65535, a list of bare commas and a second @ are all refused.
        Assert.Throws<InvalidOperationException>(() => TargetValidation.JumpHosts("gw:70000"));
        Assert.Throws<InvalidOperationException>(() => TargetValidation.JumpHosts(" , ,"));
        Assert.Throws<InvalidOperationException>(() => TargetValidation.JumpHosts("a@b@gw"));
    }

    [Fact]
    public void RdpValuesAndRemoteIdsCannotCarryExtraLines()
    {
        // The line break becomes a space, so the value cannot start another .rdp line.
        Assert.Equal("x full address:s:evil", TargetValidation.RdpValue("x\nfull address:s:evil"));
        // Whitespace is removed from IDs, but other separators are refused.
        Assert.Equal("123456789", TargetValidation.RemoteId("123 456\t789", "id"));
        Assert.Throws<InvalidOperationException>(() => TargetValidation.RemoteId("12;34", "id"));
        // An out-of-range port falls back to the given default.
        Assert.Equal(3389, TargetValidation.Port(70000, 3389));
        Assert.Throws<InvalidOperationException>(() => TargetValidation.WebAddress("file:///c:/x"));
    }

    [Fact]
    public void QwinstaOutputGivesShadowableSessions()
    {
        const string output =
            " SESSIONNAME       USERNAME                 ID  STATE   TYPE        DEVICE\r\n" +
            " services                                    0  Disc\r\n" +
            ">rdp-tcp#3         jan.kowalski              2  Active\r\n" +
            "                   anna                      5  Disc\r\n" +
            " rdp-tcp                                 65536  Listen\r\n";
        // The header, session 0 and the listener without a user are dropped; the '>'
        // current-session marker is stripped, and a blank session name becomes null.
        var sessions = ShadowHelper.Parse(output);
        Assert.Equal(2, sessions.Count);
        Assert.Equal(new ShadowHelper.RemoteSession(2, "rdp-tcp#3", "jan.kowalski", "Active"), sessions[0]);
        Assert.Equal(new ShadowHelper.RemoteSession(5, null, "anna", "Disc"), sessions[1]);
        // Empty output with error text throws, using the trimmed error as the message.
        var error = Assert.Throws<InvalidOperationException>(() => ShadowHelper.Parse("", " RPC 1722 "));
        Assert.Equal("RPC 1722", error.Message);
    }

    [Fact]
    public void AskPassPipeAnswersOnlyThePasswordPrompt()
    {
        // Only an ssh password prompt gets an answer: a key passphrase prompt, a yes/no question
        // mentioning a password and an unknown pipe name all give null.
        Assert.False(SshPasswordPipe.IsPasswordPrompt("Enter passphrase for key 'id': password"));
        Assert.Null(SshPasswordPipe.Ask(SshPasswordPipe.Start("s3cret"), "Are you sure (yes/no)? password"));
        Assert.Equal("s3cret", SshPasswordPipe.Ask(SshPasswordPipe.Start("s3cret"), "admin@host's password: "));
        Assert.Null(SshPasswordPipe.Ask("rcm-askpass-none", "admin@host's password: "));
    }

    [Fact]
    public void RecordingFramesShrinkToTheEncoderWidthWithEvenSides()
    {
        Assert.Equal(new Size(1600, 900), H264SegmentWriter.FitSize(new Size(1920, 1080), 1600));
        // 1920×1080 scales to width 1600, so the height is 1080 × 1600 / 1920 = 900; 1281×723 is
        // already narrow enough and is only cut to even sides.
        Assert.Equal(new Size(1280, 722), H264SegmentWriter.FitSize(new Size(1281, 723), 1600));
    }
}

public class WpfMainLaunchTests
{
    private static RdpConnectInfo Info(string user, int port, RdpSettings settings, string password = "")
        => new("n1", "Server", "srv01.example.local", port, user, "CORP", password, settings);

    [Fact]
    public void RdpFileCarriesTargetUserAndScreenAndNoExtraLines()
    {
        var settings = new RdpSettings { ScreenSize = ScreenSize.Custom, Width = 1280, Height = 720, GatewayHost = "gw.example.local", GatewayUsage = GatewayUsage.Always };
        // The user name carries an injected line, to check that it stays inside the username
        // value.
        var file = ExternalRdpLauncher.BuildRdpFile(Info("admin\nfull address:s:evil", 3390, settings));
        var lines = file.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // The port follows the host on the first line.
        Assert.Equal("full address:s:srv01.example.local:3390", lines[0]);
        Assert.Contains(@"username:s:CORP\admin full address:s:evil", lines);
        Assert.Contains("desktopwidth:i:1280", lines);
        Assert.Contains("gatewayhostname:s:gw.example.local", lines);
        Assert.Single(lines, l => l.StartsWith("full address"));
        // With an empty password, no password line is written.
        Assert.DoesNotContain(lines, l => l.StartsWith("password"));
    }

    [Fact]
    public void ScpPutsOptionsBeforeFilesAndTheTargetLast()
    {
        var settings = new RdpSettings { SshJumpHost = "ops@bastion" };
        var psi = ProtocolLauncher.ScpForUpload(Info("deploy", 3389, settings), ["-rf.txt", "a b.txt"], "/srv/in");
        // Port 3389 in the info still gives -P 22. "--" ends the options so "-rf.txt" is read as a
        // file, and the target comes last.
        Assert.Equal(["-r", "-P", "22", "-J", "ops@bastion", "--", "-rf.txt", "a b.txt", "deploy@srv01.example.local:/srv/in"],
            psi.ArgumentList);
        // A target path starting with a dash is refused, as is a user name starting with one.
        Assert.Throws<ArgumentException>(() => ProtocolLauncher.ScpForUpload(Info("deploy", 22, settings), ["x"], "-oProxyCommand=x"));
        Assert.Throws<InvalidOperationException>(() => ProtocolLauncher.ScpForUpload(Info("-l root", 22, settings), ["x"], "/tmp"));
    }
}
