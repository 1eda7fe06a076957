/*
 * Lists the team competitors of the selected event, ordered by CNR, for editing with
 * TeamCompetitorEditViewModel.
 */
using System.Data.Entity;
using System.Linq;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Abstract;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels;

public class TeamCompetitorListViewModel : EntityListViewModel<TeamCompetitor, TeamCompetitorEditViewModel>
{
    private readonly IFenraTorContext _appContext;

    public TeamCompetitorListViewModel(IDbContext dbContext,IFenraTorContext appContext,IDialogService dialogService) : base(dbContext,dialogService)
    {
        _appContext = appContext;
    }
    protected override void LoadDbSet()
    {

        // Eager-loads members and their competitors, limited to the current event, into the set's
        // local cache.
        DbSet
            .Include(x => x.Members.Select(m => m.Competitor))
            .Where(t => t.EventId == _appContext.SelectedEvent.EventId)
            .OrderBy(t => t.CNR)
            .Load();
    }

    /// <summary>
    /// Tells the base class which key property identifies a team.
    /// </summary>
    protected override string GetEntityIdentifierName => "CompetitorId";
}
