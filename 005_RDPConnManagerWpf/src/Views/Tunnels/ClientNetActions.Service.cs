using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Network;

namespace RDPConnManager.Wpf.Views.Tunnels;

internal static partial class ClientNetActions
{
    /// <summary>ERROR_CANCELLED: the user declined the elevation prompt.</summary>
    private const int ElevationDeclined = 1223;

    /// <summary>
    /// Installs or updates the client network service: this program starts again elevated with
    /// <c>network-install --user &lt;SID&gt;</c> (the service lets that account use its pipe), and
    /// exit code 0 means it is in place. The service is then checked again.
    /// </summary>
    public static async Task<bool> InstallServiceAsync(Window owner, ClientNetManager manager)
    {
        var title = L.T("tunnels.clientNet.window.title");
        var start = new ProcessStartInfo(Environment.ProcessPath!, $"network-install --user {WindowsIdentity.GetCurrent().User?.Value}")
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        Process? process;
        try
        {
            process = Process.Start(start);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ElevationDeclined)
        {
            return false;
        }
        if (process is null) return false;
        using (process)
        {
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                Dialogs.Error(owner, L.F("tunnels.clientNet.serviceRefused", ("error", process.ExitCode)), title);
                return false;
            }
        }
        try
        {
            await manager.EnsureServiceAsync();
            Changed?.Invoke();
            return true;
        }
        catch (InvalidOperationException ex)
        {
            Dialogs.Error(owner, ex.Message, title);
            return false;
        }
    }
}
