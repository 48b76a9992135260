using System.Diagnostics;
using System.IO;
using RDPConnManager.Data;
using RDPConnManager.Models;

namespace RDPConnManager.Rdp;

/// <summary>
/// Uruchamia sesje inne niż RDP. SSH startuje w nowym oknie terminala, bo pierwsze połączenie zwykle
/// pyta o zaufanie do klucza hosta i bez TTY proces bez słowa znika.
/// </summary>
public static class ProtocolLauncher
{
    /// <summary>Port domyślny dla protokołu, gdy pole portu w konfiguracji jest puste.</summary>
    public static int DefaultPort(ConnectionProtocol protocol) => protocol switch
    {
        ConnectionProtocol.Ssh => 22,
        ConnectionProtocol.Vnc => 5900,
        ConnectionProtocol.Web => 443,
        ConnectionProtocol.Sql => 1433,
        ConnectionProtocol.Citrix => 443,
        _ => 3389
    };

    /// <summary>Wybór ścieżki uruchomienia po protokole. Zwraca proces, komunikat dla użytkownika i decyzję o haśle.</summary>
    public static LaunchResult Launch(RdpConnectInfo info, AppConfig config)
    {
        var settings = info.Settings;
        var host = info.Host.Trim();
        switch (settings.Protocol)
        {
            case ConnectionProtocol.Ssh:
            {
                // An empty password, or no known path to this executable, leaves both parts null;
                // a password is then neither sent to ssh nor kept in a pipe, and the caller asks
                // for the clipboard instead.
                var askpass = string.IsNullOrEmpty(info.Password) || Environment.ProcessPath is not { } self
                    ? default((string, string))
                    : (self, SshPasswordPipe.Start(info.Password));
                // Windows Terminal is only a wrapper here; when askpass is set, SshStartInfo
                // ignores it and starts ssh directly.
                var start = SshStartInfo(info,
                    FindOnPath("wt.exe"),
                    FindOnPath("ssh.exe") ?? Path.Combine(Environment.SystemDirectory, "OpenSSH", "ssh.exe"),
                    askpass.Item2 is null ? null : askpass);
                // The last argument is always the user@host target, because SshStartInfo adds it
                // after "--".
                var target = start.ArgumentList[^1];
                return new LaunchResult(Process.Start(start),
                    askpass.Item2 is null ? $"SSH: {target}" : L.F("core.launch.sshPasswordByApp", ("target", target)),
                    PasswordToClipboard: askpass.Item2 is null && !string.IsNullOrEmpty(info.Password));
            }
            case ConnectionProtocol.Vnc:
            {
                host = TargetValidation.Host(host);
                var viewer = FirstExisting(config.VncViewerPath,
                    @"C:\Program Files\RealVNC\VNC Viewer\vncviewer.exe",
                    @"C:\Program Files\TightVNC\tvnviewer.exe",
                    @"C:\Program Files\uvnc bvba\UltraVNC\vncviewer.exe",
                    @"C:\Program Files\TigerVNC\vncviewer.exe");
                if (viewer is null)
                    throw new FileNotFoundException(L.T("core.launch.vncNotFound"));
                // Port 3389 is treated as an untouched RDP default and replaced by 5900, so a VNC
                // server really on 3389 cannot be reached this way.
                var port = info.Port > 0 && info.Port != 3389 ? info.Port : 5900;
                // The double colon makes the viewer read the number as a TCP port rather than a
                // display number, e.g. host::5901.
                var p = Process.Start(new ProcessStartInfo(viewer) { UseShellExecute = false, ArgumentList = { $"{host}::{TargetValidation.Port(port, 5900)}" } });
                return new LaunchResult(p, $"VNC: {host}:{port}", !string.IsNullOrEmpty(info.Password));
            }
            case ConnectionProtocol.AnyDesk:
            {
                var anydesk = FirstExisting(config.AnyDeskPath,
                    @"C:\Program Files (x86)\AnyDesk\AnyDesk.exe",
                    @"C:\Program Files\AnyDesk\AnyDesk.exe");
                if (anydesk is null)
                    throw new FileNotFoundException(L.T("core.launch.anyDeskNotFound"));
                // ArgumentList, nie konkatenacja: starsze AnyDesk wymagają hasła na stdin, a w parametrze mogłoby wpaść do listy procesów.
                var id = TargetValidation.RemoteId(host, L.T("core.launch.anyDeskId"));
                var psi = new ProcessStartInfo(anydesk) { UseShellExecute = false };
                psi.ArgumentList.Add(id);
                if (string.IsNullOrEmpty(info.Password))
                    return new LaunchResult(Process.Start(psi), $"AnyDesk: {id}", false);
                // The password goes in through stdin and never into the argument list; the pipe is
                // closed so the program sees the end of input.
                psi.ArgumentList.Add("--with-password");
                psi.RedirectStandardInput = true;
                var p = Process.Start(psi);
                p?.StandardInput.WriteLine(info.Password);
                p?.StandardInput.Close();
                // The password was already handed over, so nothing goes to the clipboard.
                return new LaunchResult(p, $"AnyDesk: {id}", false);
            }
            case ConnectionProtocol.TeamViewer:
            {
                var tv = FirstExisting(config.TeamViewerPath,
                    @"C:\Program Files\TeamViewer\TeamViewer.exe",
                    @"C:\Program Files (x86)\TeamViewer\TeamViewer.exe");
                if (tv is null)
                    throw new FileNotFoundException(L.T("core.launch.teamViewerNotFound"));
                var id = TargetValidation.RemoteId(host, L.T("core.launch.teamViewerId"));
                return new LaunchResult(Process.Start(new ProcessStartInfo(tv) { UseShellExecute = false, ArgumentList = { "-i", id } }),
                                        $"TeamViewer: {id}",
                                        !string.IsNullOrEmpty(info.Password));
            }
            case ConnectionProtocol.Web:
            {
                var address = host.Contains("://")
                    ? host
                    : $"https://{host}{(info.Port > 0 && info.Port != 443 && info.Port != 3389 ? $":{info.Port}" : "")}";
                var web = TargetValidation.WebAddress(address).AbsoluteUri;
                // Shell execute opens the default browser, and no process is kept.
                Process.Start(new ProcessStartInfo(web) { UseShellExecute = true });
                return new LaunchResult(null, $"Otwarto {web}", !string.IsNullOrEmpty(info.Password));
            }
            default:
                return new LaunchResult(ExternalRdpLauncher.Launch(info), $"mstsc: {info.Name}", false);
        }
    }

    /// <summary>Przygotowuje start SSH bez nowego okna, gdy ekran dostarcza własny terminal. Zwraca też cel połączenia.</summary>
    public static (ProcessStartInfo Start, string Target) SshForTerminal(RdpConnectInfo info)
    {
        // Same askpass choice as in Launch; without a terminal window, the password either goes
        // through the pipe or is not sent.
        var askpass = string.IsNullOrEmpty(info.Password) || Environment.ProcessPath is not { } self
            ? default((string, string))
            : (self, SshPasswordPipe.Start(info.Password));
        var start = SshStartInfo(info, null,
            FindOnPath("ssh.exe") ?? Path.Combine(Environment.SystemDirectory, "OpenSSH", "ssh.exe"),
            askpass.Item2 is null ? null : askpass);
        // The embedding terminal does not set TERM, so ssh would otherwise report a dumb terminal
        // to the remote side.
        start.Environment["TERM"] = "xterm-256color";
        return (start, start.ArgumentList[^1]);
    }

    /// <summary>Argumenty `scp` do wysyłania plików na zdalną stację. Ścieżki idą jako argumenty procesu, nie przez powłokę, więc nazwa z odstępem albo cudzysłowem nie psuje operacji.</summary>
    public static ProcessStartInfo ScpForUpload(RdpConnectInfo info, IReadOnlyList<string> files, string remoteDir)
    {
        var rd = remoteDir.Trim();
        // A leading dash would be read by scp as an option, and control characters could break the
        // remote path.
        if (rd.StartsWith('-') || rd.Length > 512 || rd.Any(char.IsControl))
            throw new ArgumentException(L.T("core.launch.badRemoteDir"));
        var host = TargetValidation.Host(info.Host);
        var target = string.IsNullOrWhiteSpace(info.Username) ? host : TargetValidation.User(info.Username) + "@" + host;
        // Port 3389 again counts as no port and falls back to 22; scp takes the port with capital
        // -P, unlike ssh.
        var port = info.Port > 0 && info.Port != 3389 ? TargetValidation.Port(info.Port, 22) : 22;
        var psi = new ProcessStartInfo(FindOnPath("scp.exe") ?? Path.Combine(Environment.SystemDirectory, "OpenSSH", "scp.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        if (!string.IsNullOrEmpty(info.Password) && Environment.ProcessPath is { } self)
        {
            // "force" makes ssh ask this program for the password even with a console; the pipe
            // name tells the child process where to read it.
            psi.Environment["SSH_ASKPASS"] = self;
            psi.Environment["SSH_ASKPASS_REQUIRE"] = "force";
            psi.Environment["RCM_ASKPASS_PIPE"] = SshPasswordPipe.Start(info.Password);
        }
        psi.ArgumentList.Add("-r");
        psi.ArgumentList.Add("-P"); psi.ArgumentList.Add(port.ToString());
        if (!string.IsNullOrWhiteSpace(info.Settings.SshJumpHost)) { psi.ArgumentList.Add("-J"); psi.ArgumentList.Add(TargetValidation.JumpHosts(info.Settings.SshJumpHost)); }
        // `--` oddziela opcje od plików.
        psi.ArgumentList.Add("--");
        foreach (var f in files) psi.ArgumentList.Add(f);
        // The remote target must come last: scp copies every earlier path into it.
        psi.ArgumentList.Add(target + ":" + rd);
        return psi;
    }

    // Budowa argumentów SSH osobno od Process.Start, żeby można ich sprawdzić kwotowanie bez odpalania ssh.
    internal static ProcessStartInfo SshStartInfo(RdpConnectInfo info, string? windowsTerminal, string sshExe,
                                                  (string Argv0, string Pipe)? askpass = null)
    {
        var host = TargetValidation.Host(info.Host);
        var target = string.IsNullOrWhiteSpace(info.Username) ? host : TargetValidation.User(info.Username) + "@" + host;
        // -- niżej: cel zaczynający się od '-' nie zostanie wzięty za opcję.
        var sshArgs = new List<string>();
        if (!string.IsNullOrWhiteSpace(info.Settings.SshJumpHost)) { sshArgs.Add("-J"); sshArgs.Add(TargetValidation.JumpHosts(info.Settings.SshJumpHost)); }
        sshArgs.Add("-p"); sshArgs.Add((info.Port > 0 && info.Port != 3389 ? TargetValidation.Port(info.Port, 22) : 22).ToString());
        sshArgs.Add("--"); sshArgs.Add(target);

        ProcessStartInfo psi;
        // With askpass, ssh starts without a terminal window, because the password prompt is
        // answered by this program.
        if (askpass is var (askpassExe, askpassPipe))
        {
            psi = new ProcessStartInfo(sshExe) { UseShellExecute = false };
            psi.Environment["SSH_ASKPASS"] = askpassExe;
            psi.Environment["SSH_ASKPASS_REQUIRE"] = "force";
            psi.Environment["RCM_ASKPASS_PIPE"] = askpassPipe;
        }
        else if (windowsTerminal is not null)
        {
            psi = new ProcessStartInfo(windowsTerminal) { UseShellExecute = false };
            psi.ArgumentList.Add("--title");
            psi.ArgumentList.Add("SSH " + target);
            // Windows Terminal runs every argument after the title as the command line of the new
            // tab.
            psi.ArgumentList.Add(sshExe);
        }
        else
        {
            psi = new ProcessStartInfo(sshExe) { UseShellExecute = false };
        }
        foreach (var arg in sshArgs) psi.ArgumentList.Add(arg);
        return psi;
    }

    private static string? FirstExisting(params string?[] paths) =>
        paths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));

    private static string? FindOnPath(string exe)
    {
        // Execution aliases in WindowsApps, such as wt.exe, are checked before PATH because they
        // often are not on it.
        var links = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", exe);
        if (File.Exists(links)) return links;
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Entries are used in PATH order, and the first existing file wins.
        return path.Split(';').Select(dir => Path.Combine(dir.Trim(), exe)).FirstOrDefault(File.Exists);
    }

    /// <summary>Gdy PasswordToClipboard jest true, hasło nie zostało wpisane do programu — użytkownik musi je wkleić sam.</summary>
    public sealed record LaunchResult(Process? Process, string Message, bool PasswordToClipboard);
}
