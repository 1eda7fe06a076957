/*
 * Tests how dialog view models get and release their IDbContext. With one context per resolve, a
 * new season dialog must see only its own new season. Closing the transponder list disposes its
 * context. The tests also check that a records query translates against the real model and that
 * commands and property notifications follow loading.
 */
using System.Data.Entity.Infrastructure;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.DatabaseModule.ViewModels;
using FenraTor.Dialog.Modules.EventModule.ViewModels;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Tests.DAL;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Prism.Unity;

namespace FenraTor.Tests.Dialog;

public class DialogContextTests
{
    /// <summary>
    /// A null entityId opens the edit dialog for a new entity.
    /// </summary>
    private static DialogParameters Open(object entityId) => new() { { "title", "" }, { "entityId", entityId } };

    [Fact]
    public void EachDialogHasItsOwnContext()
    {
        // Registered as the main program does: a new context per resolve.
        var contexts = new List<MemoryDbContext>();
        IContainerExtension container = new UnityContainerExtension();
        // The factory records every context it creates, so the test can count them and check which
        // were disposed.
        container.Register<IDbContext>(() => { var context = new MemoryDbContext(); contexts.Add(context); return context; });
        container.RegisterInstance(Fake.Of<IDialogService>());
        container.RegisterInstance(Fake.Of<IFenraTorContext>());
        container.RegisterInstance(Fake.Of<ITransponderTransferService>());

        var cancelled = container.Resolve<SeasonEditViewModel>();
        cancelled.OnDialogOpened(Open(null));
        cancelled.Cancel.Execute();
        container.Resolve<TransponderListViewModel>().OnDialogClosed();
        // The third resolve gets the third context, so a season added by the cancelled dialog
        // cannot appear in it.
        container.Resolve<SeasonEditViewModel>().OnDialogOpened(Open(null));

        Assert.Equal(3, contexts.Count);
        Assert.Single(contexts[2].Set<Season>()); // only the new dialog's own season, not the cancelled one
        // Only the list dialog, closed through OnDialogClosed, reports its context disposed.
        Assert.Equal([false, true, false], contexts.Select(x => x.Disposed));
    }

    [Fact]
    public void RecordsQueryBuildsOnTheModel()
    {
        var info = new DbContextInfo(typeof(SkatingDbContext), new DbProviderInfo("System.Data.SqlClient", "2008"));
        using var context = (SkatingDbContext)info.CreateInstance();

        // The query's ToString yields its SQL, so a query that does not translate against the
        // model fails before the text is checked.
        Assert.Contains("[Country]", RecordListViewModel.TeamRecords(context).ToString());
    }

    [Fact]
    public void ChampionshipEditorBeforeLoadAndStagePickerAnnouncesCompetitions()
    {
        var editor = new ChampionshipEditViewModel(new MemoryDbContext(), Fake.Of<IFenraTorContext>(), null);
        // No entity has been loaded yet, so Save must be disabled.
        Assert.False(editor.Save.CanExecute());

        var picker = new AddChampionshipStageViewModel(new MemoryDbContext().With(
            new Competition { CompetitionId = 1, EventId = 3 }, new Competition { CompetitionId = 2, EventId = 4 }));
        var raised = new List<string>();
        picker.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // With eventId 3, only competition 1 belongs to the event, and the list must raise
        // PropertyChanged so that bound views refresh.
        picker.OnDialogOpened(new DialogParameters { { "title", "" }, { "stageCount", 0 }, { "eventId", 3 } });

        Assert.Contains(nameof(picker.Competitions), raised);
        Assert.Equal(1, Assert.Single(picker.Competitions).CompetitionId);
    }

    [Fact]
    public void SaveIsReevaluatedOnceTheEntityIsLoaded()
    {
        var season = new Season { SeasonId = 1, Name = "2026/2027", Start = new DateTime(2026, 7, 1), End = new DateTime(2027, 6, 30) };
        // The seeded season lets Find(1) match it through SeasonId.
        var editor = new SeasonEditViewModel(new MemoryDbContext().With(season), null);
        var requeried = 0;
        editor.Save.CanExecuteChanged += (_, _) => requeried++;

        editor.OnDialogOpened(Open(1));

        Assert.Same(season, editor.Entity);
        // Loading the entity must raise CanExecuteChanged exactly once, so Save is checked again.
        Assert.Equal(1, requeried);
        Assert.True(editor.Save.CanExecute());
    }
}
