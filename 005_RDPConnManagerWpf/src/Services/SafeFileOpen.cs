using System.Diagnostics;
using System.IO;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Files from the server opened or saved on this machine: each carries the mark of the web (so
/// Windows and Office treat it as downloaded), and types that run code are never opened directly.
/// Temporary copies live in one folder that the first instance clears at start.
/// </summary>
public static class SafeFileOpen
{
    private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "RDPConnManager");

    private static readonly HashSet<string> Unsafe = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".msi", ".msp",
        ".scr", ".pif", ".lnk", ".url", ".hta", ".cpl", ".reg", ".jar", ".dll", ".appref-ms", ".application", ".rdp",
    };

    /// <summary>A path for a temporary copy of <paramref name="fileName"/> in a fresh folder under <paramref name="folder"/>.</summary>
    public static string TempCopyPath(string folder, string fileName)
    {
        var dir = Path.Combine(TempRoot, folder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, Path.GetFileName(fileName));
    }

    /// <summary>Writes the data and marks the file as downloaded.</summary>
    public static void WriteMarked(string path, byte[] data)
    {
        File.WriteAllBytes(path, data);
        Mark(path);
    }

    /// <summary>Marks and opens the file with its program; false (not opened) for a type that runs code.</summary>
    public static bool OpenMarked(string path)
    {
        if (Unsafe.Contains(Path.GetExtension(path)))
        {
            return false;
        }

        Mark(path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        return true;
    }

    /// <summary>Removes temporary copies older than a day; files still open are left.</summary>
    public static void CleanUp()
    {
        if (!Directory.Exists(TempRoot))
        {
            return;
        }

        foreach (var dir in Directory.EnumerateDirectories(TempRoot).SelectMany(Directory.EnumerateDirectories).ToList())
        {
            try
            {
                if (Directory.GetCreationTimeUtc(dir) < DateTime.UtcNow.AddDays(-1))
                {
                    Directory.Delete(dir, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    // The Zone.Identifier stream; zone 3 is the Internet.
    private static void Mark(string path)
    {
        try
        {
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // File systems without alternate streams (FAT, network shares) cannot carry the mark.
        }
    }
}
