using System.IO;

namespace RDPConnManager.Wpf.Services.Citrix;

/// <summary>
/// Dziennik logowania do Citrixa (zobacz <see cref="CitrixPortal.ForLog"/>).
/// </summary>
public sealed class CitrixLog
{
    private static readonly object Gate = new();
    private readonly bool _toFile;
    private readonly List<string> _lines;

    public CitrixLog(bool toFile = true)
    {
        _toFile = toFile;
        _lines = new List<string>();
    }

    public event Action<string>? Added;

    public IReadOnlyList<string> Lines => _lines;

    /// <summary>Plik dziennika — obok podstawowego dziennika błędów, ten sam katalog konfiguracji.</summary>
    public static string FilePath
        => Path.Combine(Path.GetDirectoryName(ErrorLog.FilePath)!, "citrix.log");

    public string Text => string.Join(Environment.NewLine, _lines);

    /// <summary>Adds a line stamped with the time; a file log appends it to <see cref="FilePath"/> too.</summary>
    public void Write(string message)
    {
        var line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
        _lines.Add(line);
        Added?.Invoke(line);
        if (!_toFile) return;
        // Several portal windows may write at once; a log that cannot be written is skipped.
        lock (Gate)
        {
            try { File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd ") + line + Environment.NewLine); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
