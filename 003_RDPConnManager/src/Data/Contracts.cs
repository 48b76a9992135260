using System.Collections.Concurrent;
using System.Text.Json;
using RDPConnManager.Models;

namespace RDPConnManager.Data;

/// <summary>
/// System follows the OS setting rather than fixing a theme.
/// </summary>
public enum AppTheme { System, Light, Dark }

/// <summary>The kinds of store the app's data can live in.</summary>
public enum DatabaseType { Sqlite, SqlServer, Api }
// --- Encryption (TDE)

/// <summary>
/// What can encrypt and decrypt one artifact on its way to or from disk.
/// </summary>
public interface IRecordingCipher
{
    /// <summary>Binding data keeps one hive's blob from opening under another.</summary>
    byte[] Encrypt(byte[] plain, string context);

    /// <exception cref="System.Security.Cryptography.CryptographicException">data cannot be decrypted with this key.</exception>
    byte[] Decrypt(byte[] data, string context);
}

// --- API-mode user favorites

public enum FavoritesPullResult { NoChange, Changed, NeedsPush, Unsupported, Failed }

/// <summary>
/// An account's personal connection list, independent of which database hive is open. Both implementations
/// exist: the API hive has it because the server holds it, and the SQLite/SQL Server hives can hold the same
/// list because their "account" is itself a row that just never signs in through HTTP.
/// </summary>
public interface IFavoritesRemote
{
    AccountFavorites GetMyFavorites();
    /// <summary>
    /// Returns the stored list as saved, which callers should adopt over their own copy.
    /// </summary>
    AccountFavorites SaveMyFavorites(AccountFavorites favorites);
}
