using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Zapisane połączenie z serwerem SQL: serwer, baza, logowanie (0 = Windows, 1 = SQL), środowisko
/// i hasło szyfrowane DPAPI dla bieżącego użytkownika Windows.
/// </summary>
public sealed class ConnectionProfile
{
    public string Name { get; set; } = "";
    public string Server { get; set; } = "";
    public string? Database { get; set; }
    public int Auth { get; set; }
    public string Login { get; set; } = "";
    public string? EncryptedPassword { get; set; }
    public bool SavePassword { get; set; }
    public bool TrustCert { get; set; } = true;
    public int ConnectTimeout { get; set; } = 15;
    public bool AutoConnect { get; set; }
    public bool AllDatabases { get; set; }
    public DateTime? LastUsed { get; set; }
    public ConnectionEnv Env { get; set; }
    public string? Description { get; set; }
    /// <summary>Klucz serwera dla historii wersji obiektów, gdy różni się od adresu serwera.</summary>
    public string? VersionServer { get; set; }

    [JsonIgnore] public bool IsProduction => Env == ConnectionEnv.Production;
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Server : Name;

    public string? GetPassword()
    {
        if (EncryptedPassword is null) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(EncryptedPassword), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException) { return null; }
    }

    /// <summary>Zapisuje hasło zaszyfrowane DPAPI; null lub puste usuwa zapisane hasło.</summary>
    public void SetPassword(string? password)
        => EncryptedPassword = string.IsNullOrEmpty(password) ? null
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    public string BuildConnectionString(string? password, string? database = null)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = Server,
            IntegratedSecurity = Auth == DbAuth.Integrated,
            TrustServerCertificate = TrustCert,
            ConnectTimeout = ConnectTimeout > 0 ? ConnectTimeout : 15,
            ApplicationName = AppInfo.Name,
        };
        if (!string.IsNullOrEmpty(database ?? Database)) b.InitialCatalog = database ?? Database;
        if (Auth != DbAuth.Integrated)
        {
            b.UserID = Login;
            b.Password = password ?? "";
        }
        return b.ConnectionString;
    }

    public ConnectionProfile Clone() => (ConnectionProfile)MemberwiseClone();

    public override string ToString() => DisplayName;
}
