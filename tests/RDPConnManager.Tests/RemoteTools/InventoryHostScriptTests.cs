using RDPConnManager.Wpf.Services.RemoteTools;

namespace RDPConnManager.Tests.RemoteTools;

public class InventoryHostScriptTests
{
    [Fact]
    public void LocalAccountIsCreatedAndGrantedWithoutAnyPassword()
    {
        // The name is trimmed, and an empty domain means a local account. The password is asked
        // for on the host, never written into the script.
        var script = InventoryHostPreparation.Script(" inv ", "");
        Assert.Contains("$account = 'inv'", script);
        Assert.Contains("New-LocalUser -Name 'inv'", script);
        Assert.Contains("Read-Host -AsSecureString", script);
        Assert.Contains("S-1-5-32-580", script);
        Assert.Contains("Enable-PSRemoting", script);
    }

    [Fact]
    public void DomainAccountIsOnlyGrantedAndQuotesCannotBreakOut()
    {
        // Inside PowerShell single quotes a quote is doubled, so the name stays one literal.
        var script = InventoryHostPreparation.Script("o'brien", "CORP");
        Assert.Contains("$account = 'CORP\\o''brien'", script);
        Assert.DoesNotContain("New-LocalUser", script);
        Assert.DoesNotContain("'o'brien'", script);
    }
}
