/*
 * Lists the competitions of the selected event, using the generic entity list base class, and adds
 * a Copy command. LoadDbSet loads the event's competitions into the base's set, ordered by
 * schedule time and then by schedule number. Copy opens a copy dialog for the selected
 * competition. When that dialog ends with OK, the list is reloaded and the competition whose id
 * the dialog returns becomes current. That competition is also reported through
 * InformationInvalidation.
 */
using System;
using System.Data.Entity;
using System.Linq;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Abstract;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels
{
    public class CompetitionListViewModel : EntityListViewModel<Competition, CompetitionEditViewModel>
    {
        private readonly IFenraTorContext _appContext;

        public CompetitionListViewModel(IDbContext dbContext, IFenraTorContext appContext, IDialogService dialogService) 
            : base(dbContext, dialogService)
        {
            _appContext = appContext;
            // Copy is enabled only while an entity is selected; SelectedItemChanged re-evaluates
            // it.
            Copy = new DelegateCommand(CopyCompetition, () => SelectedEntity != null);
        }

        public bool HasWorldCupLicense => _appContext.HasWorldCupLicense;

        public DelegateCommand Copy { get; }

        protected override void SelectedItemChanged(object sender, EventArgs e)
        {
            base.SelectedItemChanged(sender, e);
            Copy.RaiseCanExecuteChanged();
        }

        private void CopyCompetition()
        {
            var competition = SelectedEntity;

            if(competition == null)
            {
                return;
            }

            // totalLaps uses the elimination configuration's TotalLaps when there is one, and
            // otherwise the distance's lap count. For example, 16 elimination laps win over 10
            // distance laps.
            DialogService.ShowDialog("CompetitionCopyView",
                new DialogParameters
                {
                    {"competitionId", competition.CompetitionId},
                    {"name", competition.Name},
                    {"isMassStart", competition.Distance.DistanceType == DistanceType.MassStart},
                    {"totalLaps", competition.EliminationConfiguration?.TotalLaps ?? competition.Distance.Laps},
                },
                result =>
                {
                    if (result.Result != ButtonResult.OK)
                    {
                        return;
                    }

                    // Reloading and then refreshing puts the new competition into DbSet.Local and
                    // the view before it is searched for and selected.
                    LoadDbSet();
                    Entities.Refresh();
                    
                    // Single throws unless exactly one locally loaded competition of the selected
                    // event has the returned id.
                    var competitionId = result.Parameters.GetValue<int>("competitionId");
                    
                    var activitySkater =
                        DbSet.Local.Single(x => x.CompetitionId == competitionId);
                    
                    Entities.MoveCurrentTo(activitySkater);
                    // The notification is skipped when InformationInvalidation is null.
                    InformationInvalidation?.Persisted(activitySkater);
                });
        }

        protected override void LoadDbSet()
        {
            // SelectedEvent is dereferenced without a check, so an event must be selected. Load
            // fills the set's local cache, which the copy callback then searches.
            DbSet
                .Where(x => x.EventId == _appContext.SelectedEvent.EventId)
                .OrderBy(x => x.ScheduleTime)
                .ThenBy(x => x.ScheduleNumber)
                .Load();
        }
    }
}
