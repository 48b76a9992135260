using System.Globalization;
using System.IO;
using System.Text;
using RDPConnManager.Data;

namespace RDPConnManager;

/// <summary>
/// The program's error log beside its configuration: one entry per error, with time, version, the
/// place it happened and the exception. <see cref="ReadSince"/> reads entries back for the server report.
/// </summary>
public static class ErrorLog
{
    private const string Header = "### ";
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(AppConfig.ConfigDirectory, "errors.log");

    /// <summary>One logged error.</summary>
    public sealed record Entry(DateTime At, string Version, string Where, string Text);

    /// <summary>Appends an entry; <paramref name="source"/> tags the call site. Never throws.</summary>
    public static void Write(string where, Exception ex, string? source = null)
    {
        var place = source is null ? where : $"{where} [{source}]";
        var text = new StringBuilder()
            .Append(Header).Append(DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture))
            .Append(" | ").Append(Versions.CurrentText).Append(" | ").AppendLine(place.Replace('\n', ' '))
            .AppendLine(ex.ToString())
            .ToString();
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, text);
            }
        }
        catch (Exception io) when (io is IOException or UnauthorizedAccessException)
        {
            // The log is the last resort; a failure to write it is not reported anywhere.
        }
    }

    /// <summary>The entries written after <paramref name="since"/>, oldest first.</summary>
    public static IEnumerable<Entry> ReadSince(DateTime since)
    {
        string[] lines;
        lock (Gate)
        {
            lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : [];
        }

        Entry? current = null;
        var body = new StringBuilder();
        foreach (var line in lines.Append(Header))
        {
            if (!line.StartsWith(Header, StringComparison.Ordinal))
            {
                body.AppendLine(line);
                continue;
            }

            if (current is not null && current.At > since)
            {
                yield return current with { Text = body.ToString().TrimEnd() };
            }

            body.Clear();
            var parts = line[Header.Length..].Split(" | ", 3);
            current = parts.Length == 3 && DateTime.TryParseExact(parts[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
                ? new Entry(at, parts[1], parts[2], "")
                : null;
        }
    }
}
