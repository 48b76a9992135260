/*
 * Picks the help page for the current interface language and, when that page is not on disk yet,
 * unpacks the manual embedded in the assembly into a folder per version under local application
 * data. ResolveIndex chooses the page, extracts the files and returns the page path or null. Open
 * calls it and hands the path to the shell, warning when no page exists and reporting file and
 * process failures in an error dialog.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.Views.Help;

/// <summary>
/// The instructions, wherever this application is.
/// </summary>
public static class Manual
{
    /// <summary>Writes the instructions the executable was built with under
    /// <c>%LOCALAPPDATA%\RDPConnManager\Instrukcja\&lt;version&gt;</c> and names the page to open.</summary>
    /// <remarks>One folder per version, and files are written only where there is nothing yet.
    /// Reports the page only when it is on disk.</remarks>
    public static string? ResolveIndex()
    {
        var root = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "RDPConnManager", "Instrukcja", Versions.CurrentText);
        var assembly = typeof (Manual).Assembly;
        // Resource names are compared with backslashes turned into slashes, so names in either
        // form match the "Instrukcja/" prefix.
        var pages = assembly.GetManifestResourceNames().Where (n => n.Replace ('\\', '/').StartsWith ("Instrukcja/", StringComparison.Ordinal)).ToList();

        var wanted = new List<string?>();
        // Candidates in order: for "de", this gives de/index.html, then en/index.html, then
        // index.html; for "pl" or no language, en/index.html comes first.
        var language = L.Normalize (L.Language);
        if (language is not null && language != "pl") wanted.Add (language + "/index.html");
        wanted.Add ("en/index.html");
        wanted.Add ("index.html");

        var available = pages.Select (n => n.Replace ('\\', '/')).ToHashSet (StringComparer.Ordinal);
        // With no matching resource the root index.html is still chosen, and the check at the end
        // then yields null.
        var chosen = wanted.FirstOrDefault (c => available.Contains ("Instrukcja/" + c)) ?? "index.html";
        var page = Path.GetFullPath (Path.Combine (root, chosen.Replace ('/', Path.DirectorySeparatorChar)));

        // Extraction runs only while the chosen page is missing, so later calls for the same
        // version touch no other files.
        if (!File.Exists (page))
        {
            foreach (var resource in pages)
            {
                var relative = resource["Instrukcja/".Length..].Replace ('\\', Path.DirectorySeparatorChar).Replace ('/', Path.DirectorySeparatorChar);
                var path = Path.GetFullPath (Path.Combine (root, relative));
                // A resource whose resolved path leaves the version folder is skipped, and files
                // already present are never overwritten.
                if (!path.StartsWith (root, StringComparison.OrdinalIgnoreCase) || File.Exists (path)) continue;

                Directory.CreateDirectory (Path.GetDirectoryName (path)!);
                using var input = assembly.GetManifestResourceStream (resource)!;
                using var output = File.Create (path);
                input.CopyTo (output);
            }
        }

        return File.Exists (page) ? page : null;
    }

    public static void Open(Window? owner)
    {
        try
        {
            var page = ResolveIndex();
            if (page is null)
            {
                Dialogs.Warning (owner, L.T ("help.manual.missing"));
                return;
            }
            // Shell execution opens the HTML file in whatever program handles it; exceptions other
            // than the three caught ones propagate to the caller.
            Process.Start (new ProcessStartInfo (page) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Dialogs.Error (owner, L.T ("help.manual.openFailed"), ex);
        }
    }
}
