using ClosedXML.Excel;

namespace RDPConnManager.Wpf.ViewModels.Reports;

/// <summary>
/// The report workbooks: sheets of typed columns and rows of values, written with ClosedXML.
/// </summary>
public sealed class XlsxWriter
{
    public enum Format { Text, Integer, Number2, Money, Duration, DateTime }

    public sealed class Sheet(string name)
    {
        public string Name { get; } = name;
        public List<(string Header, double Width, Format Format)> Columns { get; } = [];
        public List<object?[]> Rows { get; } = [];
        /// <summary>Indexes into <see cref="Rows"/> written in bold (totals).</summary>
        public HashSet<int> BoldRows { get; } = [];

        public Sheet Column(string header, double width, Format format = Format.Text)
        {
            Columns.Add((header, width, format));
            return this;
        }
    }

    private readonly List<Sheet> _sheets = [];

    public Sheet AddSheet(string name)
    {
        var sheet = new Sheet(name);
        _sheets.Add(sheet);
        return sheet;
    }

    public void Save(string path)
    {
        using var book = new XLWorkbook();
        foreach (var sheet in _sheets)
        {
            // Sheet names are at most 31 characters in the file format.
            var ws = book.Worksheets.Add(sheet.Name.Length > 31 ? sheet.Name[..31] : sheet.Name);
            for (var c = 0; c < sheet.Columns.Count; c++)
            {
                var (header, width, format) = sheet.Columns[c];
                ws.Cell(1, c + 1).Value = header;
                ws.Column(c + 1).Width = width;
                ws.Column(c + 1).Style.NumberFormat.Format = format switch
                {
                    Format.Integer => "0",
                    Format.Number2 => "0.00",
                    Format.Money => "#,##0.00",
                    Format.Duration => "[h]:mm",
                    Format.DateTime => "yyyy-mm-dd hh:mm",
                    _ => "@",
                };
            }
            ws.Row(1).Style.Font.Bold = true;
            for (var r = 0; r < sheet.Rows.Count; r++)
                for (var c = 0; c < sheet.Rows[r].Length; c++)
                    ws.Cell(r + 2, c + 1).Value = sheet.Rows[r][c] switch
                    {
                        null => Blank.Value,
                        string s => s,
                        TimeSpan t => t.TotalDays,
                        DateTime d => d,
                        bool b => b,
                        IConvertible n => n.ToDouble(System.Globalization.CultureInfo.InvariantCulture),
                        var o => o.ToString(),
                    };
            foreach (var r in sheet.BoldRows) ws.Row(r + 2).Style.Font.Bold = true;
            ws.SheetView.FreezeRows(1);
        }
        book.SaveAs(path);
    }
}
