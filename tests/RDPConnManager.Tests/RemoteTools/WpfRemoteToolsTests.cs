using RDPConnManager.Wpf.Services.RemoteTools;

namespace RDPConnManager.Tests.RemoteTools;

public class WpfRemoteToolsTests
{
    [Fact]
    public void WinRmFaultsAreSortedByCodeThenByMessageText()
    {
        const string fault = "<f:WSManFault xmlns:f=\"x\"><f:Message>The WinRM client cannot process the request &amp; needs TrustedHosts. </f:Message></f:WSManFault>";
        Assert.Equal("The WinRM client cannot process the request & needs TrustedHosts.", WinRmClient.CleanMessage(fault));
        // The code decides the problem whenever it is one the classifier knows, whatever the text
        // says. The fault text only decides for a code it doesn't know, as with code 1 here.
        Assert.Equal(WinRmProblem.AccessDenied, WinRmClient.Classify(5, null).Problem);
        Assert.Equal(WinRmProblem.NotReachable, WinRmClient.Classify(12029, "anything").Problem);
        Assert.Equal(WinRmProblem.Timeout, WinRmClient.Classify(0x80072EE2, null).Problem);
        Assert.Equal(WinRmProblem.TrustedHosts, WinRmClient.Classify(0x80338000, fault).Problem);
        Assert.Equal(WinRmProblem.AccessDenied, WinRmClient.Classify(1, "<Message>Odmowa dostępu.</Message>").Problem);
        // An unclassified code appears in the message as eight hex digits, so 0x10 reads 00000010.
        var unknown = WinRmClient.Classify(0x10, "");
        Assert.Equal(WinRmProblem.Unknown, unknown.Problem);
        Assert.Contains("00000010", unknown.Message);
    }

    [Fact]
    public void RemoteScriptOutputYieldsJsonOrAScriptError()
    {
        // Output before the marker is dropped. A '1' marker returns its JSON, and a '0' marker
        // raises its text as a RemoteScriptException.
        Assert.Equal("{\"a\":1}", RemotePowerShell.ParseOutput(new WinRmResult("banner " + InventoryTests.Marker('1', "{\"a\":1}"), "", 0)));
        var failed = Assert.Throws<RemoteScriptException>(() => RemotePowerShell.ParseOutput(new WinRmResult(InventoryTests.Marker('0', "Get-Thing: not found"), "", 1)));
        Assert.Equal("Get-Thing: not found", failed.Message);
        // Events refuses the Security log. Other logs are read over a seven-day window.
        Assert.Throws<ArgumentException>(() => RemoteScripts.Events("Security", 50));
        Assert.Contains("AddDays(-7)", RemoteScripts.Events("System", 50));
    }
}
