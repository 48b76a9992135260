using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;

namespace RDPConnManager.Network;

/// <summary>
/// Installs and removes the network service (run elevated, from the program's own executable).
/// Results are exit codes: 0 on success.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class NetInstaller
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Registers this executable as the service, places Wintun beside it, admits
    /// <paramref name="user"/> (a SID) to the pipe, and starts the service.
    /// </summary>
    public static int Install(string? user)
    {
        try
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("ProcessPath");
            var directory = Path.GetDirectoryName(exe)!;
            Stop();
            // A supplied copy beside the executable is kept; the service checks its hash on load.
            var dll = Path.Combine(directory, Wintun.Library);
            if (!File.Exists(dll))
            {
                File.WriteAllBytes(dll, Wintun.EmbeddedDll());
                File.WriteAllBytes(Path.Combine(directory, "wintun-LICENSE.txt"), Wintun.EmbeddedLicense());
            }
            if (user is not null)
            {
                var sid = new SecurityIdentifier(user).Value;
                System.IO.Directory.CreateDirectory(NetConfig.Directory);
                var config = NetConfig.Load();
                if (!config.Users.Contains(sid))
                {
                    config.Users.Add(sid);
                    config.Save();
                }
            }
            var binPath = $"\"{exe}\" network-service";
            var code = Exists()
                ? Sc("config", NetServiceHost.Name, "binPath=", binPath, "start=", "auto")
                : Sc("create", NetServiceHost.Name, "binPath=", binPath, "start=", "auto",
                    "DisplayName=", "RDPConnManager Network");
            if (code != 0) return code;
            using var service = new ServiceController(NetServiceHost.Name);
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, Wait);
            NetLog.Write("Zainstalowano usługę " + NetService.Version);
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                       or ArgumentException or Win32Exception or System.ServiceProcess.TimeoutException
                                       or PlatformNotSupportedException)
        {
            NetLog.Write("Instalacja: " + ex.Message);
            return 1;
        }
    }

    /// <summary>Stops and deletes the service; the configuration stays.</summary>
    public static int Uninstall()
    {
        try
        {
            if (!Exists()) return 0;
            Stop();
            return Sc("delete", NetServiceHost.Name);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception
                                       or System.ServiceProcess.TimeoutException or PlatformNotSupportedException)
        {
            // The exit code is the whole report; the caller runs this elevated and shows its own message.
            return 1;
        }
    }

    private static bool Exists() =>
        ServiceController.GetServices().Any(s => s.ServiceName == NetServiceHost.Name);

    private static void Stop()
    {
        if (!Exists()) return;
        using var service = new ServiceController(NetServiceHost.Name);
        if (service.Status == ServiceControllerStatus.Stopped) return;
        service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, Wait);
    }

    /// <summary>Runs sc.exe; its exit code is the result.</summary>
    private static int Sc(params string[] arguments)
    {
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"))
        {
            CreateNoWindow = true,
            UseShellExecute = false
        };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("sc.exe");
        process.WaitForExit();
        return process.ExitCode;
    }
}
