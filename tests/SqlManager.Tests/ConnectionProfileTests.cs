using System.Security.Cryptography;
using Microsoft.Data.SqlClient;

namespace SqlManager.Tests;

public class ConnectionProfileTests
{
    [Fact]
    public void ConnectionStringCarriesLoginDatabaseAndTimeout()
    {
        var sql = new ConnectionProfile { Server = "db01", Database = "ERP", Auth = DbAuth.Sql, Login = "anna", TrustCert = false, ConnectTimeout = 7 };
        // The second argument overrides the profile database: "Other" wins over "ERP".
        var b = new SqlConnectionStringBuilder(sql.BuildConnectionString("secret", "Other"));
        Assert.Equal(("db01", "Other", "anna", "secret", false, false, 7), (b.DataSource, b.InitialCatalog, b.UserID, b.Password, b.IntegratedSecurity, b.TrustServerCertificate, b.ConnectTimeout));

        // The default auth is Windows. Integrated security is on and the stored login is not sent.
        var windows = new ConnectionProfile { Server = "db01", Database = "ERP", Login = "ignored" };
        var w = new SqlConnectionStringBuilder(windows.BuildConnectionString(null));
        Assert.Equal(("ERP", true, ""), (w.InitialCatalog, w.IntegratedSecurity, w.UserID));
    }

    [Fact]
    public void ExportedFileImportsWithItsPasswordAndRefusesAnotherOrATamperedFile()
    {
        var path = Path.GetTempFileName();
        try
        {
            ConnectionTransfer.Export(path, [
                new ConnectionProfile { Name = "Prod", Server = "db01", Env = ConnectionEnv.Production, Auth = DbAuth.Sql, Login = "anna" },
                new ConnectionProfile { Name = "Dev", Server = "db02", AllDatabases = true },
            ], "pass-1", includePasswords: false);

            var back = ConnectionTransfer.Import(path, "pass-1");
            Assert.Equal(["Prod", "Dev"], back.Select(p => p.Name));
            Assert.True(back[0].IsProduction);
            Assert.Equal(("anna", DbAuth.Sql), (back[0].Login, back[0].Auth));
            Assert.True(back[1].AllDatabases);
            // With includePasswords false, no password travels in the file.
            Assert.Null(back[0].EncryptedPassword);

            // A wrong password must fail as a cryptographic error.
            Assert.ThrowsAny<CryptographicException>(() => ConnectionTransfer.Import(path, "pass-2"));
            var bytes = File.ReadAllBytes(path);
            // Flipping one bit of the last byte must be detected, not decrypted into garbage.
            bytes[^1] ^= 1;
            File.WriteAllBytes(path, bytes);
            Assert.ThrowsAny<CryptographicException>(() => ConnectionTransfer.Import(path, "pass-1"));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ImportRefusesAFileOfAnotherKind()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "not an export");
            // Content that is not an export fails the format check before any decryption is tried.
            Assert.Throws<InvalidDataException>(() => ConnectionTransfer.Import(path, "x"));
        }
        finally { File.Delete(path); }
    }
}
