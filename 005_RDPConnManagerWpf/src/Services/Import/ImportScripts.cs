/*
 * Builds the PowerShell text for the Active Directory and Hyper-V imports. AdFilter composes the
 * LDAP filter that ActiveDirectory embeds, quoted, together with an optional search base. The AD
 * script uses the ActiveDirectory module when it is installed and falls back to DirectorySearcher
 * otherwise. Both branches emit objects with the same properties (Id, Name, Dns, Ip, Os,
 * LastLogon, Enabled, Dn, Domain), which ImportParser.ActiveDirectory reads. The Hyper-V script
 * emits Id, Name, State, Generation, Ip, Host, Os and Dns for ImportParser.HyperV.
 */
using System.Globalization;
using System.Text;

namespace RDPConnManager.Wpf.Services.Import;

/// <summary>
/// Skrypty PowerShell dla importu komputerów z Active Directory i maszyn z Hyper-V.
/// </summary>
public static class ImportScripts
{
    /// <summary>
    /// Filtr LDAP komputerów: opcjonalnie tylko serwery, tylko włączone konta
    /// i tylko te, które logowały się w zadanej liczbie dni.
    /// </summary>
    public static string AdFilter(bool serversOnly, bool enabledOnly, int? lastLogonDays, DateTime utcNow)
    {
        // Opens an AND group that is closed at the end, so with no options the result is
        // "(&(objectCategory=computer))".
        var sb = new StringBuilder("(&(objectCategory=computer)");
        if (serversOnly)
            sb.Append("(operatingSystem=*server*)");

        if (enabledOnly)
            sb.Append("(!(userAccountControl:1.2.840.113556.1.4.803:=2))");

        // The pattern rejects null, zero and negative day counts alike.
        if (lastLogonDays is > 0)
        {
            // lastLogonTimestamp holds a FILETIME; for 30 days the cutoff is utcNow minus 30 days
            // in 100-ns ticks since 1601, written with invariant digits.
            var cutoff = utcNow.AddDays(-lastLogonDays.Value).ToFileTimeUtc();
            sb.Append("(lastLogonTimestamp>=").Append(cutoff.ToString(CultureInfo.InvariantCulture)).Append(')');
        }
        return sb.Append(')').ToString();
    }

    /// <summary>
    /// Empty means no search base. Otherwise the text must be at most 500 characters after
    /// trimming, contain '=' and have no control characters, so "OU=Servers,DC=corp,DC=local"
    /// passes and "Servers" fails.
    /// </summary>
    public static bool ValidSearchBase(string? text) =>
        string.IsNullOrWhiteSpace(text) || (text.Trim().Length <= 500 && text.Contains('=')
                                            && !text.Any(char.IsControl));

    /// <summary>
    /// The $$ raw string keeps single braces literal for PowerShell, and only {{ }} interpolates.
    /// The ADSI branch has no IPv4Address attribute, so it resolves dnshostname through DNS and
    /// keeps the first IPv4 address. It turns the objectguid bytes into a Guid and converts
    /// lastlogontimestamp with FromFileTimeUtc. One takes the first value of a multi-valued
    /// property as a string. A failure in either branch is rethrown with an "Active Directory: "
    /// prefix.
    /// </summary>
    public static string ActiveDirectory(string ldapFilter, string? searchBase) => $$"""
        $f = {{RemoteTools.RemotePowerShell.Quote(ldapFilter)}}; $b = {{RemoteTools.RemotePowerShell.Quote(searchBase?.Trim())}}; $dom = $null
        function One($v) { [string]($v | Select-Object -First 1) }
        try {
          if (Get-Module -ListAvailable -Name ActiveDirectory) {
            Import-Module ActiveDirectory
            try { $dom = (Get-ADDomain).DNSRoot } catch { }
            $p = @{ LDAPFilter = $f; Properties = @('OperatingSystem','DNSHostName','IPv4Address','LastLogonDate','Enabled') }
            if ($b) { $p.SearchBase = $b }
            Get-ADComputer @p | ForEach-Object {
              [pscustomobject]@{ Id = [string]$_.ObjectGUID; Name = [string]$_.Name; Dns = [string]$_.DNSHostName; Ip = [string]$_.IPv4Address; Os = [string]$_.OperatingSystem
                LastLogon = $(if ($_.LastLogonDate) { $_.LastLogonDate.ToUniversalTime().ToString('o') }); Enabled = [bool]$_.Enabled
                Dn = [string]$_.DistinguishedName; Domain = $dom; Via = 'ad' }
            }
          } else {
            try { $dom = [DirectoryServices.ActiveDirectory.Domain]::GetComputerDomain().Name } catch { }
            $s = New-Object DirectoryServices.DirectorySearcher($f)
            if ($b) { $s.SearchRoot = New-Object DirectoryServices.DirectoryEntry('LDAP://' + $b) }
            $s.PageSize = 500
            foreach ($a in 'name','dnshostname','operatingsystem','lastlogontimestamp','useraccountcontrol','distinguishedname','objectguid') { [void]$s.PropertiesToLoad.Add($a) }
            foreach ($r in $s.FindAll()) {
              $q = $r.Properties; $dns = One $q['dnshostname']; $ip = $null; $t = $q['lastlogontimestamp'] | Select-Object -First 1
              if ($dns) { try { $ip = ([Net.Dns]::GetHostAddresses($dns) | Where-Object { $_.AddressFamily -eq 'InterNetwork' } | Select-Object -First 1).IPAddressToString } catch { } }
              [pscustomobject]@{ Id = [string](New-Object Guid (,[byte[]]($q['objectguid'][0]))); Name = One $q['name']; Dns = $dns; Ip = $ip
                Os = One $q['operatingsystem']; LastLogon = $(if ($t) { [DateTime]::FromFileTimeUtc([int64]$t).ToString('o') })
                Enabled = -not ([int](One $q['useraccountcontrol']) -band 2); Dn = One $q['distinguishedname']; Domain = $dom; Via = 'adsi' }
            }
          }
        } catch { throw ('Active Directory: ' + $_.Exception.Message) }
        """;

    /// <summary>
    /// Throws a localized message when Get-VM is not available. Guest KVP data (OSName,
    /// FullyQualifiedDomainName) is indexed by uppercased SystemName and looked up by uppercased
    /// VMId. If the CIM query fails, the table stays empty and Os and Dns come out null.
    /// runningOnly is written as the literal $true or $false. Only dotted-quad addresses outside
    /// 169.254.* are kept, and Host is the name of the machine running the script.
    /// </summary>
    public static string HyperV(bool runningOnly) => $$"""
        if (-not (Get-Command Get-VM -ErrorAction SilentlyContinue)) { throw {{RemoteTools.RemotePowerShell.Quote(L.T("remote.import.noHyperV"))}} }
        $k = @{}
        try {
          Get-CimInstance -Namespace root\virtualization\v2 -ClassName Msvm_KvpExchangeComponent -ErrorAction Stop | ForEach-Object {
            $o = @{}
            foreach ($x in $_.GuestIntrinsicExchangeItems) { $d = [xml]$x; $n = $d.INSTANCE.PROPERTY | Where-Object { $_.NAME -eq 'Name' }; $v = $d.INSTANCE.PROPERTY | Where-Object { $_.NAME -eq 'Data' }; $o[[string]$n.VALUE] = [string]$v.VALUE }
            $k[([string]$_.SystemName).ToUpper()] = $o
          }
        } catch { }
        $h = [Net.Dns]::GetHostName(); $only = {{(runningOnly ? "$true" : "$false")}}
        Get-VM | Where-Object { -not $only -or $_.State -eq 'Running' } | ForEach-Object {
          $vm = $_; $g = $k[([string]$vm.VMId).ToUpper()]
          $ips = @(Get-VMNetworkAdapter -VM $vm | ForEach-Object { $_.IPAddresses } | Where-Object { $_ -match '^\d+\.\d+\.\d+\.\d+$' -and $_ -notlike '169.254.*' })
          [pscustomobject]@{ Id = [string]$vm.VMId; Name = $vm.Name; State = [string]$vm.State; Generation = $vm.Generation; Ip = $ips; Host = $h
            Os = $(if ($g) { $g['OSName'] }); Dns = $(if ($g) { $g['FullyQualifiedDomainName'] }) }
        }
        """;
}
