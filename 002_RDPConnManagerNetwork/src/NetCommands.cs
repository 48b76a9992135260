using System;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;

namespace RDPConnManager.Network
{
    /// <summary>
    /// Polecenia usługi z wiersza poleceń: network-service, network-install,
    /// network-uninstall (wynik jako kod wyjścia).
    /// </summary>
    public static class NetCommands
    {
        /// <summary>True, gdy argument był poleceniem usługi; <paramref name="exitCode"/> jego wynik.</summary>
        public static bool TryRun(string[] args, out int exitCode)
        {
            // Non-service arguments leave exit code 0 and return false so the caller handles them
            // itself.
            exitCode = 0;
            if (args.Length == 0) return false;
            // The command name is matched case-insensitively, but the --user flag is matched
            // exactly.
            switch (args[0].ToLowerInvariant())
            {
                case "network-service":
                    ServiceBase.Run(new NetServiceHost());
                    return true;
                case "network-install":
                    // Takes the argument after --user; a missing flag or a trailing --user passes
                    // null.
                    var user = args.SkipWhile(a => a != "--user").Skip(1).FirstOrDefault();
                    exitCode = NetInstaller.Install(user);
                    return true;
                case "network-uninstall":
                    exitCode = NetInstaller.Uninstall();
                    return true;
                default:
                    return false;
            }
        }
    }
}
