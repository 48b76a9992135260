using System.Globalization;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Skrypty wysyłane na zdalny host przez <see cref="RemotePowerShell"/>.
/// Każdy kończy się wyrażeniem zwracającym tablicę/obiekt.
/// </summary>
public static class RemoteScripts
{
    /// <summary>Usługi (CIM Win32_Service).</summary>
    public const string Services =
        """
        Get-CimInstance Win32_Service | ForEach-Object {
          [pscustomobject]@{ Name = [string]$_.Name; DisplayName = [string]$_.DisplayName; State = [string]$_.State; StartMode = [string]$_.StartMode; Account = [string]$_.StartName }
        }
        """;

    /// <summary>Procesy: Get-Process, z CPU (% ze wszystkich rdzeni) i właścicielem.</summary>
    public const string Processes =
        """
        $cores = [Environment]::ProcessorCount
        $cpu = @{}
        try { Get-CimInstance Win32_PerfFormattedData_PerfProc_Process -ErrorAction Stop | Where-Object { $_.IDProcess -ne 0 } | ForEach-Object { $cpu[[int]$_.IDProcess] = [math]::Round($_.PercentProcessorTime / $cores, 1) } } catch { }
        try { $list = Get-Process -IncludeUserName -ErrorAction Stop } catch { $list = Get-Process }
        $list | ForEach-Object {
          [pscustomobject]@{ Name = $_.ProcessName; Id = $_.Id; Cpu = $cpu[[int]$_.Id]; MemoryMb = [math]::Round($_.WorkingSet64 / 1MB, 1); User = [string]$_.UserName; SessionId = $_.SessionId }
        }
        """;

    /// <summary>Dyski lokalne: rozmiar i wolne miejsce w GB.</summary>
    public const string Disks =
        """
        Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | ForEach-Object {
          [pscustomobject]@{ Name = [string]$_.DeviceID; Label = [string]$_.VolumeName; FileSystem = [string]$_.FileSystem; SizeGb = [math]::Round($_.Size / 1GB, 1); FreeGb = [math]::Round($_.FreeSpace / 1GB, 1) }
        }
        """;

    /// <summary>
    /// Sesje: wynik <c>quser</c> jako lista linii tekstu.
    /// </summary>
    public const string Sessions =
        """
        $ErrorActionPreference = 'Continue'
        $lines = & quser.exe 2>$null
        @($lines | ForEach-Object { [string]$_ })
        """;

    /// <summary>Restartuje maszynę: połączenie zerwie się, to jest zamierzone przy tej akcji.</summary>
    public const string Restart =
        """
        Restart-Computer -Force
        [pscustomobject]@{ Restart = $true }
        """;


    /// <summary>Akcja nad usługą; po akcji zwraca jej świeży stan.</summary>
    public static string ServiceAction(string name, string action)
    {
        // Any action outside the three known names throws before a script is built, so no unknown
        // command reaches the host.
        var command = action switch
        {
            "start" => "Start-Service -Name $n",
            "stop" => "Stop-Service -Name $n -Force",
            "restart" => "Restart-Service -Name $n -Force",
            _ => throw new ArgumentException("Nieznana akcja usługi."),
        };
        // The name is quoted for PowerShell and then, on the remote side, has its single quotes
        // escaped again for the WQL filter string. The fresh state is read after the action, so
        // the returned object shows the state after start or stop.
        return $"$n = {RemotePowerShell.Quote(name)}; {command}; $s = Get-CimInstance Win32_Service -Filter (\"Name='\" + $n.Replace(\"'\", \"\\'\") + \"'\");"
            + " [pscustomobject]@{ Name = [string]$s.Name; DisplayName = [string]$s.DisplayName; State = [string]$s.State; StartMode = [string]$s.StartMode; Account = [string]$s.StartName }";
    }

    /// <summary>Zabija proces wskazanego PID.</summary>
    public static string KillProcess(int id) =>
        $"Stop-Process -Id {id.ToString(CultureInfo.InvariantCulture)} -Force; [pscustomobject]@{{ Id = {id.ToString(CultureInfo.InvariantCulture)} }}";

    /// <summary>Zdarzenia błędów z dziennika. Dozwolone dzienniki: tylko System i Application.</summary>
    public static string Events(string log, int max, int days = 7)
    {
        // Only these two names are allowed because log is put into the script without quoting.
        if (log is not ("System" or "Application"))
            throw new ArgumentException("Dziennik: System albo Application.");
        // Doubled dollar signs make single braces literal PowerShell, and values go in only
        // through double braces. Numbers use the invariant culture so that a locale never puts a
        // comma in -AddDays or -MaxEvents. Levels 1–3 keep critical, error and warning entries.
        // Messages are folded to single spaces and cut to 700 characters plus an ellipsis.
        return $$"""
            $since = (Get-Date).AddDays(-{{days.ToString(CultureInfo.InvariantCulture)}})
            Get-WinEvent -FilterHashtable @{ LogName = '{{log}}'; Level = 1,2,3; StartTime = $since } -MaxEvents {{max.ToString(CultureInfo.InvariantCulture)}} -ErrorAction SilentlyContinue | ForEach-Object {
              $m = [string]$_.Message
              if (-not $m) { $m = {{RemotePowerShell.Quote(L.F("remote.ps.noEventDescription", ("id", "{0}")))}} -f $_.Id }
              $m = ($m -replace '\s+', ' ').Trim()
              if ($m.Length -gt 700) { $m = $m.Substring(0, 700) + '…' }
              [pscustomobject]@{ Time = $_.TimeCreated.ToUniversalTime().ToString('o'); Level = [int]$_.Level; Source = [string]$_.ProviderName; EventId = $_.Id; Message = $m }
            }
            """;
    }

    /// <summary>
    /// Wylogowuje sesję. Gdy <c>logoff.exe</c> zawiedzie, skrypt rzuca błąd z jego wyjściem
    /// (<see cref="RemotePowerShell.ParseOutput"/>).
    /// </summary>
    public static string Logoff(int sessionId)
    {
        // Continue keeps logoff.exe's stderr text from ending the script before the exit code is
        // checked. A non-zero $LASTEXITCODE throws with logoff's own output appended, and that
        // error comes back through ParseOutput.
        return $$"""
            $ErrorActionPreference = 'Continue'
            $out = & logoff.exe {{sessionId.ToString(CultureInfo.InvariantCulture)}} 2>&1 | Out-String
            if ($LASTEXITCODE -ne 0) { throw ({{RemotePowerShell.Quote(L.T("remote.ps.logoffFailed"))}} + $out.Trim()) }
            [pscustomobject]@{ Id = {{sessionId.ToString(CultureInfo.InvariantCulture)}} }
            """;
    }

    /// <summary>
    /// Skrypt inwentaryzacji; oprogramowanie zbierane tylko przy <paramref name="includePrograms"/>.
    /// </summary>
    public static string Inventory(bool includePrograms) =>
        RDPConnManager.Models.InventoryScripts.Inventory(includePrograms);
}
