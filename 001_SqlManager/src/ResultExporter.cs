using System.Data;
using System.IO;
using System.Text;
using Microsoft.Data.SqlClient;

namespace SqlManager;

/// <summary>
/// Eksport wyniku zapytania prosto do pliku, bez siatki: CSV (plik na każdy wynik, wiersze zapisywane
/// w miarę odczytu) albo Excel (arkusz na każdy wynik, do limitu wierszy arkusza).
/// </summary>
public static class ResultExporter
{
    public static ExportResult Export(SqlConnection conn, string sql, ExportOptions options, int timeout,
        IProgress<long>? progress, CancellationToken token)
    {
        using var cmd = new SqlCommand(sql, conn) { CommandTimeout = timeout };
        using var cancel = token.Register(() => { try { cmd.Cancel(); } catch (InvalidOperationException) { } });
        using var reader = cmd.ExecuteReader();
        return Export(reader, options, progress, token);
    }

    /// <summary>Wszystkie wyniki czytnika do pliku (plików) wg opcji.</summary>
    public static ExportResult Export(IDataReader reader, ExportOptions options, IProgress<long>? progress, CancellationToken token)
    {
        var files = new List<string>();
        var sheets = new List<XlsxSheet>();
        long rows = 0;
        int sets = 0;
        bool truncated = false;
        do
        {
            if (reader.FieldCount == 0) continue;
            sets++;
            var headers = Enumerable.Range(0, reader.FieldCount)
                .Select(i => reader.GetName(i) is { Length: > 0 } n ? n : $"Kolumna{i + 1}").ToList();
            if (options.Format == ExportFormat.Csv)
            {
                var path = sets == 1 ? options.Path : Path.Combine(Path.GetDirectoryName(options.Path) ?? "",
                    Path.GetFileNameWithoutExtension(options.Path) + "_" + sets + Path.GetExtension(options.Path));
                rows += WriteCsv(reader, headers, path, options, progress, rows, token);
                files.Add(path);
            }
            else
            {
                var data = new List<object[]>();
                while (!token.IsCancellationRequested && reader.Read())
                {
                    if (data.Count >= XlsxWriter.MaxRows) { truncated = true; continue; }
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    if (!options.XlDates)
                        for (int i = 0; i < values.Length; i++)
                            if (values[i] is DateTime or DateTimeOffset) values[i] = SqlValueConverter.Format(values[i]);
                    data.Add(values);
                    if (++rows % 10_000 == 0) progress?.Report(rows);
                }
                sheets.Add(new XlsxSheet("Wynik " + sets, headers, data, options.Header));
            }
        } while (!token.IsCancellationRequested && reader.NextResult());
        if (sheets.Count > 0)
        {
            XlsxWriter.Write(options.Path, sheets);
            files.Add(options.Path);
        }
        progress?.Report(rows);
        return new ExportResult(sets, rows, files, truncated);
    }

    private static long WriteCsv(IDataReader reader, List<string> headers, string path, ExportOptions o,
        IProgress<long>? progress, long before, CancellationToken token)
    {
        using var w = new StreamWriter(path, false, new UTF8Encoding(o.CsvBom));
        if (o.Header) w.WriteLine(string.Join(o.CsvSeparator, headers.Select(h => Csv(h, o.CsvSeparator))));
        var values = new object[reader.FieldCount];
        long count = 0;
        while (!token.IsCancellationRequested && reader.Read())
        {
            reader.GetValues(values);
            w.WriteLine(string.Join(o.CsvSeparator, values.Select(v => Csv(SqlValueConverter.Format(v), o.CsvSeparator))));
            if (++count % 10_000 == 0) progress?.Report(before + count);
        }
        return count;
    }

    /// <summary>Pole CSV: w cudzysłowie, gdy zawiera separator, cudzysłów albo znak nowej linii.</summary>
    public static string Csv(string value, char separator)
        => value.IndexOfAny([separator, '"', '\r', '\n']) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
}
