using System.IO;
using RDPConnManager.Data;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Counts starts that ended before the main window came up without the program exiting on its own
/// (a crash during start). After repeated ones it offers to reinstall the version used before.
/// </summary>
public static class StartupGuard
{
    private const int FailuresBeforeOffer = 2;

    private static string MarkerPath => Path.Combine(AppConfig.ConfigDirectory, "startup.pending");

    /// <summary>Records this start; returns how many starts before it failed in a row.</summary>
    public static int Begin()
    {
        var failed = 0;
        try
        {
            if (File.Exists(MarkerPath))
            {
                int.TryParse(File.ReadAllText(MarkerPath).Trim(), out failed);
            }

            Directory.CreateDirectory(AppConfig.ConfigDirectory);
            File.WriteAllText(MarkerPath, (failed + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        return failed;
    }

    /// <summary>After repeated failed starts: asks to reinstall the previous version; true when its installer runs.</summary>
    public static bool OfferRollback(int failedStarts)
    {
        if (failedStarts < FailuresBeforeOffer || UpdateService.PreviousInstaller() is not { } installer)
        {
            return false;
        }

        return Dialogs.Ask(null, L.F("ui.startup.rollbackQuestion", ("count", failedStarts), ("version", Versions.CurrentText)),
                   L.T("ui.startup.rollbackTitle"), destructive: true, DialogKind.Warning)
               && UpdateService.Run(installer);
    }

    /// <summary>The main window is up: the start counts as a success.</summary>
    public static void Complete() => Clear();

    /// <summary>The process ends on its own: not a failed start, whatever stage it reached.</summary>
    public static void Exit() => Clear();

    private static void Clear()
    {
        try
        {
            File.Delete(MarkerPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
