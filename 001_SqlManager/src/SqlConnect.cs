using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Serwer nie odpowiedział w czasie limitu połączenia.</summary>
public sealed class SqlConnectTimeoutException(string server, int seconds)
    : TimeoutException($"Serwer {server} nie odpowiedział w ciągu {seconds} s.");

/// <summary>Otwieranie połączenia z twardym limitem czasu i czytelny opis błędu połączenia.</summary>
public static class SqlConnect
{
    public static async Task OpenAsync(SqlConnection conn, int timeoutSeconds, CancellationToken cancel = default)
    {
        int seconds = timeoutSeconds > 0 ? timeoutSeconds : 15;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // A few seconds beyond the driver's own timeout, for name resolution and the TLS handshake.
        timeout.CancelAfter(TimeSpan.FromSeconds(seconds + 5));
        try { await conn.OpenAsync(timeout.Token); }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new SqlConnectTimeoutException(conn.DataSource, seconds);
        }
    }

    public static string Describe(Exception ex, string server)
    {
        if (ex is SqlConnectTimeoutException)
            return ex.Message + Environment.NewLine + "Sprawdź nazwę serwera, port i zaporę sieciową.";
        if (ex is SqlException sql)
        {
            var hint = sql.Number switch
            {
                18456 => "Nieprawidłowy login lub hasło.",
                4060 => "Baza danych nie istnieje albo brak do niej dostępu.",
                53 or 2 or -1 => $"Nie można odnaleźć serwera {server} lub jest on niedostępny.",
                -2 => "Przekroczono limit czasu połączenia.",
                _ => null
            };
            if (hint != null) return hint + Environment.NewLine + Environment.NewLine + sql.Message;
        }
        return ex.Message;
    }
}
