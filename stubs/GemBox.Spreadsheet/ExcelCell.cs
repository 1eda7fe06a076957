// Stand-in for GemBox.Spreadsheet's cell side (CellRange, ExcelCell, hyperlinks, cell styles, fonts, fills,
// colours): only what FenraTor calls, written from its callers, on ClosedXML's cells, ranges and styles.
// Units are the callers': font size and row height in twentieths of a point, column width in 1/256 characters.
using System.Globalization;
using ClosedXML.Excel;

namespace GemBox.Spreadsheet
{
    public sealed class CellRange
    {
        private readonly IXLWorksheet _sheet;

        internal CellRange(IXLWorksheet sheet, int firstRow, int firstColumn, int lastRow, int lastColumn)
        {
            _sheet = sheet;
            FirstRowIndex = firstRow;
            FirstColumnIndex = firstColumn;
            LastRowIndex = lastRow;
            LastColumnIndex = lastColumn;
        }

        public int FirstRowIndex { get; }
        public int FirstColumnIndex { get; }
        public int LastRowIndex { get; }
        public int LastColumnIndex { get; }

        private IXLRange Range => _sheet.Range(FirstRowIndex + 1, FirstColumnIndex + 1, LastRowIndex + 1, LastColumnIndex + 1);

        /// <summary>The cell at row/column offsets from the range's first cell.</summary>
        public ExcelCell this[int row, int column] => new(_sheet.Cell(FirstRowIndex + row + 1, FirstColumnIndex + column + 1));

        /// <summary>The cell at a column offset in the range's first row.</summary>
        public ExcelCell this[int column] => this[0, column];

        /// <summary>Absolute 0-based sheet positions, both ends included.</summary>
        public CellRange GetSubrangeAbsolute(int firstRow, int firstColumn, int lastRow, int lastColumn) =>
            new(_sheet, firstRow, firstColumn, lastRow, lastColumn);

        public bool Merged
        {
            get => _sheet.MergedRanges.Any(x => x.Contains(Range));
            set
            {
                if (value) Range.Merge();
                else Range.Unmerge();
            }
        }

        /// <summary>Turns on the sheet's auto filter over this range (first row as header).</summary>
        public void Filter() => Range.SetAutoFilter();

        public CellStyle Style => new(Range.Style);
    }

    public enum CellValueType
    {
        Null,
        Int,
        Double,
        String,
        Bool,
        DateTime
    }

    public sealed class ExcelCell
    {
        private readonly IXLCell _cell;

        internal ExcelCell(IXLCell cell) => _cell = cell;

        public ExcelColumn Column => new(_cell.Worksheet, _cell.Address.ColumnNumber - 1);

        /// <summary>null for a blank cell; otherwise string, double, bool, DateTime or TimeSpan. Numbers of
        /// any type are stored as numbers; other values as their text.</summary>
        public object Value
        {
            get
            {
                var value = _cell.Value;
                return value.Type switch
                {
                    XLDataType.Blank => null,
                    XLDataType.Boolean => value.GetBoolean(),
                    XLDataType.Number => value.GetNumber(),
                    XLDataType.DateTime => value.GetDateTime(),
                    XLDataType.TimeSpan => value.GetTimeSpan(),
                    _ => value.ToString(CultureInfo.CurrentCulture)
                };
            }
            set => _cell.Value = value switch
            {
                null => Blank.Value,
                string text => text,
                bool flag => flag,
                DateTime date => date,
                TimeSpan span => span,
                DateTimeOffset offset => offset.DateTime,
                Enum other => other.ToString(),
                IConvertible number when number.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal =>
                    Convert.ToDouble(number, CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.CurrentCulture)
            };
        }

        public CellValueType ValueType => _cell.Value.Type switch
        {
            XLDataType.Blank => CellValueType.Null,
            XLDataType.Boolean => CellValueType.Bool,
            XLDataType.Number => _cell.Value.GetNumber() % 1 == 0 && Math.Abs(_cell.Value.GetNumber()) <= int.MaxValue ? CellValueType.Int : CellValueType.Double,
            XLDataType.DateTime => CellValueType.DateTime,
            _ => CellValueType.String
        };

        /// <summary>The value as text in the current culture (null for a blank cell).</summary>
        public string StringValue => Value is { } value ? Convert.ToString(value, CultureInfo.CurrentCulture) : null;

        public DateTime DateTimeValue => Value is DateTime date ? date : Convert.ToDateTime(Value, CultureInfo.CurrentCulture);

        /// <summary>"=..." for a formula cell, otherwise null.</summary>
        public string Formula => _cell.HasFormula ? "=" + _cell.FormulaA1 : null;

        /// <summary>The value as shown through the cell's number format.</summary>
        public string GetFormattedValue() => _cell.GetFormattedString(CultureInfo.CurrentCulture);

        public ExcelHyperlink Hyperlink => new(_cell);

        public CellStyle Style => new(_cell.Style);
    }

    /// <summary>A link from a cell: Location is an address in the workbook ('Sheet'!A1) or, when
    /// IsExternal, a URI.</summary>
    public sealed class ExcelHyperlink
    {
        private readonly IXLCell _cell;

        internal ExcelHyperlink(IXLCell cell) => _cell = cell;

        public string Location
        {
            get => _cell.HasHyperlink ? _cell.GetHyperlink().IsExternal ? _cell.GetHyperlink().ExternalAddress?.ToString() : _cell.GetHyperlink().InternalAddress : null;
            set => Apply(value, IsExternal);
        }

        public bool IsExternal
        {
            get => _cell.HasHyperlink && _cell.GetHyperlink().IsExternal;
            set => Apply(Location, value);
        }

        private void Apply(string location, bool external)
        {
            if (string.IsNullOrEmpty(location)) return;
            if (external && Uri.TryCreate(location, UriKind.RelativeOrAbsolute, out var uri)) _cell.SetHyperlink(new XLHyperlink(uri));
            else _cell.SetHyperlink(new XLHyperlink(location));
        }
    }

    public sealed class CellStyle
    {
        private readonly IXLStyle _style;

        internal CellStyle(IXLStyle style) => _style = style;

        public string NumberFormat
        {
            get => _style.NumberFormat.Format;
            set => _style.NumberFormat.Format = value;
        }

        public bool WrapText
        {
            get => _style.Alignment.WrapText;
            set => _style.Alignment.WrapText = value;
        }

        public ExcelFont Font => new(_style.Font);

        public CellFill FillPattern => new(_style.Fill);
    }

    public sealed class CellFill
    {
        private readonly IXLFill _fill;

        internal CellFill(IXLFill fill) => _fill = fill;

        public void SetSolid(SpreadsheetColor color)
        {
            _fill.PatternType = XLFillPatternValues.Solid;
            _fill.BackgroundColor = color.ToXL();
        }
    }

    public enum UnderlineStyle
    {
        None,
        Single
    }

    public sealed class ExcelFont
    {
        public const int BoldWeight = 700;
        private readonly IXLFont _font;

        internal ExcelFont(IXLFont font) => _font = font;

        /// <summary>400 normal, 700 (BoldWeight) bold; 600 and above is shown bold.</summary>
        public int Weight
        {
            get => _font.Bold ? BoldWeight : 400;
            set => _font.Bold = value >= 600;
        }

        /// <summary>Size in twentieths of a point (240 = 12 pt).</summary>
        public int Size
        {
            get => (int)Math.Round(_font.FontSize * 20);
            set => _font.FontSize = value / 20d;
        }

        public SpreadsheetColor Color
        {
            get => SpreadsheetColor.FromArgb(_font.FontColor.Color.R, _font.FontColor.Color.G, _font.FontColor.Color.B);
            set => _font.FontColor = value.ToXL();
        }

        public UnderlineStyle UnderlineStyle
        {
            get => _font.Underline == XLFontUnderlineValues.None ? UnderlineStyle.None : UnderlineStyle.Single;
            set => _font.Underline = value == UnderlineStyle.Single ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None;
        }
    }

    public readonly struct SpreadsheetColor
    {
        private readonly byte _red, _green, _blue;

        private SpreadsheetColor(int red, int green, int blue)
        {
            _red = (byte)red;
            _green = (byte)green;
            _blue = (byte)blue;
        }

        public static SpreadsheetColor FromArgb(int red, int green, int blue) => new(red, green, blue);

        internal XLColor ToXL() => XLColor.FromArgb(_red, _green, _blue);
    }
}
