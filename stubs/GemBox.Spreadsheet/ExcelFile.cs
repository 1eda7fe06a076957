// Stand-in for GemBox.Spreadsheet's workbook side (SpreadsheetInfo, ExcelFile, the worksheet collection,
// ExcelWorksheet, rows, columns): only what FenraTor calls, written from its callers, handing the work to
// ClosedXML. Indexes are 0-based as the callers use them. .xlsx/.xlsm load and save through ClosedXML;
// .csv loads every field as text into one sheet and saves the active sheet's formatted values (plain
// RFC 4180 quoting; the separator of a loaded file is the one of , ; or tab its first line uses most).
// Old binary .xls loads through ExcelDataReader (its sheets' values, no formatting) into the same workbook.
// SetLicense does nothing: no licence check here.
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using ExcelDataReader;

namespace GemBox.Spreadsheet
{
    /// <summary>
    /// Each wrapper holds only a ClosedXML object, or a sheet plus a 0-based index to which it adds
    /// one when it reaches into ClosedXML, so reads and writes go straight to the workbook that
    /// ExcelFile owns; only WorksheetPanes holds a copy of values.
    /// </summary>
    public static class SpreadsheetInfo
    {
        public static void SetLicense(string serialKey) { }
    }

    public sealed class ExcelFile
    {
        internal readonly XLWorkbook Book;

        public ExcelFile() : this(new XLWorkbook()) { }

        private ExcelFile(XLWorkbook book)
        {
            Book = book;
            Worksheets = new ExcelWorksheetCollection(this);
        }

        public ExcelWorksheetCollection Worksheets { get; }

        public static ExcelFile Load(string path)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".csv") return LoadCsv(path);
            if (extension == ".xls") return LoadXls(path);
            return new ExcelFile(new XLWorkbook(path));
        }

        public void Save(string path)
        {
            if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase)) SaveCsv(path);
            else Book.SaveAs(path);
        }

        private static ExcelFile LoadXls(string path)
        {
            // ExcelDataReader decodes the workbook's code page through this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using var stream = File.OpenRead(path);
            using var reader = ExcelReaderFactory.CreateBinaryReader(stream);
            var file = new ExcelFile();
            do
            {
                var sheet = file.Book.AddWorksheet(reader.Name);
                for (var row = 1; reader.Read(); row++)
                    for (var column = 0; column < reader.FieldCount; column++)
                        if (reader.GetValue(column) is { } value) sheet.Cell(row, column + 1).Value = XLCellValue.FromObject(value);
            } while (reader.NextResult());

            return file;
        }

        private static ExcelFile LoadCsv(string path)
        {
            var text = File.ReadAllText(path);
            var firstLine = text.Split('\n')[0];
            var separator = new[] { ',', ';', '\t' }.OrderByDescending(x => firstLine.Count(c => c == x)).First();
            var file = new ExcelFile();
            var sheet = file.Book.AddWorksheet(Path.GetFileNameWithoutExtension(path) is { Length: > 0 and <= 31 } name ? name : "Sheet1");
            int row = 1, column = 1, index = 0;
            var field = new StringBuilder();
            bool quoted = false, any = false;
            void Put()
            {
                if (field.Length > 0) sheet.Cell(row, column).Value = field.ToString();
                field.Clear();
                column++;
            }

            while (index < text.Length)
            {
                var c = text[index++];
                if (quoted)
                {
                    if (c != '"') field.Append(c);
                    else if (index < text.Length && text[index] == '"') { field.Append('"'); index++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = any = true;
                else if (c == separator) { Put(); any = true; }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && index < text.Length && text[index] == '\n') index++;
                    if (any || field.Length > 0) Put();
                    row++;
                    column = 1;
                    any = false;
                }
                else { field.Append(c); any = true; }
            }

            if (any || field.Length > 0) Put();
            return file;
        }

        private void SaveCsv(string path)
        {
            var sheet = Worksheets.ActiveWorksheet;
            var builder = new StringBuilder();
            int columns = sheet.CalculateMaxUsedColumns();
            for (var row = 0; row < sheet.Rows.Count; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    if (column > 0) builder.Append(',');
                    var value = sheet.Cells[row, column].GetFormattedValue() ?? string.Empty;
                    builder.Append(value.IndexOfAny([',', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"");
                }

                builder.Append("\r\n");
            }

            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(true));
        }
    }

    public sealed class ExcelWorksheetCollection
    {
        private readonly ExcelFile _file;

        internal ExcelWorksheetCollection(ExcelFile file) => _file = file;

        public int Count => _file.Book.Worksheets.Count;

        /// <summary>
        /// Each read wraps the ClosedXML sheet in a new ExcelWorksheet, so two reads of one sheet
        /// give objects that are not reference-equal, unlike GemBox, whose collection hands back
        /// the same object for a sheet; the ActiveWorksheet setter therefore compares the
        /// underlying ClosedXML sheets.
        /// </summary>
        public ExcelWorksheet this[int index] => new(_file.Book.Worksheet(index + 1));

        public ExcelWorksheet Add(string name) => new(_file.Book.AddWorksheet(name));

        /// <summary>The sheet the workbook opens on (the first when none is marked).</summary>
        public ExcelWorksheet ActiveWorksheet
        {
            get
            {
                var sheets = _file.Book.Worksheets;
                var sheet = sheets.FirstOrDefault(x => x.TabActive) ?? sheets.FirstOrDefault();
                return sheet is null ? null : new ExcelWorksheet(sheet);
            }
            set
            {
                foreach (var sheet in _file.Book.Worksheets)
                    sheet.TabActive = sheet.TabSelected = sheet == value.Sheet;
            }
        }
    }

    public sealed class ExcelWorksheet
    {
        internal readonly IXLWorksheet Sheet;

        internal ExcelWorksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
            Cells = new CellRange(sheet, 0, 0, XLHelper.MaxRowNumber - 1, XLHelper.MaxColumnNumber - 1);
            Rows = new ExcelRowCollection(sheet);
            Columns = new ExcelColumnCollection(sheet);
            ViewOptions = new WorksheetViewOptions(sheet);
        }

        public string Name => Sheet.Name;
        public CellRange Cells { get; }
        public ExcelRowCollection Rows { get; }
        public ExcelColumnCollection Columns { get; }
        public WorksheetViewOptions ViewOptions { get; }

        /// <summary>Freezes the panes' rows and columns.</summary>
        public WorksheetPanes Panes
        {
            get => new(Sheet.SheetView.SplitRow, Sheet.SheetView.SplitColumn);
            set => Sheet.SheetView.Freeze(value.FrozenRows, value.FrozenColumns);
        }

        /// <summary>One past the last column holding content (0 for an empty sheet).</summary>
        public int CalculateMaxUsedColumns() => Sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
    }

    public sealed class WorksheetPanes(int frozenRows, int frozenColumns)
    {
        public int FrozenRows { get; } = frozenRows;
        public int FrozenColumns { get; } = frozenColumns;
    }

    public sealed class WorksheetViewOptions
    {
        private readonly IXLWorksheet _sheet;

        internal WorksheetViewOptions(IXLWorksheet sheet) => _sheet = sheet;

        public bool ShowGridLines
        {
            get => _sheet.ShowGridLines;
            set => _sheet.ShowGridLines = value;
        }
    }

    /// <summary>Rows 0 .. the last row holding content.</summary>
    public sealed class ExcelRowCollection : IEnumerable<ExcelRow>
    {
        private readonly IXLWorksheet _sheet;

        internal ExcelRowCollection(IXLWorksheet sheet) => _sheet = sheet;

        public int Count => _sheet.LastRowUsed()?.RowNumber() ?? 0;

        public ExcelRow this[int index] => new(_sheet, index);

        public IEnumerator<ExcelRow> GetEnumerator()
        {
            for (int index = 0, count = Count; index < count; index++) yield return this[index];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ExcelRow
    {
        private readonly IXLWorksheet _sheet;
        private readonly int _index;

        internal ExcelRow(IXLWorksheet sheet, int index)
        {
            _sheet = sheet;
            _index = index;
        }

        private IXLRow Row => _sheet.Row(_index + 1);

        /// <summary>Cells of this row by 0-based column index.</summary>
        public CellRange Cells => new(_sheet, _index, 0, _index, XLHelper.MaxColumnNumber - 1);

        /// <summary>Cells from column 0 to the row's last cell holding content.</summary>
        public IEnumerable<ExcelCell> AllocatedCells
        {
            get
            {
                var last = Row.LastCellUsed()?.Address.ColumnNumber ?? 0;
                for (var column = 0; column < last; column++) yield return new ExcelCell(_sheet.Cell(_index + 1, column + 1));
            }
        }

        /// <summary>Height in twentieths of a point.</summary>
        public int Height
        {
            get => (int)Math.Round(Row.Height * 20);
            set => Row.Height = value / 20d;
        }

        public CellStyle Style => new(Row.Style);
    }

    public sealed class ExcelColumnCollection
    {
        private readonly IXLWorksheet _sheet;

        internal ExcelColumnCollection(IXLWorksheet sheet) => _sheet = sheet;

        public ExcelColumn this[int index] => new(_sheet, index);
    }

    public enum LengthUnit
    {
        ZeroCharacterWidth
    }

    public sealed class ExcelColumn
    {
        private readonly IXLWorksheet _sheet;

        internal ExcelColumn(IXLWorksheet sheet, int index)
        {
            _sheet = sheet;
            Index = index;
        }

        public int Index { get; }

        private IXLColumn Column => _sheet.Column(Index + 1);

        /// <summary>Width in 1/256 of the width of the zero character.</summary>
        public int Width
        {
            get => (int)Math.Round(Column.Width * 256);
            set => Column.Width = value / 256d;
        }

        /// <summary>
        /// The unit argument is ignored and the width is written as given; GemBox converts by unit,
        /// but ZeroCharacterWidth, the one member here, is the unit that ClosedXML's column Width
        /// already takes.
        /// </summary>
        public void SetWidth(double width, LengthUnit unit) => Column.Width = width;

        public CellStyle Style => new(Column.Style);
    }
}
