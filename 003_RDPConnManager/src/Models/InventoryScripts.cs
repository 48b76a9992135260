/*
 * Builds the PowerShell script text that the inventory, backup and account probes run, and folds
 * the backup probes' replies into an inventory snapshot. Each script writes its findings as
 * objects and keeps going when one query fails, so a partial answer still comes back. The
 * inventory script's program list is added only on request. The backup scripts are listed in a
 * fixed order, event log first and SQL second. ApplyBackups takes one (Output, Error) pair per
 * backup script run and sets the backup list, the checked flag and the combined error text on the
 * snapshot.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using RDPConnManager.Localization;

namespace RDPConnManager.Models;

/// <summary>PowerShell scripts for the inventory and backup probes, and folding their results into a snapshot.</summary>
public static class InventoryScripts
{
    /// <summary>
    /// Time budget named for the inventory script. When programs are included, that script also
    /// reads both uninstall registry hives.
    /// </summary>
    public static readonly TimeSpan InventoryTimeout = TimeSpan.FromMinutes(4);

    /// <summary>
    /// Time budget named for the backup scripts in BackupScriptList.
    /// </summary>
    public static readonly TimeSpan BackupTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Joins three raw string pieces. Every hardware, OS, disk and network query has its own
    /// try/catch, so a failing CIM class leaves only its own fields out of $r. When includePrograms
    /// is false, the middle piece is empty and the script goes straight from the network block to
    /// emitting $r. When it is true, programs from the WOW6432Node hive get Bits = 32 and the rest
    /// get 64. Sort-Object -Unique on Name, Version and Bits then merges entries that are the same
    /// in all three.
    /// </summary>
    public static string Inventory(bool includePrograms) =>
"""
$ErrorActionPreference = 'Continue'
$r = [ordered]@{ ComputerName = $env:COMPUTERNAME; CollectedAt = (Get-Date).ToUniversalTime().ToString('o') }
try {
  $os = Get-CimInstance Win32_OperatingSystem -ErrorAction Stop
  $r.Os = [string]$os.Caption; $r.OsVersion = [string]$os.Version; $r.OsBuild = [string]$os.BuildNumber; $r.Architecture = [string]$os.OSArchitecture
  $r.LastBoot = $os.LastBootUpTime.ToUniversalTime().ToString('o'); $r.InstallDate = $os.InstallDate.ToUniversalTime().ToString('o')
  $r.FreeRamGb = [math]::Round($os.FreePhysicalMemory / 1MB, 1)
} catch { }
try {
  $nt = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion' -ErrorAction Stop
  if ($nt.UBR -ne $null) { $r.OsUbr = [string]$nt.UBR }
  if ($nt.DisplayVersion) { $r.OsDisplayVersion = [string]$nt.DisplayVersion } elseif ($nt.ReleaseId) { $r.OsDisplayVersion = [string]$nt.ReleaseId }
} catch { }
try {
  $cs = Get-CimInstance Win32_ComputerSystem -ErrorAction Stop
  $r.Domain = [string]$cs.Domain; $r.Manufacturer = [string]$cs.Manufacturer; $r.Model = [string]$cs.Model
  $r.RamGb = [math]::Round($cs.TotalPhysicalMemory / 1GB, 1)
} catch { }
try { $r.SerialNumber = [string](Get-CimInstance Win32_BIOS -ErrorAction Stop).SerialNumber } catch { }
try {
  $cpu = @(Get-CimInstance Win32_Processor -ErrorAction Stop)
  $r.Cpu = ([string]$cpu[0].Name).Trim()
  $r.CpuCores = ($cpu | Measure-Object NumberOfCores -Sum).Sum
  $r.CpuLogical = ($cpu | Measure-Object NumberOfLogicalProcessors -Sum).Sum
} catch { }
try {
  $r.Disks = @(Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' -ErrorAction Stop | ForEach-Object {
    [pscustomobject]@{ Name = [string]$_.DeviceID; Label = [string]$_.VolumeName; FileSystem = [string]$_.FileSystem; SizeGb = [math]::Round($_.Size / 1GB, 1); FreeGb = [math]::Round($_.FreeSpace / 1GB, 1) }
  })
} catch { }
try {
  $r.Network = @(Get-CimInstance Win32_NetworkAdapterConfiguration -Filter 'IPEnabled=True' -ErrorAction Stop | ForEach-Object {
    [pscustomobject]@{ Name = [string]$_.Description; Mac = [string]$_.MACAddress; Ip = @($_.IPAddress); Subnet = @($_.IPSubnet); Gateway = @($_.DefaultIPGateway | Where-Object { $_ }) }
  })
} catch { }
""" + (includePrograms ? """

$keys = @('HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*')
$programs = foreach ($k in $keys) {
  $bits = if ($k -like '*WOW6432Node*') { 32 } else { 64 }
  Get-ItemProperty $k -ErrorAction SilentlyContinue | Where-Object { $_.DisplayName -and -not $_.SystemComponent -and -not $_.ParentKeyName } | ForEach-Object {
    [pscustomobject]@{ Name = ([string]$_.DisplayName).Trim(); Version = [string]$_.DisplayVersion; Publisher = [string]$_.Publisher; InstallDate = [string]$_.InstallDate; Bits = $bits }
  }
}
$r.Programs = @($programs | Sort-Object Name, Version, Bits -Unique)
""" : "") + """

[pscustomobject]$r
""";

    /// <summary>Veeam and Windows Server Backup events.</summary>
    public const string EventLogBackups =
"""""
$ErrorActionPreference = 'Continue'
$out = New-Object System.Collections.ArrayList
$since = (Get-Date).AddDays(-35)
function Iso($d) { if ($d -and ([datetime]$d).Year -gt 2000) { ([datetime]$d).ToUniversalTime().ToString('o') } }
function Short($m) { $m = ([string]$m -replace '\s+', ' ').Trim(); if ($m.Length -gt 400) { $m.Substring(0, 400) } else { $m } }
foreach ($v in @(@('Veeam Agent', 'VeeamAgent', 'VeeamEndpointBackupSvc'), @('Veeam Backup', 'VeeamBR', 'VeeamBackupSvc'))) {
  try {
    $svc = Get-Service -Name $v[2] -ErrorAction SilentlyContinue
    $ev = @(Get-WinEvent -FilterHashtable @{ LogName = $v[0]; Id = 190; StartTime = $since } -MaxEvents 400 -ErrorAction SilentlyContinue)
    if (-not $svc -and $ev.Count -eq 0) { continue }
    $jobs = @{}
    foreach ($e in ($ev | Sort-Object TimeCreated)) {
      $m = [string]$e.Message
      $name = if ($m -match "'([^']+)'") { $Matches[1] } else { $v[0] }
      $res = if ($e.Level -le 2) { 'Failed' } elseif ($e.Level -eq 3) { 'Warning' } else { 'Success' }
      if ($m -match 'finished with (Success|Warning|Failed)') { $res = $Matches[1] }
      $j = $jobs[$name]
      if (-not $j) { $j = [ordered]@{ Source = $v[1]; Name = $name }; $jobs[$name] = $j }
      $j.LastRun = Iso $e.TimeCreated; $j.LastResult = $res; $j.Message = Short $m
      if ($res -ne 'Failed') { $j.LastSuccess = Iso $e.TimeCreated }
    }
    if ($jobs.Count -eq 0) { [void]$out.Add([pscustomobject]@{ Source = $v[1]; Name = $v[0] }) }
    foreach ($j in $jobs.Values) { [void]$out.Add([pscustomobject]$j) }
  } catch { }
}
$wb = $false
try {
  if (Get-Command Get-WBSummary -ErrorAction SilentlyContinue) {
    $s = Get-WBSummary -ErrorAction Stop
    $p = $null; try { $p = Get-WBPolicy -ErrorAction Stop } catch { }
    if ($p -or (Iso $s.LastBackupTime)) {
      $res = if ($s.LastBackupResultHR -eq 0) { 'Success' } else { 'Failed' }
      [void]$out.Add([pscustomobject]@{ Source = 'WSB'; Name = 'Windows Server Backup'; LastSuccess = (Iso $s.LastSuccessfulBackupTime); LastRun = (Iso $s.LastBackupTime); LastResult = $res; Message = (Short $s.DetailedMessage) })
      $wb = $true
    }
  }
} catch { }
if (-not $wb) {
  try {
    $ev = @(Get-WinEvent -FilterHashtable @{ LogName = 'Microsoft-Windows-Backup'; StartTime = $since } -MaxEvents 300 -ErrorAction SilentlyContinue | Where-Object { $_.Id -eq 4 -or $_.Level -le 2 } | Sort-Object TimeCreated -Descending)
    if ($ev.Count -gt 0) {
      $ok = $ev | Where-Object { $_.Id -eq 4 } | Select-Object -First 1
      $res = if ($ev[0].Id -eq 4) { 'Success' } else { 'Failed' }
      [void]$out.Add([pscustomobject]@{ Source = 'WSB'; Name = 'Windows Server Backup'; LastSuccess = $(if ($ok) { Iso $ok.TimeCreated }); LastRun = (Iso $ev[0].TimeCreated); LastResult = $res; Message = (Short $ev[0].Message) })
    }
  } catch { }
}
$out
""""";

    /// <summary>Last full, differential and log backup per database of each running SQL instance.</summary>
    public const string SqlBackups =
"""""
$ErrorActionPreference = 'Continue'
$out = New-Object System.Collections.ArrayList
function Short($m) { $m = ([string]$m -replace '\s+', ' ').Trim(); if ($m.Length -gt 400) { $m.Substring(0, 400) } else { $m } }
$q = "SET NOCOUNT ON; SELECT TOP (200) d.name, d.recovery_model_desc, MAX(CASE WHEN b.type = 'D' THEN b.backup_finish_date END), MAX(CASE WHEN b.type = 'I' THEN b.backup_finish_date END), MAX(CASE WHEN b.type = 'L' THEN b.backup_finish_date END) FROM sys.databases d LEFT JOIN msdb.dbo.backupset b ON b.database_name = d.name AND b.type IN ('D', 'I', 'L') AND b.backup_finish_date > DATEADD(day, -92, GETDATE()) WHERE d.database_id > 4 AND d.state = 0 AND d.source_database_id IS NULL GROUP BY d.name, d.recovery_model_desc ORDER BY d.name"
try {
  $k = Get-Item 'HKLM:\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL' -ErrorAction SilentlyContinue
  $names = @(); if ($k) { $names = @($k.GetValueNames() | Select-Object -First 8) }
  foreach ($i in $names) {
    $svc = Get-Service -Name $(if ($i -eq 'MSSQLSERVER') { 'MSSQLSERVER' } else { 'MSSQL$' + $i }) -ErrorAction SilentlyContinue
    if (-not $svc -or $svc.Status -ne 'Running') { continue }
    $inst = if ($i -eq 'MSSQLSERVER') { $env:COMPUTERNAME } else { $env:COMPUTERNAME + '\' + $i }
    $cn = $null
    try {
      $cn = New-Object System.Data.SqlClient.SqlConnection ('Data Source=' + $(if ($i -eq 'MSSQLSERVER') { '.' } else { '.\' + $i }) + ';Initial Catalog=master;Integrated Security=SSPI;Connect Timeout=8;Application Name=RDPConnManager')
      $cn.Open()
      $c = $cn.CreateCommand(); $c.CommandTimeout = 30; $c.CommandText = $q
      $rd = $c.ExecuteReader()
      while ($rd.Read()) {
        $d = @(2, 3, 4 | ForEach-Object { if ($rd.IsDBNull($_)) { $null } else { [datetime]::SpecifyKind($rd.GetDateTime($_), 'Local').ToUniversalTime().ToString('o') } })
        [void]$out.Add([pscustomobject]@{ Source = 'SQL'; Instance = $inst; Name = $rd.GetString(0); RecoveryModel = [string]$rd.GetValue(1); LastFull = $d[0]; LastDiff = $d[1]; LastLog = $d[2] })
      }
      $rd.Close()
    } catch {
      [void]$out.Add([pscustomobject]@{ Source = 'SQL'; Instance = $inst; LastResult = 'Unavailable'; Message = (Short $_.Exception.Message) })
    } finally { if ($cn) { $cn.Dispose() } }
  }
} catch { }
$out
""""";

    /// <summary>Veeam and Windows Server Backup events, then the SQL instances.</summary>
    public static IReadOnlyList<string> BackupScriptList { get; } = [EventLogBackups, SqlBackups];

    /// <summary>
    /// How a backup source counts: a source is checked once its output parses. Example: results
    /// [(json, null), ("", "timed out")] keep the parsed rows, set BackupsChecked to true and put
    /// "timed out" into BackupError. A failed source therefore does not clear the flag while
    /// another source worked.
    /// </summary>
    public static void ApplyBackups(InventoryData data, IEnumerable<(string Output, string? Error)> results)
    {
        // Rows from every source that parsed, gathered in the order the results arrive.
        var backups = new List<InventoryBackup>();
        // One message per failed source, reported together at the end.
        var errors = new List<string>();
        // Number of sources whose output parsed. Only whether it is above zero is used.
        var sourcesOk = 0;

        foreach (var (output, error) in results)
        {
            // A non-null error skips the output completely, even if some output is present.
            if (error is { } missing)
            {
                errors.Add(missing);
                // A failed source adds nothing to the rows.
                continue;
            }

            try
            {
                // Only JsonException is caught here. Any other exception from BackupHealth.Parse
                // leaves the method before the snapshot is updated.
                backups.AddRange(BackupHealth.Parse(output));
                // Counted only after Parse returned, so a source whose output failed to parse
                // never counts as checked.
                sourcesOk++;
            }
            catch (JsonException parse)
            {
                // Keeps only the parser's message, not the raw output.
                errors.Add(parse.Message);
            }
        }

        // Caps the list at 300 rows. Rows from results that come later are the ones dropped.
        data.Backups = backups.Take(300).ToList();
        // False when there were no results or every source failed, which tells "not checked" apart
        // from "checked, nothing found".
        data.BackupsChecked = sourcesOk > 0;
        // Messages are joined with newlines before trimming. With no errors the joined text is the
        // empty string.
        data.BackupError = InventoryStatus.TrimError(string.Join(Environment.NewLine, errors));
    }

    /// <summary>
    /// Reports the current identity's name, the computer name, the PowerShell version and two
    /// group-membership flags. Each flag starts false and has its own try/catch, so a failed group
    /// lookup reports false and the object is still emitted.
    /// </summary>
    public const string AccountTest = """
        $id = [Security.Principal.WindowsIdentity]::GetCurrent()
        $admin = $false
        try { $admin = @($id.Groups | Where-Object { $_.Value -eq 'S-1-5-32-544' }).Count -gt 0 } catch { }
        $readers = $false
        try { $readers = @($id.Groups | Where-Object { $_.Value -eq 'S-1-5-32-573' }).Count -gt 0 } catch { }
        [pscustomobject]@{ User = [string]$id.Name; Computer = $env:COMPUTERNAME; PsVersion = [string]$PSVersionTable.PSVersion; Admin = $admin; EventLogReaders = $readers }
        """;
}
