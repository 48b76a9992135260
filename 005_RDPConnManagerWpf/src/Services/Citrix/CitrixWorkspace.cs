/*
 * Locates Citrix Workspace's wfica32.exe through registry install folders and then Program Files,
 * falling back to the .ica file association, and launches .ica content with it. Launch writes the
 * text to a uniquely named file in a per-user temp directory whose ACL is reapplied each time, and
 * LaunchFile starts the process. NewIcaPath sweeps .ica files older than DeleteAfter, and
 * LaunchFile schedules deletion of its own file after the same delay. FindWfica and IcaAssociation
 * take their registry and file checks as delegates, so the lookup can run without the real
 * registry.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace RDPConnManager.Wpf.Services.Citrix;

/// <summary>Lokalizacja i uruchamianie Citrix Workspace z pliku .ica.</summary>
public sealed class CitrixWorkspace : ICitrixLauncher
{
    public const string DownloadUrl = "https://www.citrix.com/downloads/workspace-app/";

    /// <summary>
    /// This one value drives both the delayed deletion after a launch and the stale-file sweep.
    /// </summary>
    public static readonly TimeSpan DeleteAfter = TimeSpan.FromSeconds(60);

    /// <summary>Gdzie Workspace zapisuje instalację, w kolejności preferencji.</summary>
    public static readonly (RegistryHive Hive, string Key)[] InstallKeys =
    {
        (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Citrix\ICA Client"),
        (RegistryHive.LocalMachine, @"SOFTWARE\Citrix\ICA Client"),
        (RegistryHive.CurrentUser, @"Software\Citrix\ICA Client"),
    };

    /// <summary>
    /// Czysta część lokalizacji (testowalna): Null gdy Workspace nie jest zainstalowany.
    /// </summary>
    public static string? FindWfica(
        Func<RegistryHive, string, string, string?> readValue,
        Func<string, bool> fileExists,
        IEnumerable<string>? programFiles = null)
    {
        // Keys are tried in array order, and each folder value is trimmed of whitespace and
        // quotes; the first folder that actually contains wfica32.exe wins.
        foreach (var (hive, key) in InstallKeys)
        {
            var folder = readValue(hive, key, "InstallFolder")?.Trim().Trim('"');
            if (string.IsNullOrEmpty(folder)) continue;
            var path = Path.Combine(folder, "wfica32.exe");
            if (fileExists(path)) return path;
        }
        // The default Program Files folders are used only when the caller passes none; empty
        // entries are skipped.
        programFiles ??= new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };
        foreach (var dir in programFiles)
        {
            if (string.IsNullOrEmpty(dir)) continue;
            var path = Path.Combine(dir, "Citrix", "ICA Client", "wfica32.exe");
            if (fileExists(path)) return path;
        }
        return null;
    }

    /// <summary>Polecenie skojarzone z .ica, gdy brak wfica32 (test trybu awaryjnego).</summary>
    public static string? IcaAssociation(Func<RegistryHive, string, string, string?> readValue)
    {
        // Resolves the ProgId registered for .ica, then that ProgId's open command; a blank value
        // at either step gives null.
        var progId = readValue(RegistryHive.ClassesRoot, ".ica", "");
        if (string.IsNullOrWhiteSpace(progId)) return null;
        var command = readValue(RegistryHive.ClassesRoot, $@"{progId.Trim()}\shell\open\command", "");
        return string.IsNullOrWhiteSpace(command) ? null : command.Trim();
    }

    public static string? ReadRegistry(RegistryHive hive, string key, string name)
    {
        try
        {
            // Permission and IO errors return null; other exceptions propagate. A value that is
            // not a string, such as a DWORD, also gives null.
            using var view = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var sub = view.OpenSubKey(key);
            return sub?.GetValue(name) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Queries the registry and disk on every access; the result is not cached.
    /// </summary>
    public string? Wfica => FindWfica(ReadRegistry, File.Exists);
    /// <summary>
    /// Returns the wfica32.exe path, otherwise a description of the .ica association, otherwise
    /// null.
    /// </summary>
    public string? Describe() => Wfica ?? (IcaAssociation(ReadRegistry) is { } assoc ? $"skojarzenie .ica: {assoc}" : null);

    /// <summary>
    /// Prywatny katalog .ica w TEMP: właściciel i pełna kontrola dla bieżącego
    /// użytkownika oraz pełna kontrola dla SYSTEM, bez dziedziczenia ACL.
    /// </summary>
    public static string IcaDirectory()
    {
        var dir = Path.Combine(Path.GetTempPath(), "RDPConnManager", "citrix");
        var sec = new DirectorySecurity();
        // Turning off inheritance and dropping inherited entries leaves only the rules added below
        // on the directory.
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var flags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var user = WindowsIdentity.GetCurrent().User;
        if (user != null)
        {
            sec.SetOwner(user);
            sec.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.FullControl, flags,
                PropagationFlags.None, AccessControlType.Allow));
        }
        sec.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null!), FileSystemRights.FullControl,
            flags, PropagationFlags.None, AccessControlType.Allow));
        var info = new DirectoryInfo(dir);
        // An existing directory has its ACL replaced on every call, not only when it is created.
        if (!info.Exists) info.Create(sec);
        else info.SetAccessControl(sec);
        return dir;
    }

    /// <summary>Usuwa pliki .ica starsze niż DeleteAfter.</summary>
    public static void CleanupStale(string directory)
    {
        // Compares each file's last write time with the current UTC time minus 60 seconds, so
        // files written within the last minute are kept.
        foreach (var file in Directory.EnumerateFiles(directory, "*.ica")
                     .Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow - DeleteAfter))
        {
            TryDelete(file);
        }
    }

    /// <summary>
    /// Ignores IO and access errors so that cleanup never interrupts a launch.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public string NewIcaPath()
    {
        var dir = IcaDirectory();
        CleanupStale(dir);
        // The GUID's "N" format is 32 hex digits without dashes, so concurrent launches do not
        // share a file.
        return Path.Combine(dir, Guid.NewGuid().ToString("N") + ".ica");
    }

    public bool Launch(string icaText, Action<string> log)
    {
        var path = NewIcaPath();
        // The file is written as UTF-8 without a byte-order mark.
        File.WriteAllText(path, icaText, new UTF8Encoding(false));
        return LaunchFile(path, log);
    }

    /// <summary>
    /// Uruchamia gotowy plik .ica przez wfica32.exe albo skojarzenie .ica.
    /// </summary>
    public bool LaunchFile(string path, Action<string> log)
    {
        // The finally block schedules deletion of the path after DeleteAfter in every outcome,
        // even after an immediate delete; exceptions other than Win32Exception still propagate
        // after it runs.
        try
        {
            var wfica = Wfica;
            if (wfica != null)
            {
                log($"Uruchamiam Citrix Workspace: {wfica}");
                // With shell execution off, ArgumentList passes the path as one argument even when
                // it contains spaces; disposing the Process object does not stop the started
                // process.
                using var process = Process.Start(new ProcessStartInfo(wfica)
                {
                    UseShellExecute = false,
                    ArgumentList = { path },
                });
                return true;
            }
            var assoc = IcaAssociation(ReadRegistry);
            if (assoc != null)
            {
                log($"Brak wfica32.exe w rejestrze – otwieram plik przez skojarzenie .ica: {assoc}");
                // The file itself is opened through the shell, so Windows picks the handler from
                // the association.
                using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                return true;
            }
            log("Nie znaleziono Citrix Workspace (wfica32.exe ani skojarzenia .ica)");
            // With no launcher, the file is removed at once instead of waiting for the delayed
            // deletion.
            TryDelete(path);
            return false;
        }
        catch (Win32Exception ex)
        {
            log($"Błąd uruchomienia Citrix Workspace: {ex.Message}");
            TryDelete(path);
            return false;
        }
        finally
        {
            // Plik jest usuwany po DeleteAfter, niezależnie od wyniku uruchomienia.
            _ = Task.Delay(DeleteAfter).ContinueWith(_ => TryDelete(path), TaskScheduler.Default);
        }
    }
}
