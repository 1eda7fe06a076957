/*
 * Checks skater and competitor import from spreadsheets. A workbook is either written with GemBox
 * or read from a file, then loaded into the view model's DataTable through
 * ImportMenuViewModel.ReadFile. The table is then handed to the import view model in
 * OnDialogOpened. Row problems are written into each row's error column, and AcceptCommand stays
 * disabled while they remain. Accepting saves into the in-memory context that the fake application
 * context returns from GetDbContext. Several tests edit cells after opening and then read the
 * error column again.
 */
using System.Data;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.ViewModels;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Tests.DAL;
using GemBox.Spreadsheet;
using Prism.Services.Dialogs;

namespace FenraTor.Tests.ImportExport;

public class SkaterImportTests
{
    /// <summary>
    /// Column order of the skater sheet. Import fills cells in this order, so each row's values
    /// must follow it.
    /// </summary>
    private static readonly string[] Header =
        ["ISUID", "FirstName", "LastName", "Gender", "Birthdate", "Country", "Region", "Category", "Club", "TeamSponsor", "City"];

    /// <summary>
    /// xUnit creates a new class instance per test, so each test starts with its own context
    /// holding one age category, JA. That makes ZZ in a later test an unknown category.
    /// </summary>
    private readonly MemoryDbContext _db = new MemoryDbContext().With(new AgeCategory { Code = "JA", Name = "Junior A" });

    /// <summary>Writes the rows under the header to a temporary .xlsx and reads it through the import menu.</summary>
    private (ImportSkatersViewModel, DataTable) Import(params object[][] rows)
    {
        var file = new ExcelFile();
        var sheet = file.Worksheets.Add("Skaters");
        for (var c = 0; c < Header.Length; c++) sheet.Cells[0, c].Value = Header[c];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++) sheet.Cells[r + 1, c].Value = rows[r][c];
        // A unique file name in the temp folder. The finally block deletes the file even when
        // reading throws, and by then Read has finished with it.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        file.Save(path);
        try
        {
            return Read(path);
        }
        finally { File.Delete(path); }
    }

    /// <summary>Reads a workbook through the import menu and opens the skater import on it.</summary>
    private (ImportSkatersViewModel, DataTable) Read(string path)
    {
        // GetDbContext returns _db, so whatever AcceptCommand saves can be queried from _db
        // afterwards.
        var context = Fake.Of<IFenraTorContext>(("GetDbContext", _db));
        var dialogs = Fake.Of<IDialogService>();
        // The columns come from the skater view model, so ReadFile fills the layout the import
        // expects.
        var table = ImportSkatersViewModel.GetDataTable();
        // The test fails here if ReadFile reports false.
        Assert.True(new ImportMenuViewModel(context, dialogs, Fake.Of<ITransponderTransferService>()).ReadFile(table, path));

        var viewModel = new ImportSkatersViewModel(context, dialogs);
        // The table is passed under the key "dataTable", and the rows' error column is already
        // filled once this returns.
        viewModel.OnDialogOpened(new DialogParameters { { "dataTable", table } });
        return (viewModel, table);
    }

    [Fact]
    public void Workbook_BecomesSkater_WithRegionIdentifier()
    {
        // The first name has surrounding spaces, and the gender and region code are lower case.
        var (viewModel, _) = Import(["SSNED21503200501", " Anna ", "de Vries", "f", new DateTime(2005, 3, 15), "NED", "gr", "JA", "Club", "", "Groningen"]);

        viewModel.AcceptCommand.Execute();

        var skater = Assert.Single(_db.Set<Skater>());
        // The name is trimmed and f becomes Female. Region gr is stored with code GR and
        // identifier NED_GR, which joins the country and code.
        Assert.Equal(("Anna", "de Vries", Genders.Female, "NED", "NED_GR", "GR"),
            (skater.FirstName, skater.LastName, skater.Gender, skater.Country.Code, skater.Region.Identifier, skater.Region.Code));
        // The empty team sponsor cell ends up null.
        Assert.Equal((new DateTime(2005, 3, 15), "JA", "SSNED21503200501", null), (skater.BirthDate, skater.AgeCategoryCode, skater.ISUID, skater.TeamSponsor));
    }

    [Fact]
    public void OldXlsWorkbook_BecomesSkater()
    {
        // skaters.xls: a BIFF8 workbook written by xlwt 1.3.0 with the header and one skater row.
        var (viewModel, _) = Read(Path.Combine(AppContext.BaseDirectory, "ImportExport", "skaters.xls"));

        viewModel.AcceptCommand.Execute();

        // The old format yields the same skater, including the city cell.
        var skater = Assert.Single(_db.Set<Skater>());
        Assert.Equal(("Anna", "de Vries", Genders.Female, "NED", "GR", new DateTime(2005, 3, 15), "Groningen"),
            (skater.FirstName, skater.LastName, skater.Gender, skater.Country.Code, skater.Region.Code, skater.BirthDate, skater.City));
    }

    [Fact]
    public void InvalidRegion_UnknownCategory_AndDuplicateIsuId_BlockTheImport()
    {
        // Row 1 has region XX and row 2 category ZZ. Rows 2 and 3 share one ISUID, so every row
        // has an error.
        var (viewModel, table) = Import(
            ["SSNED21503200501", "A", "B", "M", "", "NED", "XX", "", "", "", ""],
            ["SSNED21503200502", "C", "D", "M", "", "NED", "", "ZZ", "", "", ""],
            ["SSNED21503200502", "E", "F", "M", "", "NED", "", "", "", "", ""]);

        Assert.All(table.Rows.Cast<DataRow>(), row => Assert.NotEmpty((string)row["error"]));
        Assert.False(viewModel.AcceptCommand.CanExecute());
    }

    [Fact]
    public void FixingADuplicate_KeepsTheOtherRowsFieldError()
    {
        // Row 1 has gender X, and both rows share an ISUID. Changing row 2's ISUID removes the
        // duplicate, but row 1's gender error must stay.
        var (viewModel, table) = Import(
            ["SSNED21503200501", "A", "B", "X", "", "NED", "", "", "", "", ""],
            ["SSNED21503200501", "C", "D", "M", "", "NED", "", "", "", "", ""]);

        table.Rows[1]["isuid"] = "SSNED21503200502";

        Assert.NotEmpty((string)table.Rows[0]["error"]);
        Assert.False(viewModel.AcceptCommand.CanExecute());
    }

    [Fact]
    public void RowAddedInTheGrid_WithoutIsuIdOrBirthdate_IsSaved()
    {
        // One row comes from the workbook, and one is added by hand below.
        var (viewModel, table) = Import(["SSNED21503200501", "A", "B", "M", "", "NED", "", "", "", "", ""]);
        // A row added in the grid keeps DBNull in the cells left empty.
        var row = table.NewRow();
        (row["firstname"], row["lastname"], row["gender"], row["country"]) = ("C", "D", "F", "NED");
        table.Rows.Add(row);
        // The city is set after Rows.Add, so it changes a row already in the table, as a grid edit
        // would.
        row["city"] = "Heerenveen";

        viewModel.AcceptCommand.Execute();

        // Both rows are saved, although the added one has no ISUID or birthdate.
        Assert.Equal(new[] { "A", "C" }, _db.Set<Skater>().Select(x => x.FirstName).OrderBy(x => x));
    }

    [Fact]
    public void TestCommand_KeepsARowsFieldError()
    {
        var (viewModel, table) = Import(["SSNED21503200501", "A", "B", "X", "", "NED", "", "", "", "", ""]);

        // Running the test command must not clear the gender X error found on opening.
        viewModel.TestCommand.Execute();

        Assert.NotEmpty((string)table.Rows[0]["error"]);
        Assert.False(viewModel.AcceptCommand.CanExecute());
    }

    [Fact]
    public void CompetitorImport_IsOfferedOnlyWithASelectedEvent()
    {
        // No SelectedEvent value is given, so the fake returns null for it.
        var context = Fake.Of<IFenraTorContext>();
        var menu = new ImportMenuViewModel(context, Fake.Of<IDialogService>(), Fake.Of<ITransponderTransferService>());
        Assert.False(menu.CompetitorImportCommand.CanExecute());

        // Setting the property stores the value in the fake and raises PropertyChanged. CanExecute
        // then sees the event.
        context.SelectedEvent = new Event { EventId = 3 };
        Assert.True(menu.CompetitorImportCommand.CanExecute());
    }

    [Fact]
    public void CompetitorWorkbook_BecomesCompetitorsOfTheEvent_AndAnEmptyNumberIsARowError()
    {
        string[] header = ["CNR", "FirstName", "LastName", "Gender", "Birthdate", "Country", "Region", "ISUID", "Club", "TeamSponsor", "City"];
        var file = new ExcelFile();
        var sheet = file.Worksheets.Add("Competitors");
        // Here the header is written as row 0. The data rows fill only the first six columns, and
        // the second one has an empty birthdate.
        object[][] rows = [header, ["11", "Jan", "Smit", "M", "1990-01-01", "NED"], ["12", "Piet", "Bos", "M", "", "NOR"]];
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++) sheet.Cells[r, c].Value = rows[r][c];
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
        file.Save(path);
        var context = Fake.Of<IFenraTorContext>(("GetDbContext", _db), ("SelectedEvent", new Event { EventId = 3 }));
        var table = ImportCompetitorsViewModel.GetDataTable();
        // The file is deleted as soon as ReadFile returns, so from then on the table alone carries
        // the data.
        Assert.True(new ImportMenuViewModel(context, Fake.Of<IDialogService>(), Fake.Of<ITransponderTransferService>()).ReadFile(table, path));
        File.Delete(path);

        var viewModel = new ImportCompetitorsViewModel(context, Fake.Of<IDialogService>());
        viewModel.OnDialogOpened(new DialogParameters { { "dataTable", table } });
        // Both rows are valid on opening.
        Assert.All(table.Rows.Cast<DataRow>(), row => Assert.Empty((string)row["error"]));
        // Clearing the competitor number turns the row into an error. Putting 12 back lets both
        // rows be saved.
        table.Rows[1]["cnr"] = "";
        Assert.NotEmpty((string)table.Rows[1]["error"]);
        table.Rows[1]["cnr"] = "12";
        viewModel.AcceptCommand.Execute();

        // Both competitors belong to event 3, the selected event, with their numbers taken from
        // the text cells.
        Assert.Equal(new[] { (3, 11, "Smit"), (3, 12, "Bos") },
            _db.Set<IndividualCompetitor>().AsEnumerable().Select(x => (x.EventId, x.CNR, x.Skater.LastName)).OrderBy(x => x.CNR));
    }
}
