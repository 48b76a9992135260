namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// The PowerShell script an administrator runs on a client's server so the inventory account can
/// read it over WinRM with least privilege: the account (a local one is created when no domain is
/// given, its password typed on the server), membership of Remote Management Users and Event Log
/// Readers, WinRM switched on, and read access to the WMI namespace root\cimv2.
/// The script names the account only; it never carries a password.
/// </summary>
public static class InventoryHostPreparation
{
    public static string Script(string user, string? domain)
    {
        user = user.Trim();
        domain = domain?.Trim();
        bool local = string.IsNullOrEmpty(domain) || domain == ".";
        var account = local ? user : domain + "\\" + user;
        var create = local
            ? $$"""
              if (-not (Get-LocalUser -Name {{Quote(user)}} -ErrorAction SilentlyContinue)) {
                $pw = Read-Host -AsSecureString ('Password for ' + $account)
                New-LocalUser -Name {{Quote(user)}} -Password $pw -PasswordNeverExpires -UserMayNotChangePassword | Out-Null
              }

              """
            : "";
        return $$"""
            # Prepares this server for inventory by {{Quote(account)}} (run as administrator).
            $ErrorActionPreference = 'Stop'
            $account = {{Quote(account)}}

            """ + create + """
            # Remote Management Users (S-1-5-32-580) and Event Log Readers (S-1-5-32-573).
            foreach ($sid in 'S-1-5-32-580', 'S-1-5-32-573') {
              $group = (New-Object System.Security.Principal.SecurityIdentifier $sid).Translate([System.Security.Principal.NTAccount]).Value.Split('\')[-1]
              if (-not (Get-LocalGroupMember -Group $group -Member $account -ErrorAction SilentlyContinue)) {
                Add-LocalGroupMember -Group $group -Member $account
              }
            }
            Enable-PSRemoting -Force -SkipNetworkProfileCheck | Out-Null

            # WMI root\cimv2: Enable Account and Remote Enable for the account, inherited.
            $sidText = (New-Object System.Security.Principal.NTAccount $account).Translate([System.Security.Principal.SecurityIdentifier]).Value
            $security = Get-WmiObject -Namespace root\cimv2 -Class __SystemSecurity
            $sddl = $security.GetSecurityDescriptor().Descriptor
            $ace = New-Object System.Management.ManagementClass Win32_ACE
            $ace = $ace.CreateInstance()
            $trustee = (New-Object System.Management.ManagementClass Win32_Trustee).CreateInstance()
            $trustee.SidString = $sidText
            $ace.AccessMask = 0x21
            $ace.AceFlags = 0x2
            $ace.AceType = 0
            $ace.Trustee = $trustee
            $sddl.DACL += $ace.psobject.ImmediateBaseObject
            $security.SetSecurityDescriptor($sddl) | Out-Null
            Write-Host ('Ready for inventory: ' + $account)
            """;
    }

    /// <summary>A PowerShell single-quoted literal: quotes inside are doubled.</summary>
    private static string Quote(string text) => "'" + text.Replace("'", "''") + "'";
}
