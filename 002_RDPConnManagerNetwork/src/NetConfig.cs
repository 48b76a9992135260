using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace RDPConnManager.Network
{
    /// <summary>
    /// Konfiguracja usługi, trzymana w ProgramData.
    /// Zawiera listę kont (SID) uprawnionych do podłączania się do potoku.
    /// </summary>
    public sealed class NetConfig
    {
        /// <summary>Dodatkowo uprawnione konta; SYSTEM i administratorzy są dodawani na stałe.</summary>
        public List<string> Users { get; set; } = new();

        /// <summary>
        /// Shared by every install, so the configured account list is machine-wide and not per
        /// user.
        /// </summary>
        public static string Directory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "RDPConnManager Network");

        public static string FilePath => Path.Combine(Directory, "config.json");

        /// <summary>
        /// Never throws for a missing, unreadable or malformed file; each of those yields an empty
        /// list, leaving only SYSTEM and administrators on the pipe.
        /// </summary>
        public static NetConfig Load()
        {
            try
            {
                // A file holding the JSON literal null deserializes to null, which also falls back
                // to an empty configuration.
                return File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<NetConfig>(File.ReadAllText(FilePath), NetPipe.Json) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return new();
            }
        }

        /// <summary>
        /// The directory is not created here, so saving fails if it does not exist yet.
        /// </summary>
        public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, NetPipe.Json));
    }
}
