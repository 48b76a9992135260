/*
 * Keeps copies of DataTable rows on disk and can load them back later. Each backup is a pair of
 * files named by its Id in Folder: a gzip-compressed JSON rows file and an indented JSON metadata
 * file. Save writes the rows file through a temporary file and writes the metadata last. List
 * finds backups only through their metadata files, so a backup appears only once both files exist.
 * LoadRows rebuilds a DataTable from the type codes written beside each column name, while Delete
 * and Cleanup remove file pairs and raise Changed afterwards. RestoreTableInfo is a separate
 * description of a target table's columns and keys.
 */
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SqlManager;

/// <summary>Kopie wierszy zapisywane na dysku - pozwalają odtworzyć usunięte wiersze.</summary>
public static class BackupStore
{
    /// <summary>Limit liczby wierszy w jednej kopii.</summary>
    public const int MaxRowsPerBackup = 100_000;

    /// <summary>Maksymalny łączny rozmiar kopii na dysku.</summary>
    public const long DefaultMaxBytes = 1024L * 1024 * 1024;

    /// <summary>Wiek, po którym kopie są usuwane.</summary>
    public static readonly TimeSpan DefaultMaxAge = TimeSpan.FromDays(30);

    /// <summary>
    /// Backups live in a subfolder of the connection store's folder, and every path below is built
    /// from this folder, an Id and one of the two suffixes.
    /// </summary>
    public static string Folder => Path.Combine(ConnectionStore.Folder, "backups");

    /// <summary>
    /// An Id plus this suffix names the metadata file; List finds backups by this suffix and cuts
    /// it off to get the Id back.
    /// </summary>
    private const string MetaSuffix = ".meta.json";
    /// <summary>
    /// An Id plus this suffix names the gzip rows file; Cleanup also matches it, and the same name
    /// with ".tmp" added, to find rows files whose metadata is missing.
    /// </summary>
    private const string DataSuffix = ".rows.json.gz";
    // Wersja formatu pliku wierszy.
    private const int FormatVersion = 1;

    /// <summary>
    /// Guards creating, listing and deleting backup files in Save, List, Delete and Cleanup;
    /// LoadRows reads without it.
    /// </summary>
    private static readonly object Lock = new();
    private static readonly JsonSerializerOptions MetaJson = new() { WriteIndented = true };

    /// <summary>Zgłaszane po zmianie zbioru kopii.</summary>
    public static event Action? Changed;

    /// <summary>Zapisuje kopię do pliku i zwraca kompletne metadane.
    /// Najpierw zapisywany jest plik wierszy, metadane na końcu.</summary>
    public static RowBackup Save(RowBackup meta, DataTable rows)
    {
        // A caller may preset Time; otherwise the current local time is used, and it also forms
        // the start of the Id.
        if (meta.Time == default)
            meta.Time = DateTime.Now;
        meta.Rows = rows.Rows.Count;

        lock (Lock)
        {
            Directory.CreateDirectory(Folder);
            // The Id is the timestamp in the form yyyyMMdd-HHmmss-fff followed by the first 8 hex
            // digits of a new Guid. Two saves in the same millisecond still get different names,
            // and the ordinal order of Ids follows time.
            meta.Id = $"{meta.Time:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..8]}";
            var data = DataPath(meta.Id);
            var file = MetaPath(meta.Id);
            // Rows go to a .tmp file first and are renamed only after the gzip stream has been
            // closed, so a rows file gets its final name only once it is fully written.
            var tmp = data + ".tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
                    WriteRows(gz, rows);
                File.Move(tmp, data, overwrite: true);
                // Bytes covers both files: the rows file length plus the UTF-8 size of the
                // metadata JSON, measured by serializing once before the final write.
                meta.Bytes = new FileInfo(data).Length;
                var skorupa = JsonSerializer.Serialize(meta, MetaJson);
                meta.Bytes += Encoding.UTF8.GetByteCount(skorupa);
                // Metadata is written last; because List only looks for metadata files, the backup
                // does not appear until this write succeeds.
                File.WriteAllText(file, JsonSerializer.Serialize(meta, MetaJson), Encoding.UTF8);
            }
            catch
            {
                // niekompletne pliki kopii nie mogą zostać na dysku
                TryDelete(tmp);
                TryDelete(data);
                TryDelete(file);
                throw;
            }
        }
        // Raised outside the lock, so handlers do not run while the lock is held.
        Changed?.Invoke();
        return meta;
    }

    /// <summary>Lista kopii, najnowsze najpierw. Kopie zepsute pomijane milcząco.</summary>
    public static List<RowBackup> List()
    {
        var result = new List<RowBackup>();
        lock (Lock)
        {
            if (!Directory.Exists(Folder)) return result;
            foreach (var file in Directory.EnumerateFiles(Folder, "*" + MetaSuffix))
            {
                try
                {
                    var backup = JsonSerializer.Deserialize<RowBackup>(File.ReadAllText(file, Encoding.UTF8));
                    if (backup == null) continue;
                    // The Id always comes from the file name and overrides any Id stored in the
                    // JSON, so it matches the paths built by MetaPath and DataPath.
                    backup.Id = Path.GetFileName(file)[..^MetaSuffix.Length];
                    result.Add(backup);
                }
                catch
                {
                    // kopia w połowie zapisana albo uszkodzona - pomijamy
                }
            }
        }
        // Newest Time first; for equal times the Id, which starts with the same timestamp, breaks
        // the tie in descending ordinal order.
        return result.OrderByDescending(b => b.Time).ThenByDescending(b => b.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>Wczytuje wiersze kopii z pliku. Nieznany rodzaj kolumny wczytywany jest jako tekst.</summary>
    public static DataTable LoadRows(RowBackup backup)
    {
        // Only the Id of the backup is used here; the rows file is located from it and the
        // metadata is not read again.
        var file = DataPath(backup.Id);
        if (!File.Exists(file))
            throw new FileNotFoundException("Nie znaleziono pliku danych kopii.", file);

        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        using var ms = new MemoryStream();   // odczyt to cały plik naraz, więc i bufor jest cały
        gz.CopyTo(ms);
        return ReadRows(ms.ToArray());
    }

    /// <summary>Usuwa kopię z rejestru i z dysku.</summary>
    public static void Delete(RowBackup backup)
    {
        lock (Lock)
        {
            // Metadata goes first: once it is gone, List stops showing the backup. A rows file
            // left behind by a failed delete becomes an orphan, which Cleanup removes once its
            // last write is more than an hour old.
            TryDelete(MetaPath(backup.Id));
            TryDelete(DataPath(backup.Id));
        }
        Changed?.Invoke();
    }

    /// <summary>Usuwa kopie starsze niż <paramref name="maxAge"/> oraz nadmiarowe
    /// (od najstarszej), gdy łączny rozmiar przekracza <paramref name="maxBytes"/>.</summary>
    public static void Cleanup(TimeSpan maxAge, long maxBytes)
    {
        bool changed = false;
        try
        {
            // kopia bez zapisanego rozmiaru liczy się z rozmiaru plików na dysku
            long Rozmiar(RowBackup b) => b.Bytes > 0 ? b.Bytes : FileSize(DataPath(b.Id)) + FileSize(MetaPath(b.Id));

            // List takes the lock itself and returns the newest backups first. Cleanup relies on
            // that order, because the running total grows from the newest backup backwards.
            var backups = List();
            var cutoff = DateTime.Now - maxAge;
            long total = 0;
            lock (Lock)
            {
                foreach (var backup in backups)
                {
                    var size = Rozmiar(backup);
                    total += size;
                    // Once the running total passes maxBytes, that backup and every older one are
                    // deleted, because the sizes of deleted backups stay in the total. Example
                    // with maxBytes 100 and sizes 40, 50, 30, 10, newest first: the totals are 40,
                    // 90, 120 and 130, so the last two are deleted. Age is checked separately, so
                    // an old backup is removed even when the size limit is not reached.
                    if (backup.Time < cutoff || total > maxBytes)
                    {
                        TryDelete(MetaPath(backup.Id));
                        TryDelete(DataPath(backup.Id));
                        changed = true;
                    }
                }

                // pliki danych (i ".tmp") bez metadanych, starsze niż godzina, są sprzątane
                if (Directory.Exists(Folder))
                    foreach (var file in Directory.EnumerateFiles(Folder))
                    {
                        var name = Path.GetFileName(file);
                        // Recovers the Id from a rows file name, or from a leftover temporary name
                        // by cutting 4 more characters (".tmp"); any other file gives null and is
                        // left alone.
                        var id = name.EndsWith(DataSuffix, StringComparison.OrdinalIgnoreCase)
                            ? name[..^DataSuffix.Length]
                            : name.EndsWith(DataSuffix + ".tmp", StringComparison.OrdinalIgnoreCase)
                                ? name[..^(DataSuffix.Length + 4)] : null;
                        if (id != null && !File.Exists(MetaPath(id)) && File.GetLastWriteTime(file) < DateTime.Now.AddHours(-1))
                        {
                            TryDelete(file);
                            changed = true;
                        }
                    }
            }
        }
        catch
        {
            // porządkowanie jest poboczne
        }
        // Changed is still raised when a later step threw, as long as something had been deleted
        // before that.
        if (changed) Changed?.Invoke();
    }

    /// <summary>Łączny rozmiar kopii na dysku.</summary>
    public static long TotalBytes() => List().Sum(b => b.Bytes);

    /// <summary>
    /// Picks the unit by thresholds of 1 KiB, 1 MiB and DefaultMaxBytes (1 GiB), dividing by 1024
    /// at each step. For example, 1536 gives 1.5 KB and 1048576 gives 1 MB, because "0.#" drops a
    /// zero decimal; the decimal separator follows the current culture.
    /// </summary>
    public static string FormatSize(long bytes)
    {
        var p = System.Globalization.CultureInfo.CurrentCulture;
        return bytes < 1024 * 1024 ? (bytes < 1024 ? $"{bytes} B" : (bytes / 1024.0).ToString("0.#", p) + " KB")
             : bytes < DefaultMaxBytes ? (bytes / 1024.0 / 1024.0).ToString("0.#", p) + " MB"
             : (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.##", p) + " GB";
    }

    private static string MetaPath(string id) => Path.Combine(Folder, id + MetaSuffix);
    private static string DataPath(string id) => Path.Combine(Folder, id + DataSuffix);
    /// <summary>
    /// Returns 0 for a missing or unreadable file, so a size estimate never throws.
    /// </summary>
    private static long FileSize(string path)
    {
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Swallows every error, so deleting a missing or locked file does nothing and reports nothing.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    // ------ format pliku wierszy ------
    //
    // JSON skompresowany gzipem: na początku nazwy i rodzaje kolumn, potem
    // każdy wiersz jako tablica wartości w kolejności kolumn.

    private static string TypeCode(Type t)
    {
        // Maps a column's CLR type to the code stored in the file, and TypeOf reverses it for
        // every listed code. Any type not listed becomes "string", and its values are written as
        // invariant text.
        if (t == typeof(int)) return "int";
        if (t == typeof(long)) return "long";
        if (t == typeof(short)) return "short";
        if (t == typeof(byte)) return "byte";
        if (t == typeof(sbyte)) return "sbyte";
        if (t == typeof(ushort)) return "ushort";
        if (t == typeof(uint)) return "uint";
        if (t == typeof(ulong)) return "ulong";
        if (t == typeof(decimal)) return "decimal";
        if (t == typeof(double)) return "double";
        if (t == typeof(float)) return "float";
        if (t == typeof(string)) return "string";
        if (t == typeof(char)) return "char";
        if (t == typeof(DateTime)) return "datetime";
        if (t == typeof(DateTimeOffset)) return "datetimeoffset";
        if (t == typeof(TimeSpan)) return "timespan";
        if (t == typeof(DateOnly)) return "dateonly";
        if (t == typeof(TimeOnly)) return "timeonly";
        if (t == typeof(Guid)) return "guid";
        if (t == typeof(bool)) return "bool";
        if (t == typeof(byte[])) return "bytes";
        // "object" marks an untyped column; WriteRows then stores each value together with its own
        // code.
        if (t == typeof(object)) return "object";
        return "string";
    }

    /// <summary>
    /// Any unrecognized code maps to string, so a column's type never stops the table from being
    /// built.
    /// </summary>
    private static Type TypeOf(string code) => code switch
    {
        "int" => typeof(int),
        "long" => typeof(long),
        "short" => typeof(short),
        "byte" => typeof(byte),
        "sbyte" => typeof(sbyte),
        "ushort" => typeof(ushort),
        "uint" => typeof(uint),
        "ulong" => typeof(ulong),
        "decimal" => typeof(decimal),
        "double" => typeof(double),
        "float" => typeof(float),
        "char" => typeof(char),
        "datetime" => typeof(DateTime),
        "datetimeoffset" => typeof(DateTimeOffset),
        "timespan" => typeof(TimeSpan),
        "dateonly" => typeof(DateOnly),
        "timeonly" => typeof(TimeOnly),
        "guid" => typeof(Guid),
        "bool" => typeof(bool),
        "bytes" => typeof(byte[]),
        "object" => typeof(object),
        _ => typeof(string),
    };

    private static void WriteRows(Stream stream, DataTable table)
    {
        using var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        var cols = table.Columns.Cast<DataColumn>().ToArray();
        // Codes are computed once per column and reused for every row.
        var codes = cols.Select(c => TypeCode(c.DataType)).ToArray();
        w.WriteStartObject();
        w.WriteNumber("version", FormatVersion);
        w.WriteStartArray("columns");
        for (int i = 0; i < cols.Length; i++)
        {
            w.WriteStartObject();
            // The Caption is stored as the column name and ReadRows restores it as the Caption, so
            // a loaded table saved again writes the same names even where duplicates were renamed.
            w.WriteString("name", cols[i].Caption);
            w.WriteString("type", codes[i]);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteStartArray("rows");
        foreach (DataRow row in table.Rows)
        {
            // Deleted rows are skipped, because reading their current values would throw.
            if (row.RowState == DataRowState.Deleted) continue;
            w.WriteStartArray();
            for (int i = 0; i < cols.Length; i++)
            {
                var v = row[i];
                if (codes[i] == "object" && v != null && v is not DBNull)
                {
                    // kolumna bez typu zachowuje rodzaj każdej wartości z osobna
                    var code = TypeCode(v.GetType());
                    // Each such value becomes a two-element array [code, value], which ReadValue
                    // recognizes in object columns; for example, a boxed int 7 is written as
                    // ["int",7].
                    w.WriteStartArray();
                    w.WriteStringValue(code);
                    WriteValue(w, v, code);
                    w.WriteEndArray();
                }
                else
                    WriteValue(w, v, codes[i]);
            }
            w.WriteEndArray();
            // Flushing whenever more than 64 KB is buffered pushes data on into the gzip stream,
            // so the writer's buffer stays bounded on large tables.
            if (w.BytesPending > 64 * 1024)
                w.Flush();
        }
        w.WriteEndArray();
        w.WriteEndObject();
        // Writes out anything still buffered before the caller closes the gzip stream.
        w.Flush();
    }

    /// <summary>Jedna wartość zapisywana według rodzaju kolumny. "string" i wszystko,
    /// co w tym rodzaju się nie mieści (wartość spoza zakresu, inny typ),
    /// idzie jako tekst z <c>ToText()</c>.</summary>
    private static void WriteValue(Utf8JsonWriter w, object? v, string code)
    {
        // Null and DBNull both become JSON null, which ReadValue turns back into DBNull.
        if (v == null || v is DBNull) { w.WriteNullValue(); return; }
        try
        {
            // Integer codes go through Convert, so any convertible value is accepted. A value that
            // does not fit, such as 5000000000 in an int column, throws OverflowException, and the
            // catch below writes it as the text "5000000000".
            switch (code)
            {
                // liczby całkowite jako liczby JSON, pozostałe jako tekst w InvariantCulture
                case "int": w.WriteNumberValue(Convert.ToInt32(v, CultureInfo.InvariantCulture)); break;
                case "long": w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                case "short": w.WriteNumberValue(Convert.ToInt16(v, CultureInfo.InvariantCulture)); break;
                case "byte": w.WriteNumberValue(Convert.ToByte(v, CultureInfo.InvariantCulture)); break;
                case "sbyte": w.WriteNumberValue(Convert.ToSByte(v, CultureInfo.InvariantCulture)); break;
                case "ushort": w.WriteNumberValue(Convert.ToUInt16(v, CultureInfo.InvariantCulture)); break;
                case "uint": w.WriteNumberValue(Convert.ToUInt32(v, CultureInfo.InvariantCulture)); break;
                case "ulong": w.WriteNumberValue(Convert.ToUInt64(v, CultureInfo.InvariantCulture)); break;
                // These are direct unboxing casts: a value of any other type throws
                // InvalidCastException and is also written as text.
                case "decimal": w.WriteStringValue(((decimal)v).ToString(CultureInfo.InvariantCulture)); break;
                // "R" keeps enough digits for the value to parse back to the same number, and the
                // text form also carries NaN and infinities, which have no JSON number form.
                case "double": w.WriteStringValue(((double)v).ToString("R", CultureInfo.InvariantCulture)); break;
                case "float": w.WriteStringValue(((float)v).ToString("R", CultureInfo.InvariantCulture)); break;
                case "char": WriteString(w, v.ToString() ?? ""); break;
                // "o" keeps full precision together with the Kind or offset, and ReadValue parses
                // it back with ParseExact and the same format.
                case "datetime": w.WriteStringValue(((DateTime)v).ToString("o", CultureInfo.InvariantCulture)); break;
                case "datetimeoffset": w.WriteStringValue(((DateTimeOffset)v).ToString("o", CultureInfo.InvariantCulture)); break;
                // TimeSpan and TimeOnly are stored as tick counts in a string and read back with
                // long.Parse.
                case "timespan": w.WriteStringValue(((TimeSpan)v).Ticks.ToString(CultureInfo.InvariantCulture)); break;
                case "dateonly": w.WriteStringValue(((DateOnly)v).ToString("O", CultureInfo.InvariantCulture)); break;
                case "timeonly": w.WriteStringValue(((TimeOnly)v).Ticks.ToString(CultureInfo.InvariantCulture)); break;
                case "guid": w.WriteStringValue(((Guid)v).ToString("D")); break;
                case "bool": w.WriteBooleanValue((bool)v); break;
                // Stored as base64 and read back with GetBytesFromBase64.
                case "bytes": w.WriteBase64StringValue((byte[])v); break;
                // Reached for "string" and for "object" values that have no recognized code.
                default: WriteString(w, ToText(v)); break;
            }
        }
        catch (Exception) when (code != "string")
        {
            // wartość niepasująca do rodzaju kolumny (inny typ albo spoza zakresu) idzie jako tekst
            WriteString(w, ToText(v));
        }
    }

    /// <summary>Pisze napis; gdy zawiera niesparowany surogat, którego nie da się
    /// zapisać w UTF-8, napis idzie jako bajty UTF-16 w base64 pod kluczem "u16".</summary>
    private static void WriteString(Utf8JsonWriter w, string s)
    {
        bool parowaty = true;
        for (int i = 0; i < s.Length; i++)
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
            else if (char.IsSurrogate(s[i])) { parowaty = false; break; }
        if (parowaty) { w.WriteStringValue(s); return; }
        w.WriteStartObject();
        // The bytes are the chars in machine byte order, and ReadString reverses this with the
        // matching MemoryMarshal.Cast, so the exact char sequence is restored, lone surrogate
        // included.
        w.WriteBase64String("u16", System.Runtime.InteropServices.MemoryMarshal.AsBytes(s.AsSpan()));
        w.WriteEndObject();
    }

    /// <summary>
    /// Reverses WriteString: a {"u16": ...} object is rebuilt from its UTF-16 bytes, a JSON string
    /// is read normally, and any other element, such as a number, yields its raw JSON text.
    /// </summary>
    private static string ReadString(JsonElement e)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("u16", out var b)
            ? new string(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, char>(b.GetBytesFromBase64()))
            : (e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText());

    /// <summary>
    /// IFormattable values use the invariant culture, so numbers and dates come out the same on any
    /// machine; other values fall back to ToString, and a null result becomes an empty string.
    /// </summary>
    private static string ToText(object v) => (v as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? v.ToString() ?? "";

    private static DataTable ReadRows(byte[] json)
    {
        // MaxDepth 16 leaves room for the deepest nesting the writer produces: root, rows array,
        // row array, [code, value] pair and u16 object.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        var root = doc.RootElement;
        // An invariant Locale makes string comparison and sorting in the loaded table independent
        // of the current culture.
        var table = new DataTable("Kopia") { Locale = CultureInfo.InvariantCulture };
        var codes = new List<string>();
        foreach (var col in root.GetProperty("columns").EnumerateArray())
        {
            var name = col.GetProperty("name").GetString() ?? "";
            var code = col.GetProperty("type").GetString() ?? "string";
            // powtórzone nazwy dostają sufiksy, inaczej dodanie kolumny rzuciłoby wyjątek
            var unique = name;
            // For example, columns "A", "A", "A" become "A", "A_2", "A_3", while each Caption
            // keeps the original name.
            for (int n = 2; table.Columns.Contains(unique); n++) unique = $"{name}_{n}";
            table.Columns.Add(new DataColumn(unique, TypeOf(code)) { Caption = name });
            codes.Add(code);
        }
        // BeginLoadData suspends notifications, index maintenance and constraints while rows are
        // added, and EndLoadData turns them back on.
        table.BeginLoadData();
        var buf = new object?[codes.Count];   // bufor wspólny dla wszystkich wierszy
        foreach (var row in root.GetProperty("rows").EnumerateArray())
        {
            int i = 0;
            foreach (var v in row.EnumerateArray())
            {
                // Values beyond the column count are ignored.
                if (i >= codes.Count) break;
                buf[i] = ReadValue(v, codes[i]);
                i++;
            }
            while (i < codes.Count) buf[i++] = DBNull.Value;   // wiersz krótszy od listy kolumn
            // Rows.Add copies the array into a new row, so refilling buf for the next row does not
            // change rows already added.
            table.Rows.Add(buf);
        }
        table.EndLoadData();
        // AcceptChanges leaves every loaded row Unchanged instead of Added.
        table.AcceptChanges();
        return table;
    }

    private static object? ReadValue(JsonElement e, string code)
    {
        // A JSON null becomes DBNull whatever the column type.
        if (e.ValueKind == JsonValueKind.Null) return DBNull.Value;
        var ic = CultureInfo.InvariantCulture;
        switch (code)
        {
            // Integer codes expect a JSON number within the type's range, which is how WriteValue
            // writes them.
            case "int": return e.GetInt32();
            case "long": return e.GetInt64();
            case "short": return e.GetInt16();
            case "byte": return e.GetByte();
            case "sbyte": return e.GetSByte();
            case "ushort": return e.GetUInt16();
            case "uint": return e.GetUInt32();
            case "ulong": return e.GetUInt64();
            // Decimal text is parsed with the invariant culture, and an exponent is allowed.
            case "decimal": return decimal.Parse(e.GetString()!, NumberStyles.Number | NumberStyles.AllowExponent, ic);
            case "double": return double.Parse(e.GetString()!, NumberStyles.Float, ic);
            case "float": return float.Parse(e.GetString()!, NumberStyles.Float, ic);
            // A char comes back as the first char of the text, or '\0' when the text is empty.
            case "char": var s = ReadString(e); return s is { Length: > 0 } ? s[0] : '\0';
            // RoundtripKind restores the Utc, Local or Unspecified kind that "o" wrote.
            case "datetime": return DateTime.ParseExact(e.GetString()!, "o", ic, DateTimeStyles.RoundtripKind);
            case "datetimeoffset": return DateTimeOffset.ParseExact(e.GetString()!, "o", ic);
            case "timespan": return new TimeSpan(long.Parse(e.GetString()!, ic));
            case "dateonly": return DateOnly.ParseExact(e.GetString()!, "O", ic);
            case "timeonly": return new TimeOnly(long.Parse(e.GetString()!, ic));
            case "guid": return Guid.Parse(e.GetString()!);
            case "bool": return e.GetBoolean();
            case "bytes": return e.GetBytesFromBase64();
            // kolumna bez typu: para [rodzaj, wartość], inaczej tekst
            case "object":
                // The inner code falls back to "string" when it is null; for example, ["int",7]
                // gives a boxed int 7.
                if (e.ValueKind == JsonValueKind.Array && e.GetArrayLength() == 2)
                    return ReadValue(e[1], e[0].GetString() ?? "string");
                return ReadString(e);
            default: return ReadString(e);
        }
    }
}

/// <summary>Opis tabeli docelowej przy przywracaniu wierszy z kopii:
/// kolumny, klucze, triggery i klucze obce.</summary>
public sealed class RestoreTableInfo
{
    /// <summary>Czy tabela istnieje w bazie.</summary>
    public bool Exists { get; init; }

    /// <summary>
    /// Matches a column by name ignoring case and returns the first match, or null if there is
    /// none.
    /// </summary>
    public Column? Find(string name) => Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public sealed class Column
    {
        public bool IsIdentity { get; init; }
        public bool IsComputed { get; init; }
        public bool IsRowVersion { get; init; }
        public bool IsGenerated { get; init; }
        public bool IsMax { get; init; }
        /// <summary>
        /// A column can take values unless it is computed, a rowversion or generated; identity
        /// columns still count as writable.
        /// </summary>
        public bool Writable => !IsComputed && !IsRowVersion && !IsGenerated;
        public string Name { get; init; } = "";
        /// <summary>Pełny typ kolumny z dopiskami, np. varchar(30), decimal(18, 2).</summary>
        public string Type { get; init; } = "";
    }

    /// <summary>
    /// Columns and KeyColumns start as empty lists when an initializer does not set them.
    /// </summary>
    public List<Column> Columns { get; init; } = [];
    public List<string> KeyColumns { get; init; } = [];
    /// <summary>Skąd wzięły się kolumny klucza.</summary>
    public string KeySource { get; init; }

    /// <summary>Liczba włączonych triggerów w tabeli.</summary>
    public int EnabledTriggers { get; init; }

    /// <summary>Liczba kluczy obcych związanych z tabelą.</summary>
    public int ForeignKeys { get; init; }
}
