using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>Otwarte połączenie z bazą (ERP) dla zapytań diagnostycznych.</summary>
public static class CdnConnections
{
    public static SqlConnection Open(string connectionString)
    {
        var conn = new SqlConnection(connectionString);
        try { conn.Open(); }
        catch { conn.Dispose(); throw; }
        return conn;
    }
}
