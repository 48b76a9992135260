using System.IO;
using System.Windows;
using RDPConnManager.Data;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// An unattended start check: with RCM_SMOKE set the program starts as usual, closes its main window
/// once it has rendered, and exits with 0, or with 1 after an unhandled error. When RCM_SMOKE names a
/// file, the result is written there.
/// </summary>
public static class SmokeRunner
{
    private static string? _setting;
    private static string _store = "";
    private static string? _failure;
    private static bool _rendered;

    public static bool IsActive => _setting is not null;

    public static int ExitCode => _rendered && _failure is null ? 0 : 1;

    public static void Initialize(AppConfig config)
    {
        _setting = Environment.GetEnvironmentVariable("RCM_SMOKE") is { Length: > 0 } value ? value : null;
        _store = config.DatabaseType.ToString();
    }

    public static void Fail(string where, Exception ex) => _failure ??= $"{where}: {ex.Message}";

    public static void MainWindowRendered(Window main)
    {
        if (!IsActive)
        {
            return;
        }

        _rendered = true;
        main.Close();
    }

    /// <summary>Writes the result when RCM_SMOKE is a file path.</summary>
    public static void Finish()
    {
        if (_setting is null || _setting == "1")
        {
            return;
        }

        var result = _failure is not null ? "failed " + _failure : _rendered ? "ok" : "failed: no main window";
        try
        {
            File.WriteAllText(_setting, $"{result} ({_store}, {Versions.CurrentText}){Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
