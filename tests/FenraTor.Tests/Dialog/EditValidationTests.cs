/*
 * Tests for validation in the database and result editors. They cover season name and date errors
 * and when Save is allowed, how the transponder list's Save follows new rows and duplicate codes,
 * and how a precision change in the result editor stays a conflict. The editors work over a seeded
 * in-memory context, and services the tests do not use are replaced with Fake proxies.
 */
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.CompetitionModule.ResultEditor;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.ResultEditing;
using FenraTor.Tests.DAL;
using Prism.Services.Dialogs;

namespace FenraTor.Tests.Dialog;

public class EditValidationTests
{
    /// <summary>
    /// Builds a season editor over an in-memory context seeded with the given seasons. The season
    /// being edited is season 9, which runs July to June, so any name stored under another id
    /// counts as a duplicate.
    /// </summary>
    private static SeasonEditViewModel Editor(params Season[] stored) =>
        new(new MemoryDbContext().With(stored), null) { Entity = new Season { SeasonId = 9, Start = new DateTime(2026, 7, 1), End = new DateTime(2027, 6, 30) } };

    [Fact]
    public void ValidNameLeavesNoError()
    {
        var editor = Editor(new Season { SeasonId = 1, Name = "2025/2026" });
        editor.Name = "2026/2027";

        Assert.Null(editor[nameof(editor.Name)]);
        Assert.False(editor.HasErrors);
        Assert.True(editor.Save.CanExecute());
    }

    /// <summary>
    /// The cases are an empty name, a 33-character name whose error must mention the limit 32, and
    /// a name already used by season 1.
    /// </summary>
    [Theory]
    [InlineData("", null)]
    [InlineData("123456789012345678901234567890123", "32")]
    [InlineData("2025/2026", null)]
    public void RequiredTooLongAndDuplicateNamesBlockSaving(string name, string expectedPart)
    {
        var editor = Editor(new Season { SeasonId = 1, Name = "2025/2026" });
        editor.Name = name;

        var error = editor[nameof(editor.Name)];
        Assert.False(string.IsNullOrEmpty(error));
        // The empty-name and duplicate cases only require some error text.
        if (expectedPart != null) Assert.Contains(expectedPart, error);
        Assert.True(editor.HasErrors);
        Assert.False(editor.Save.CanExecute());
    }

    [Fact]
    public void EndBeforeStartIsReportedOnEnd()
    {
        var editor = Editor();
        editor.Name = "2026/2027";
        // One day before the start must mark only End, while Start stays valid.
        editor.End = editor.Start.AddDays(-1);

        Assert.NotNull(editor[nameof(editor.End)]);
        Assert.Null(editor[nameof(editor.Start)]);
    }

    [Fact]
    public void TransponderSaveFollowsNewRowsAndDuplicateCodes()
    {
        var list = new TransponderListViewModel(new MemoryDbContext().With(
                new Transponder { TransponderId = "001L", Code = "AB-00001" }, new Transponder { TransponderId = "001R", Code = "AB-00002" }),
            Fake.Of<IFenraTorContext>(), Fake.Of<ITransponderTransferService>(), Fake.Of<IDialogService>());
        var states = new List<bool>();
        // Records CanExecute each time the command reports a change, so the last entry is the
        // state after the latest edit.
        list.SaveCommand.CanExecuteChanged += (_, _) => states.Add(list.SaveCommand.CanExecute());

        // As the grid adds a row: its id is filled in only afterwards.
        var added = new EditableTransponder();
        list.EditableTransponders.Add(added);
        // Adding and then initializing follows the grid's order, where the new row is already in
        // the list.
        list.InitializeTransponder(added);
        Assert.True(states.Last());

        // This code is already used by the stored transponder 001L, so Save must turn off.
        added.Code = "AB-00001";
        Assert.False(states.Last());
    }

    [Fact]
    public void PrecisionChangeStaysAConflictForEditsOverLaterRefreshes()
    {
        // Builds snapshots that differ only in lap time precision.
        ResultEditorSnapshot Snapshot(int precision) => new()
        {
            CompetitionId = 1, LapTimePrecision = precision,
            Configuration = new EditorConfigurationBaseline { DistanceId = Distance.ID_500, TotalLaps = 1 },
            Clocks = [new EditorClock { ClockId = 1, Name = "Clock" }],
            Results = [new EditorCanonicalResult { ResultId = 1, Name = "Skater" }],
            ClockResults = [new EditorClockResult { ClockResultId = 1, ResultId = 1, ClockId = 1 }]
        };
        var session = new ResultEditorEditSession(Snapshot(2));
        // A local edit on the only source, so the session has edits a refresh can conflict with.
        session.Sources.Single().PassingTimeText = "40.12";

        session.MergeRefresh(Snapshot(3));
        // The second refresh no longer differs from the first, yet the conflict against the edit's
        // precision of 2 must remain.
        session.MergeRefresh(Snapshot(3));

        Assert.True(session.HasConfigurationConflict);
    }
}
