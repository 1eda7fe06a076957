/*
 * Converts between an Excel worksheet and a list of transponders. Read finds the ChipCode and
 * TransponderId columns in the first row of the active sheet and checks each later non-blank row.
 * It gathers every problem with its 1-based Excel row, using 0 for sheet-wide problems, and throws
 * them all together in one TransponderWorkbookException. Write builds a text-formatted sheet with
 * the same headers, sorted by ID, so its output can be read back.
 */
using GemBox.Spreadsheet;
using System.Text.RegularExpressions;
using FenraTor.DAL.Entities;

namespace FenraTor.ImportExport.Services;

public enum TransponderWorkbookErrorKind
{
   MissingHeader, DuplicateHeader, InvalidCode, DuplicateCode, InvalidId, DuplicateId, EmptyInventory
}

public sealed class TransponderWorkbookError(int excelRow, TransponderWorkbookErrorKind kind,
   string value)
{
   public int ExcelRow { get; } = excelRow;
   public TransponderWorkbookErrorKind Kind { get; } = kind;
   public string Value { get; } = value;
}

public sealed class TransponderWorkbookException(
   IReadOnlyList<TransponderWorkbookError> errors)
   : Exception("The transponder workbook contains invalid data.")
{
   public IReadOnlyList<TransponderWorkbookError> Errors { get; } = errors;
}

public sealed class TransponderWorkbookRow(int excelRow, Transponder transponder)
{
   public int ExcelRow { get; } = excelRow;
   public Transponder Transponder { get; } = transponder;
}

public static class TransponderWorkbook
{
   public static IReadOnlyList<TransponderWorkbookRow> Read(ExcelFile workbook)
   {
      ArgumentNullException.ThrowIfNull(workbook);
      var errors = new List<TransponderWorkbookError>();
      var result = new List<TransponderWorkbookRow>();
      var headers = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      string[] required = ["ChipCode", "TransponderId"];
      // With no worksheets, sheet stays null and no headers are found, so the MissingHeader errors
      // throw before sheet is used below.
      ExcelWorksheet? sheet = workbook.Worksheets.Count == 0 ? null :
         workbook.Worksheets.ActiveWorksheet;
      if (sheet != null)
         for (int col = 0, max = sheet.CalculateMaxUsedColumns(); col < max; col++)
         {
            var cell = sheet.Cells[0, col];
            // A header cell holding a formula is ignored, so a formula-built header counts as
            // missing.
            if (string.IsNullOrEmpty(cell.Formula))
            {
               string name = Text(cell);
               // Only the two required names are recorded; a second column with one of them, in
               // any case, gives DuplicateHeader while the first column is kept.
               if (required.Contains(name, StringComparer.OrdinalIgnoreCase) &&
                  !headers.TryAdd(name, col))
                  errors.Add(new(0, TransponderWorkbookErrorKind.DuplicateHeader, name));
            }
         }
      foreach (string name in required.Where(x => !headers.ContainsKey(x)))
         errors.Add(new(0, TransponderWorkbookErrorKind.MissingHeader, name));
      // Header problems stop the read before any data row is checked.
      if (errors.Count > 0)
         throw new TransponderWorkbookException(errors.AsReadOnly());
      var rfids = new HashSet<string>(StringComparer.Ordinal);
      var codes = new HashSet<string>(StringComparer.Ordinal);
      // Row 0 is the header; row + 1 turns the 0-based index into the row number Excel shows.
      for (int row = 1; row < sheet!.Rows.Count; row++)
      {
         // A row whose allocated cells are all empty and formula-free is skipped, so blank rows
         // between entries raise no error.
         if (sheet.Rows[row].AllocatedCells.All(cell => string.IsNullOrEmpty(cell.Formula) &&
            Text(cell).Length == 0))
            continue;
         var codeCell = sheet.Cells[row, headers["ChipCode"]];
         var idCell = sheet.Cells[row, headers["TransponderId"]];
         string code = Text(codeCell);
         // Upper-casing lets a lowercase side letter such as "12l" pass the pattern below.
         string id = Text(idCell).ToUpperInvariant();
         // The error count before this row's checks; the row is kept further down only if it added
         // no error.
         int error = errors.Count;
         // A code must be typed, not a formula, and 1 to 10 characters long. For a formula the
         // formula text is reported. The duplicate check runs only on valid codes.
         if (!string.IsNullOrEmpty(codeCell.Formula) || code.Length < 1 || code.Length > 10)
            errors.Add(new(row + 1, TransponderWorkbookErrorKind.InvalidCode,
               string.IsNullOrEmpty(codeCell.Formula) ? code : codeCell.Formula));
         else if (!codes.Add(code))
            errors.Add(new(row + 1, TransponderWorkbookErrorKind.DuplicateCode, code));
         // The ID must be one to three digits followed by L or R, e.g. "7L" or "123R".
         if (!string.IsNullOrEmpty(idCell.Formula) || !Regex.IsMatch(id, @"\A[0-9]{1,3}[LR]\z"))
            errors.Add(new(row + 1, TransponderWorkbookErrorKind.InvalidId,
               string.IsNullOrEmpty(idCell.Formula) ? id : idCell.Formula));
         else
         {
            // Padding to four characters gives "7L" → "007L", so "7L" and "07L" become the same ID
            // and are caught as duplicates.
            id = id.PadLeft(4, '0');
            if (!rfids.Add(id))
               errors.Add(new(row + 1, TransponderWorkbookErrorKind.DuplicateId, id));
         }
         if (errors.Count == error)
            result.Add(new(row + 1, new Transponder { Code = code, TransponderId = id }));
      }
      // EmptyInventory is raised only when every data row was blank, not alongside other errors.
      if (errors.Count == 0 && result.Count == 0)
         errors.Add(new(0, TransponderWorkbookErrorKind.EmptyInventory, string.Empty));
      if (errors.Count > 0)
         throw new TransponderWorkbookException(errors.AsReadOnly());
      return result.AsReadOnly();
   }

   public static ExcelFile Write(IEnumerable<Transponder> transponders)
   {
      ArgumentNullException.ThrowIfNull(transponders);
      var workbook = new ExcelFile();
      var sheet = workbook.Worksheets.Add("Transponders");
      sheet.Columns[0].Width = 5120;
      sheet.Columns[1].Width = 5120;
      // "@" is Excel's text number format, so codes and IDs stay text if the cells are edited
      // later.
      sheet.Columns[0].Style.NumberFormat = "@";
      sheet.Columns[1].Style.NumberFormat = "@";
      sheet.Cells[0, 0].Value = "ChipCode";
      sheet.Cells[0, 1].Value = "TransponderId";
      sheet.Rows[0].Style.Font.Weight = ExcelFont.BoldWeight;
      int row = 1;
      // IDs are padded to four characters, so ordinal order sorts them by number, e.g. "007L"
      // before "012R".
      foreach (var item in transponders.OrderBy(x => x.TransponderId, StringComparer.Ordinal))
      {
         sheet.Cells[row, 0].Value = item.Code;
         sheet.Cells[row, 1].Value = item.TransponderId;
         row++;
      }
      return workbook;
   }

   /// <summary>
   /// String cells are read as they are; other values use their displayed text, so a numeric code
   /// reads as shown. The result is trimmed.
   /// </summary>
   private static string Text(ExcelCell cell) => (cell.Value as string ??
       cell.GetFormattedValue() ?? string.Empty).Trim();
}
