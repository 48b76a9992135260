using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace SqlManager;

/// <summary>Nowsza wersja znaleziona w folderze automatycznej aktualizacji.</summary>
public sealed record UpdateInfo(Version Version, string Path, string? Changes);

/// <summary>
/// Automatyczna aktualizacja z udostępnionego folderu:
/// 1. W folderze leży <c>SQLens.exe</c> i <c>zmiany.txt</c> (najnowsza wersja na górze).
/// 2. Porównanie po <b>wersji pliku (FileVersionInfo)</b>, nie po dacie.
/// 3. Aktualizacja: kopia nowego exe do folderu tymczasowego → skrypt .cmd: czeka na zakończenie
///    procesu, podmienia plik, uruchamia nowy program, a przy błędzie przywraca starą wersję.
/// </summary>
public static class AutoUpdate
{
    public const string ExeName = "SQLens.exe";
    public const string ChangesName = "zmiany.txt";
    /// <summary>Wersja uruchomionego programu (z AssemblyVersion).</summary>
    public static Version CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    /// <summary>True, gdy program stoi w bin\Debug|Release (lokalna praca uruchomiona z VS).</summary>
    public static bool IsDevelopmentBuild
    {
        get
        {
            var p = Environment.ProcessPath;
            return p != null && (p.Contains("\\bin\\Debug\\", StringComparison.OrdinalIgnoreCase)
                              || p.Contains("\\bin\\Release\\", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Wersja pliku z jego właściwości (a nie wersja asembla wewnątrz).</summary>
    public static Version? FileVersionOf(string path)
    {
        try
        {
            var fvi = FileVersionInfo.GetVersionInfo(path);
            // Version throws on negative components, so the private part is clamped to zero.
            return new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart,
                               Math.Max(0, fvi.FilePrivatePart));
        }
        catch { return null; }
    }

    /// <summary>Sprawdza folder; wywoływane w tle (dysk sieciowy może wisieć). Brak/uszkodzony → null.</summary>
    public static async Task<UpdateInfo?> CheckAsync(string folder, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        // Runs on the pool so a hanging network share cannot block the caller. The token only
        // stops the work before it starts.
        return await Task.Run(() =>
        {
            try
            {
                var exe = Path.Combine(folder, ExeName);
                if (!File.Exists(exe)) return null;
                var v = FileVersionOf(exe);
                // Normalize makes 1.2 equal 1.2.0.0. Without it, 1.2 compares lower, because unset
                // components count as -1. If the assembly has no version, the fallback 0.0 makes
                // any real file version count as newer.
                if (v == null || Normalize(v) <= Normalize(CurrentVersion)) return null;
                string? ch = null;
                var chPath = Path.Combine(folder, ChangesName);
                if (File.Exists(chPath)) ch = File.ReadAllText(chPath, Encoding.UTF8);
                return new UpdateInfo(v, exe, ch);
            }
            catch { return null; }   // sieć/odmowa dostępu — cicho
        }, token);
    }

    /// <summary>Wersja z polami "-1" zamienionymi na 0.</summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>Kopiuje nowy exe do folderu tymczasowego i uruchamia skrypt podmieniający program.</summary>
    public static async Task PrepareAndLaunchAsync(UpdateInfo update)
    {
        var current = Environment.ProcessPath ?? throw new InvalidOperationException("Nie można ustalić ścieżki programu.");
        var work = Path.Combine(Path.GetTempPath(), "SQLens_update");
        Directory.CreateDirectory(work);
        var downloaded = Path.Combine(work, ExeName);
        // Copied locally first, so the script does not depend on the share staying reachable.
        await Task.Run(() => File.Copy(update.Path, downloaded, overwrite: true));
        // skrypt podmienia plik w folderze programu — sprawdzenie prawa zapisu
        var folderOfApp = Path.GetDirectoryName(current)!;
        try
        {
            // Checks write access up front, because the script cannot report failure once this
            // process has exited.
            var probe = Path.Combine(folderOfApp, ".sqlens_update_test");
            File.WriteAllText(probe, "x");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            throw new UnauthorizedAccessException(
                $"Brak uprawnień do zapisu w folderze programu ({folderOfApp}). " +
                $"Skopiuj ręcznie {update.Path} albo uruchom program z innego folderu.", ex);
        }
        var pid = Environment.ProcessId;   // skrypt czeka na zakończenie TEGO procesu

        var script = Path.Combine(work, "aktualizuj.cmd");
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("chcp 65001 >nul");
        sb.AppendLine("set /a n=0");
        sb.AppendLine(":wait");
        sb.AppendLine($"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul || goto copy");
        sb.AppendLine("set /a n+=1");
        // Gives up after 120 one-second waits, about two minutes, and leaves the old exe
        // untouched.
        sb.AppendLine("if %n% geq 120 exit /b 1");      // 2 min i stara nie umarła — anuluj
        sb.AppendLine("timeout /t 1 /nobreak >nul");
        sb.AppendLine("goto wait");
        sb.AppendLine(":copy");
        // The .old copy is what the fail branch restores from.
        sb.AppendLine($"copy /y \"{current}\" \"{current}.old\" >nul");
        sb.AppendLine($"copy /y \"{downloaded}\" \"{current}\" >nul || goto fail");
        sb.AppendLine($"start \"\" \"{current}\"");
        sb.AppendLine("exit /b 0");
        sb.AppendLine(":fail");
        sb.AppendLine($"copy /y \"{current}.old\" \"{current}\" >nul");
        sb.AppendLine($"start \"\" \"{current}\"");      // przywróć starą wersję i uruchom ją
        sb.AppendLine("exit /b 1");
        // No BOM, since cmd would read it as part of the first command. chcp 65001 above makes cmd
        // read non-ASCII paths as UTF-8.
        File.WriteAllText(script, sb.ToString(), new UTF8Encoding(false));

        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WorkingDirectory = work
        });
        // wyjście z procesu robi wywołujący
    }

    /// <summary>Kopiuje bieżący exe i listę zmian do folderu aktualizacji.</summary>
    public static void PublishCurrent(string folder)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Nie można ustalić ścieżki programu.");
        Directory.CreateDirectory(folder);
        var dest = Path.Combine(folder, ExeName);
        if (File.Exists(dest) && FileVersionOf(dest) is { } existing && Normalize(existing) > Normalize(CurrentVersion))
            throw new InvalidOperationException($"W folderze jest już nowsza wersja ({existing}) niż uruchomiona ({CurrentVersion}).");
        // Writes to a temp name and then moves it, so a concurrent check never sees a half-copied
        // exe under the real name.
        var tmp = dest + ".tmp";
        File.Copy(exe, tmp, overwrite: true);
        File.Move(tmp, dest, overwrite: true);
        var sb = new StringBuilder();
        // Only the first ten history entries go into the changes file.
        foreach (var (ver, data, pl) in AppInfo.History.Take(10))
        {
            sb.AppendLine($"{ver} ({data})");
            foreach (var l in pl) sb.AppendLine("  • " + l);
            sb.AppendLine();
        }
        File.WriteAllText(Path.Combine(folder, ChangesName), sb.ToString(), Encoding.UTF8);
    }
}
