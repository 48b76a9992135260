using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>
/// Dopisuje 127.0.0.1 do TrustedHosts klienta WinRM na komputerze lokalnym.
///
/// To zmiana ustawień maszyny z podniesionymi uprawnieniami.
/// </summary>
public static class TrustedHostsSetup
{
    /// <summary>Wpis dodawany do TrustedHosts.</summary>
    public const string Entry = "127.0.0.1";

    /// <summary>
    /// Skrypt dopisujący wpis do TrustedHosts. Zatrzymaną usługę WinRM uruchamia
    /// na czas zmiany i potem znów zatrzymuje.
    /// </summary>
    internal const string Script =
        """
        $ErrorActionPreference = 'Stop'
        $svc = Get-Service WinRM
        $wasStopped = $svc.Status -ne 'Running'
        if ($wasStopped) { Start-Service WinRM }
        try {
          $current = [string](Get-Item WSMan:\localhost\Client\TrustedHosts).Value
          $list = @($current -split ',' | ForEach-Object { $_.Trim() } | Where-Object { $_ })
          if ($list -notcontains '127.0.0.1') {
            $new = (@($list) + '127.0.0.1') -join ','
            Set-Item WSMan:\localhost\Client\TrustedHosts -Value $new -Force
          }
        } finally {
          if ($wasStopped) { Stop-Service WinRM }
        }
        """;

    /// <summary>
    /// Uruchamia skrypt w PowerShell z podniesionymi uprawnieniami (UAC).
    /// Anulowanie UAC kończy się <see cref="OperationCanceledException"/>.
    /// </summary>
    public static Task AddLoopbackAsync() => Task.Run(() =>
    {
        // -EncodedCommand expects Base64 of UTF-16LE, which is why Encoding.Unicode is used. This
        // also avoids any quoting of the multi-line script.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(Script));
        var startInfo = new ProcessStartInfo(
            "powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        {
            UseShellExecute = true,          // wymagane dla runas
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException(L.T("remote.trustedHosts.noPowerShell"));
            // If the process has not finished within 60 seconds, it is reported as a timeout and
            // the process is left running.
            if (!process.WaitForExit(60_000)) throw new InvalidOperationException(L.T("remote.trustedHosts.timeout"));
            if (process.ExitCode != 0) throw new InvalidOperationException(L.F("remote.trustedHosts.failed", ("code", process.ExitCode)));
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED: operator anulował UAC
        {
            throw new OperationCanceledException(L.T("remote.trustedHosts.uacCancelled"));
        }
    });
}
