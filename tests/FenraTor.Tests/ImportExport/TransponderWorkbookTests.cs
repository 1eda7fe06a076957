/*
 * Tests for the transponder inventory workbook. A written file read back comes out in id order,
 * and reading reports every bad row or a missing header, with the Excel row and kind of each
 * error, in one exception.
 */
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Services;
using GemBox.Spreadsheet;

namespace FenraTor.Tests.ImportExport;

public class TransponderWorkbookTests
{
    /// <summary>
    /// Fills a worksheet from string rows, where the first row is the header.
    /// </summary>
    private static ExcelFile Sheet(params string[][] rows)
    {
        var file = new ExcelFile();
        var sheet = file.Worksheets.Add("Transponders");
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                sheet.Cells[r, c].Value = rows[r][c];
        return file;
    }

    /// <summary>
    /// Reading must throw, and the errors come back as pairs of Excel row and error kind.
    /// </summary>
    private static (int, TransponderWorkbookErrorKind)[] Errors(ExcelFile file) =>
        Assert.Throws<TransponderWorkbookException>(() => TransponderWorkbook.Read(file))
            .Errors.Select(x => (x.ExcelRow, x.Kind)).ToArray();

    [Fact]
    public void Write_ThenRead_ThroughXlsxFile_GivesInventorySortedById()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        try
        {
            TransponderWorkbook.Write([new Transponder { Code = "AB-12345", TransponderId = "012R" },
                new Transponder { Code = "AB-00007", TransponderId = "007L" }]).Save(path);

            var rows = TransponderWorkbook.Read(ExcelFile.Load(path));

            // 007L is read from Excel row 2, so the saved sheet already lists it before 012R.
            Assert.Equal(new[] { (2, "AB-00007", "007L"), (3, "AB-12345", "012R") },
                rows.Select(x => (x.ExcelRow, x.Transponder.Code, x.Transponder.TransponderId)));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Read_PadsIds_AndReportsEveryBadRow()
    {
        // The headers match in any case and order. "7l" and "07L" name the same id and share code
        // C1. The empty fourth row is skipped, and row 5 has a bad id and an empty code.
        var file = Sheet(["transponderid", "CHIPCODE"], ["7l", "C1"], ["07L", "C1"], [], ["9X", ""]);

        Assert.Equal(new[]
        {
            (3, TransponderWorkbookErrorKind.DuplicateCode), (3, TransponderWorkbookErrorKind.DuplicateId),
            (5, TransponderWorkbookErrorKind.InvalidCode), (5, TransponderWorkbookErrorKind.InvalidId)
        }, Errors(file));
    }

    [Fact]
    public void Read_RefusesMissingHeader_AndEmptyInventory()
    {
        // Without a TransponderId column the whole sheet fails, reported at row 0. A header with
        // no data rows fails as an empty inventory.
        Assert.Equal(new[] { (0, TransponderWorkbookErrorKind.MissingHeader) }, Errors(Sheet(["ChipCode"], ["C1"])));
        Assert.Equal(new[] { (0, TransponderWorkbookErrorKind.EmptyInventory) }, Errors(Sheet(["ChipCode", "TransponderId"])));
    }
}
