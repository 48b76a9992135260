using System.Data;

namespace SqlManager.Tests;

public class ResultExporterTests
{
    [Fact]
    public void EachResultSetGoesToItsOwnCsvWithQuotedFieldsAndIsoDates()
    {
        var set = new DataSet();
        var a = set.Tables.Add("a");
        a.Columns.Add("Name", typeof(string));
        a.Columns.Add("When", typeof(DateTime));
        a.Rows.Add("x;y \"q\"", new DateTime(2024, 1, 2));
        a.Rows.Add("plain", DBNull.Value);
        var b = set.Tables.Add("b");
        b.Columns.Add("N", typeof(int));
        b.Rows.Add(7);

        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, "out.csv");
            var result = ResultExporter.Export(set.CreateDataReader(), new ExportOptions { Format = ExportFormat.Csv, Path = path, CsvBom = false },
                null, CancellationToken.None);

            Assert.Equal((2, 3L), (result.ResultSets, result.Rows));
            Assert.Equal([path, Path.Combine(dir.FullName, "out_2.csv")], result.Files);
            Assert.Equal(["Name;When", "\"x;y \"\"q\"\"\";2024-01-02", "plain;"], File.ReadAllLines(path));
            Assert.Equal(["N", "7"], File.ReadAllLines(result.Files[1]));
        }
        finally { dir.Delete(true); }
    }
}
