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
            // CsvBom is off so the first line reads exactly "Name;When" with no byte-order mark in
            // front.
            var result = ResultExporter.Export(set.CreateDataReader(), new ExportOptions { Format = ExportFormat.Csv, Path = path, CsvBom = false },
                null, CancellationToken.None);

            Assert.Equal((2, 3L), (result.ResultSets, result.Rows));
            // Each result set gets its own file. The first keeps the given path and later ones get
            // _2, _3 before the extension.
            Assert.Equal([path, Path.Combine(dir.FullName, "out_2.csv")], result.Files);
            // Fields are separated by semicolons. A field containing the separator or a quote is
            // quoted, with inner quotes doubled. A midnight DateTime is written as yyyy-MM-dd, and
            // DBNull becomes an empty field.
            Assert.Equal(["Name;When", "\"x;y \"\"q\"\"\";2024-01-02", "plain;"], File.ReadAllLines(path));
            Assert.Equal(["N", "7"], File.ReadAllLines(result.Files[1]));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void XlsxWithoutHeaderStartsWithTheFirstDataRow()
    {
        var table = new DataTable("a");
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("N", typeof(int));
        table.Rows.Add("first", 1);
        table.Rows.Add("second", 2);

        var dir = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(dir.FullName, "out.xlsx");
            // With Header false no header row is written, so data starts at row 1 and the last
            // used row is 2.
            ResultExporter.Export(table.CreateDataReader(), new ExportOptions { Format = ExportFormat.Xlsx, Path = path, Header = false },
                null, CancellationToken.None);

            using var wb = new ClosedXML.Excel.XLWorkbook(path);
            var ws = wb.Worksheet(1);
            // The int column is stored as a number, so it reads back as a double.
            Assert.Equal(("first", 1.0), (ws.Cell(1, 1).GetString(), ws.Cell(1, 2).GetDouble()));
            Assert.Equal("second", ws.Cell(2, 1).GetString());
            Assert.Equal(2, ws.LastRowUsed()!.RowNumber());
        }
        finally { dir.Delete(true); }
    }
}
