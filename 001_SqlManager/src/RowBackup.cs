/*
 * Holds the metadata of one row backup as JSON-serialisable properties, plus JsonIgnore display
 * properties derived from them for showing the entry; the stored size text comes from
 * BackupStore.FormatSize.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SqlManager;

/// <summary>Kopia usuniętego/zmienionego wiersza.</summary>
public sealed class RowBackup
{
    public string Id { get; set; } = "";
    public DateTime Time { get; set; }
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public string Table { get; set; } = "";
    public string Profile { get; set; } = "";
    public int Line { get; set; }
    public string Statement { get; set; } = "";
    public string Sql { get; set; } = "";
    public int Rows { get; set; }
    /// <summary>Czy kopia jest pełna.</summary>
    public bool Complete { get; set; }
    /// <summary>Rozmiar wpisu na dysku (bajty).</summary>
    public long Bytes { get; set; }

    [JsonIgnore]
    public string TimeText => Time.ToString("yyyy-MM-dd HH:mm:ss");
    /// <summary>
    /// Falls back to Server when Profile is empty or whitespace.
    /// </summary>
    [JsonIgnore]
    public string ProfileText => string.IsNullOrWhiteSpace(Profile) ? Server : Profile;
    [JsonIgnore]
    public string CompleteText => Complete ? "tak" : "NIE (częściowa)";
    [JsonIgnore]
    public string SizeText => BackupStore.FormatSize(Bytes);
    [JsonIgnore]
    public string SqlPreview
    {
        get
        {
            // A null separator splits on any whitespace and RemoveEmptyEntries drops runs, so
            // "SELECT\n  *\tFROM t" becomes "SELECT * FROM t".
            var one = string.Join(" ", Sql.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
            // Previews longer than 300 characters are cut to 300 plus an ellipsis.
            return one.Length > 300 ? one[..300] + "…" : one;
        }
    }
}
