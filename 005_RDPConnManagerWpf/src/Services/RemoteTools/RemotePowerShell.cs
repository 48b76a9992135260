using System.Text.Json;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.RemoteTools;

/// <summary>Błąd zgłoszony przez skrypt PowerShell na komputerze zdalnym.</summary>
public sealed class RemoteScriptException(string message) : Exception(message);

/// <summary>
/// Uruchamia skrypt PowerShell na komputerze zdalnym przez WinRM i odbiera wynik.
/// </summary>
public static class RemotePowerShell
{
    /// <summary>Budżet długości linii poleceń.</summary>
    public const int MaxCommandLine = 8000;

    /// <summary>
    /// Uruchamia skrypt i zwraca jego wynik odczytany ze stdout.
    /// </summary>
    public static async Task<string> InvokeJsonAsync(WinRmEndpoint endpoint, string script, TimeSpan timeout, CancellationToken cancel)
    {
        // The timeout and cancel token go to the WinRM call; parsing happens only after the whole
        // output has arrived.
        var result = await WinRmClient.RunAsync(endpoint, CommandLine(script), timeout, cancel);
        return ParseOutput(result);
    }

    /// <summary>Linia polecenia uruchamiająca skrypt.</summary>
    public static string CommandLine(string script)
        => RDPConnManager.Models.PowerShellRemoting.CommandLine(script);

    internal static string Compress(string script)
        => RDPConnManager.Models.PowerShellRemoting.Compress(script);

    internal static string Bootstrap(string compressed)
        => RDPConnManager.Models.PowerShellRemoting.Bootstrap(compressed);

    /// <summary>Rozkłada odpowiedź; przy błędzie skryptu rzuca <see cref="RemoteScriptException"/>.</summary>
    public static string ParseOutput(WinRmResult result)
    {
        try
        {
            // Exit code, stdout and stderr are judged together here, so a caller only needs the
            // stdout string or a caught exception.
            return RDPConnManager.Models.PowerShellRemoting.ParseOutput(result.StdOut, result.StdErr, result.ExitCode);
        }
        catch (RDPConnManager.Models.PowerShellScriptException ex)
        {
            // Only the message is kept, so callers see one exception type from this layer; the
            // inner stack is dropped.
            throw new RemoteScriptException(ex.Message);
        }
    }

    /// <summary>Czyści treść stderr.</summary>
    internal static string CleanStdErr(string stderr)
        => RDPConnManager.Models.PowerShellRemoting.CleanStdErr(stderr);

    /// <summary>Cytuje wartość do bezpiecznego wstawienia w skrypt.</summary>
    public static string Quote(string value) => RDPConnManager.Models.PowerShellRemoting.Quote(value);
}
