using System.Globalization;

namespace SqlManager
{
    /// <summary>One worksheet of <see cref="XlsxWriter"/>: sheet name, column headers and data rows;
    /// without <paramref name="Header"/> the headers only give the column count and the data starts at row 1.</summary>
    public sealed record XlsxSheet(string Name, IReadOnlyList<string> Headers, IReadOnlyList<object[]> Rows, bool Header = true);

    /// <summary>Writes Excel workbooks (OpenXML) with native cell types: numbers, dates, time, bit.
    /// The header row is bold and coloured, gets an AutoFilter and is frozen; column widths are fitted.
    /// SQL <c>NULL</c> values become empty cells; dates before 1900 are written as text.
    /// Excel's limit is 1,048,576 rows (header included): further rows are cut off and
    /// their number is returned.</summary>
    public static class XlsxWriter
    {
        /// <summary>Maximum number of data rows (without the header).</summary>
        public const int MaxRows = 1048575;
        private const int MaxCellText = 32_767;   // limit Excel/OpenXML

        /// <summary>Returns the number of rows that were cut off. Writes one sheet per entry.</summary>
        public static long Write(string path, params IReadOnlyList<XlsxSheet> sheets)
        {
            long trimmed = 0;
            using var wb = new ClosedXML.Excel.XLWorkbook();
            wb.Properties.Author = Environment.UserName;
            wb.Properties.Comments = AppInfo.NameWithVersion;
            // Names are resolved for all sheets up front so that names[si] lines up with
            // sheets[si].
            var names = UniqueSheetNames(sheets.Select(s => s.Name));
            for (int si = 0; si < sheets.Count; si++)
            {
                var sh = sheets[si];
                var ws = wb.Worksheets.Add(names[si]);
                int cols = sh.Headers.Count;
                // Data rows start at row 2, so MaxRows data rows plus the header fill Excel's
                // 1,048,576 rows exactly.
                int rows = Math.Min(sh.Rows.Count, MaxRows);
                trimmed += sh.Rows.Count - rows;

                int first = sh.Header ? 2 : 1;
                if (sh.Header)
                    for (int c = 0; c < cols; c++)
                        ws.Cell(1, c + 1).Value = sh.Headers[c];

                for (int r = 0; r < rows; r++)
                {
                    var v = sh.Rows[r];
                    // Rows shorter than the header leave their remaining cells empty, and values
                    // beyond the header count are dropped.
                    for (int c = 0; c < cols && c < v.Length; c++)
                        SetCell(ws.Cell(r + first, c + 1), v[c]);
                }

                // A sheet with no headers (or no header row) gets no styling, filter or freeze,
                // because ranges of zero columns are skipped.
                if (cols != 0 && sh.Header)
                {
                    var head = ws.Range(1, 1, 1, cols);
                    head.Style.Font.Bold = true;
                    head.Style.Font.FontColor = ClosedXML.Excel.XLColor.White;
                    head.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#1E3A8A");
                    // The filter range covers the header and every written data row. When rows is
                    // 0 it spans only the header row.
                    ws.Range(1, 1, rows + 1, cols).SetAutoFilter();
                    ws.SheetView.FreezeRows(1);
                }
                // Widths are measured over at most the first 500 rows to bound the cost on
                // large sheets, and are kept between 8 and 70.
                if (cols != 0) ws.Columns(1, cols).AdjustToContents(1, Math.Clamp(rows + first - 1, 1, 500), 8, 70);
            }
            wb.SaveAs(path);
            return trimmed;
        }

        /// <summary>Native cell type: <c>null</c> (SQL NULL) - empty, numbers (incl. decimal) -
        /// numbers, date/time - formatted date/time, bit - Boolean. Long, ulong and decimal
        /// values with more than 15 significant digits are written as text.
        /// TimeSpan (SQL TIME) gets an hours format; anything else is written as text.</summary>
        private static void SetCell(ClosedXML.Excel.IXLCell cell, object? v)
        {
            switch (v)
            {
                case null or DBNull:
                    return;
                case bool b:
                    cell.Value = b;                                   // Excel = TRUE/FALSE
                    return;
                case byte or sbyte or short or ushort or int or uint or float or double:
                {
                    // All these types convert exactly to double, so no precision is lost here.
                    double d = Convert.ToDouble(v);
                    if (double.IsNaN(d) || double.IsInfinity(d))       // Excel does not accept NaN/Infinity
                        cell.Value = SqlValueConverter.Format(v);      // written as text
                    else
                        cell.Value = d;
                    return;
                }
                case long or ulong or decimal:
                {
                    // double keeps only 15 significant digits: longer values (e.g. large
                    // DECIMAL/MONEY or BIGINT) would be rounded, so they are written as text.
                    string t = Convert.ToString(v, CultureInfo.InvariantCulture)!;
                    // Counts significant digits only: sign, decimal point, leading and trailing
                    // zeros are dropped. 1234567890123456 has 16 digits and becomes text, while
                    // 1000000000000000000 has 1 and stays a number.
                    bool toBig = t.TrimStart('-').Replace(".", "").TrimStart('0').TrimEnd('0').Length > 15;
                    if (toBig) cell.Value = t;
                    else cell.Value = Convert.ToDouble(v);
                    return;
                }
                case DateTime dt:
                    SetDate(cell, dt);
                    return;
                case DateTimeOffset dto:   // SQL datetimeoffset: local date and time part.
                    SetDate(cell, dto.DateTime);
                    return;
                case TimeSpan ts:          // SQL TIME -> Excel time value.
                    cell.Value = ts;
                    cell.Style.NumberFormat.Format = "[h]:mm:ss";  // hours keep counting past 24
                    return;
                default:
                {
                    string s = SqlValueConverter.Format(v);   // GUID, binary data and other types as text
                    // cut to the Excel limit and remove characters that are invalid in XML
                    // (control characters other than tab and line breaks).
                    cell.Value = RemoveInvalidXmlChars(s.Length > MaxCellText ? s[..MaxCellText] : s);
                    return;
                }
            }
        }

        private static void SetDate(ClosedXML.Excel.IXLCell cell, DateTime dt)
        {
            // Excel dates start in 1900: earlier dates are written as text.
            if (dt.Year < 1900) { cell.Value = SqlValueConverter.Format(dt); return; }
            cell.Value = dt;
            // The time part is shown only when it is not midnight. Values that only carry a date
            // show just the date.
            cell.Style.NumberFormat.Format = dt.TimeOfDay == TimeSpan.Zero
                ? "yyyy-mm-dd" : "yyyy-mm-dd hh:mm:ss";
        }

        /// <summary>
        /// The string is only rebuilt when at least one invalid character is present, otherwise the
        /// original is returned.
        /// </summary>
        private static string RemoveInvalidXmlChars(string s) =>
            s.Any(ch => ch < 0x20 && ch != '\t' && ch != '\n' && ch != '\r')
                ? new string(s.Where(ch => ch >= 0x20 || ch == '\t' || ch == '\n' || ch == '\r').ToArray())
                : s;

        /// <summary>Removes characters Excel forbids in sheet names ([ ] : * ? / \), cuts to 31
        /// characters and adds suffixes for duplicates (case-insensitive, as in Excel).</summary>
        private static List<string> UniqueSheetNames(IEnumerable<string> names)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<string>();
            foreach (var raw in names)
            {
                // Apostrophes and spaces are trimmed from both ends after the forbidden characters
                // are removed.
                string baseName = new string(raw.Where(c => !"[]:*?/\\".Contains(c)).ToArray()).Trim('\'', ' ');
                // A name that is empty after cleaning gets a fixed default, which is still
                // deduplicated below.
                if (baseName.Length == 0) baseName = "Arkusz";
                if (baseName.Length > 31) baseName = baseName[..31];
                string candidate = baseName;
                int i = 2;
                // HashSet.Add returns false for a name already taken (case-insensitive), so the
                // suffix number counts up until a free name is found.
                while (!used.Add(candidate))
                {
                    string suffix = $" ({i})";
                    // Shortens the base so that name plus suffix stays within 31 characters. With
                    // a 31-character base, " (2)" leaves 27 characters of the base.
                    candidate = (baseName.Length + suffix.Length > 31
                        ? baseName[..(31 - suffix.Length)] : baseName) + suffix;
                    i++;
                }
                result.Add(candidate);
            }
            return result;
        }
    }
}
