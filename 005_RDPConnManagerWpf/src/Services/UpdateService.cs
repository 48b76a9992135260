using System.Diagnostics;
using System.IO;
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Views.Common;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Client updates offered by the server: checked at start (before login), when the server is too new
/// for this client, and from the main window. Installers are kept in the updates folder, the one of
/// the version before this kept for a rollback.
/// </summary>
public static class UpdateService
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(5);

    public static string Folder => Path.Combine(AppConfig.ConfigDirectory, "updates");

    /// <summary>True once the start-up check ran, so the main window only schedules later checks.</summary>
    public static bool CheckedAtStart { get; private set; }

    /// <summary>Asks a server store for an update before login; true when one is being installed.</summary>
    public static bool CheckAtStart(AppConfig config)
    {
        if (config.DatabaseType != DatabaseType.Api || !Uri.TryCreate(config.ApiUrl, UriKind.Absolute, out _))
        {
            return false;
        }

        CheckedAtStart = true;
        var api = new ApiConnectionStore(config.ApiUrl);
        return api.GetPublicUpdate(StartTimeout) is { } update && Install(null, api, update);
    }

    /// <summary>The server refused this client as too old: installs the update it offers; false when there is none or it was declined.</summary>
    public static bool UpdateBecauseTooOld(Window? owner, ApiConnectionStore api, VersionMismatchException mismatch)
    {
        if (api.GetPublicUpdate(StartTimeout) is { } update)
        {
            return Install(owner, api, update);
        }

        Dialogs.Warning(owner, mismatch.Message);
        return false;
    }

    /// <summary>Asks, downloads with progress and starts the installer; true when it runs and this process should exit.</summary>
    public static bool Install(Window? owner, ApiConnectionStore api, ClientUpdateInfo update)
    {
        if (!Dialogs.Ask(owner, L.F("ui.update.question", ("version", update.Version), ("current", Versions.CurrentText)), L.T("ui.update.title")))
        {
            return false;
        }

        Directory.CreateDirectory(Folder);
        var target = InstallerPath(update.Version);
        var progress = new UpdateProgressWindow(api, update, target) { Owner = Dialogs.Owner(owner) };
        if (progress.ShowDialog() != true || progress.Error is not null)
        {
            if (progress.Error is { } error)
            {
                Dialogs.Error(owner, L.T("ui.update.failed"), error);
            }

            return false;
        }

        return Run(target);
    }

    /// <summary>Removes installers of versions other than this one and, when <paramref name="keepPrevious"/>, the newest older one.</summary>
    public static void CleanupOld(bool keepPrevious)
    {
        var previous = keepPrevious ? PreviousInstaller() : null;
        foreach (var (path, version) in Installers())
        {
            if (version == Versions.Current || path == previous)
            {
                continue;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>The kept installer of the newest version before this one, for a rollback.</summary>
    public static string? PreviousInstaller() => Installers()
        .Where(i => i.Version < Versions.Current && i.Version >= Versions.MinRollbackVersion)
        .OrderByDescending(i => i.Version)
        .Select(i => i.Path)
        .FirstOrDefault();

    /// <summary>Starts an installer; false when it could not be started.</summary>
    public static bool Run(string installer)
    {
        try
        {
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            ErrorLog.Write("UpdateService.Run", ex);
            return false;
        }
    }

    private static string InstallerPath(string version) => Path.Combine(Folder, $"RDPConnManager-{version}.exe");

    private static IEnumerable<(string Path, Version Version)> Installers() =>
        !Directory.Exists(Folder) ? [] :
        Directory.EnumerateFiles(Folder, "RDPConnManager-*.exe")
            .Select(path => (path, Versions.Parse(Path.GetFileNameWithoutExtension(path)["RDPConnManager-".Length..])));
}
