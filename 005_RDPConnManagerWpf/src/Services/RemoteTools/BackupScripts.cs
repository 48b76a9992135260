using System.Text.Json;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Reads the scheduled backups its target reports - not a console for the product's own backup.
/// Logs and enumeration only ever READ: not one backup job is started, stopped or modified. PowerShell only.
/// Missing tools leave a section out, without a warning.
/// </summary>
public static class BackupScripts
{
    /// <summary>Time limit for each backup probe, taken from the inventory scripts.</summary>
    public static readonly TimeSpan Timeout = InventoryScripts.BackupTimeout;

    /// <summary>Runs the backup probes one after the other. A failed probe is recorded with its explained error;
    /// a cancellation passes through.</summary>
    public static async Task AddBackupsAsync(RemoteToolsSession session, InventoryData data, CancellationToken cancel)
    {
        // One slot per script in list order, holding either its output or an explained error, so
        // ApplyBackups can match each result to its script by position.
        var results = new List<(string? Stdout, string? Error)>();
        // Probes run one after the other on the same session, never in parallel.
        foreach (var script in InventoryScripts.BackupScriptList)
        {
            // Each probe gets its own time limit; a slow probe fails alone and the next one still
            // runs.
            try { results.Add((await session.RunAsync(script, cancel, Timeout), null)); }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException) { results.Add((null, session.Explain(ex))); }
        }
        // Applied once after all probes, so data is updated in one step even when some probes
        // failed.
        InventoryScripts.ApplyBackups(data, results);
    }

    // Raw string literals with the code in column 0, so no indentation ends up in the scripts.

    /// <summary>Veeam Agent and Veeam Backup from their event logs (event 190 within the last 35 days), plus
    /// Windows Server Backup via Get-WBSummary or, failing that, its event log. Runs are grouped per job - the
    /// newest run wins. The result comes from the event level, or from a "finished with" phrase where present.</summary>
    public const string EventLogBackups = """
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
""";

    /// <summary>Newest backup per database and type from msdb (D/I/L - read only, not a byte of backup data is
    /// touched). At most eight running instances of at most 200 databases, counting backups of the last 92 days.
    /// If an instance cannot be queried, a row with LastResult "Unavailable" and the error message stays behind.</summary>
    public const string SqlBackups = """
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
""";
}
