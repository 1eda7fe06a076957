using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using FenraTor.Tests.DAL;

namespace FenraTor.Tests.Dialog;

public class EditValidationTests
{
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
        if (expectedPart != null) Assert.Contains(expectedPart, error);
        Assert.True(editor.HasErrors);
        Assert.False(editor.Save.CanExecute());
    }

    [Fact]
    public void EndBeforeStartIsReportedOnEnd()
    {
        var editor = Editor();
        editor.Name = "2026/2027";
        editor.End = editor.Start.AddDays(-1);

        Assert.NotNull(editor[nameof(editor.End)]);
        Assert.Null(editor[nameof(editor.Start)]);
    }
}
