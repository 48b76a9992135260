using System.IO;

namespace SqlManager;

/// <summary>Dziennik błędów i ostrzeżeń programu (bledy.log w folderze danych; dołączany do zgłoszeń błędów).</summary>
public static class AppLog
{
    private static readonly object Lock = new();

    public static string FilePath => Path.Combine(ConnectionStore.Folder, "bledy.log");

    public static void Warn(string text) => Write("UWAGA", text);

    internal static void Write(string level, string text)
    {
        try
        {
            lock (Lock)
            {
                Directory.CreateDirectory(ConnectionStore.Folder);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {text}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
