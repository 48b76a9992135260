using RDPConnManager.Rdp;

namespace RDPConnManager.Tests;

public class WpfMainRdpTests
{
    [Fact]
    public void TargetValidationAcceptsHostsAndRejectsCommandLineBreakers()
    {
        Assert.Equal("srv-app01.example.local", TargetValidation.Host("  srv-app01.example.local "));
        Assert.Equal("[fe80::1%eth0]", TargetValidation.Host("[fe80::1%eth0]"));
        foreach (var bad in new[] { "", "-oProxyCommand=x", "host name", "host\"", "a/b", ".lead" })
            Assert.Throws<InvalidOperationException>(() => TargetValidation.Host(bad));
        Assert.Equal(@"DOMAIN\admin", TargetValidation.User(@"DOMAIN\admin"));
        Assert.Throws<InvalidOperationException>(() => TargetValidation.User("-l root"));
    }

    [Fact]
    public void JumpHostsAreNormalizedAndEmptyListsRejected()
    {
        Assert.Equal("ops@bastion:2222,[fe80::1]:22,fe80::2",
            TargetValidation.JumpHosts(" ops@bastion:2222 , [fe80::1]:22, fe80::2 "));
        Assert.Throws<InvalidOperationException>(() => TargetValidation.JumpHosts("gw:70000"));
        Assert.Throws<InvalidOperationException>(() => TargetValidation.JumpHosts(" , ,"));
        Assert.Throws<InvalidOperationException>(() => TargetValidation.JumpHosts("a@b@gw"));
    }

    [Fact]
    public void RdpValuesAndRemoteIdsCannotCarryExtraLines()
    {
        Assert.Equal("x full address:s:evil", TargetValidation.RdpValue("x\nfull address:s:evil"));
        Assert.Equal("123456789", TargetValidation.RemoteId("123 456\t789", "id"));
        Assert.Throws<InvalidOperationException>(() => TargetValidation.RemoteId("12;34", "id"));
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
        var sessions = ShadowHelper.Parse(output);
        Assert.Equal(2, sessions.Count);
        Assert.Equal(new ShadowHelper.RemoteSession(2, "rdp-tcp#3", "jan.kowalski", "Active"), sessions[0]);
        Assert.Equal(new ShadowHelper.RemoteSession(5, null, "anna", "Disc"), sessions[1]);
        var error = Assert.Throws<InvalidOperationException>(() => ShadowHelper.Parse("", " RPC 1722 "));
        Assert.Equal("RPC 1722", error.Message);
    }

    [Fact]
    public void AskPassPipeAnswersThePasswordPromptOnce()
    {
        Assert.False(SshPasswordPipe.IsPasswordPrompt("Enter passphrase for key 'id': password"));
        var pipe = SshPasswordPipe.Start("s3cret");
        Assert.Null(SshPasswordPipe.Ask(pipe, "Are you sure (yes/no)? password"));
        Assert.Equal("s3cret", SshPasswordPipe.Ask(pipe, "admin@host's password: "));
        Assert.Null(SshPasswordPipe.Ask(pipe, "admin@host's password: "));
    }
}
