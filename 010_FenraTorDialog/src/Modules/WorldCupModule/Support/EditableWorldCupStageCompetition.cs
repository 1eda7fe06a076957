/*
 * An editable link between a world cup stage and one competition. The user first picks an event
 * from the season's world cup and junior world cup events, which reloads the list of that event's
 * competitions, and then picks a competition. Construction fills both lists from the given db
 * context. It also swaps any preselected event or competition in EditableData for the loaded
 * object with the same id, so the selected values are the same objects the lists hold. The context
 * is kept and used again whenever the event changes. StoreChanges unlinks the competition recorded
 * in BackupData from the stage and links the newly chosen one.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Windows.Data;
using Prism.Mvvm;
using FenraTor.Infrastructure.Abstract;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Dialog.Resources.I18N;
using Competition = FenraTor.DAL.Entities.Competition;
using Event = FenraTor.DAL.Entities.Event;

namespace FenraTor.Dialog.Modules.WorldCupModule.Support
{
    public class EditableWorldCupStageCompetition : EditableEntityBase<WorldCupStage, WorldCupStageCompetitionData>
    {
        private readonly IDbContext _dbContext;
        private readonly WorldCup _worldCup;
        /// <summary>
        /// These lists back the Events and Competitions collection views. The competition list is
        /// cleared and refilled whenever Event is set.
        /// </summary>
        private readonly BindingList<Competition> _competitions = new BindingList<Competition>();
        private readonly BindingList<Event> _events = new BindingList<Event>();

        public EditableWorldCupStageCompetition(WorldCupStage stage, WorldCup worldCup, IDbContext dbContext) : base(
            stage)
        {
            _worldCup = worldCup;
            _dbContext = dbContext;
            SetUpCollections();
        }

        public EditableWorldCupStageCompetition(WorldCupStage stage, WorldCupStageCompetitionData initialValues, WorldCup worldCup, IDbContext dbContext) : base(stage,
            initialValues)
        {
            _worldCup = worldCup;
            _dbContext = dbContext;
            SetUpCollections();
        }

        [Required(ErrorMessageResourceName = nameof(Strings.CompetitionIsRequired), ErrorMessageResourceType = typeof(Strings))]
        public Competition Competition
        {
            get => EditableData.Competition;
            set => SetProperty(ref EditableData.Competition, value);
        }

        [Required(ErrorMessageResourceName = nameof(Strings.EventIsRequired), ErrorMessageResourceType = typeof(Strings))]
        public Event Event
        {
            get => EditableData.Event;
            // The callback replaces the competition list with the chosen event's competitions,
            // ordered by ScheduleNumber. It does not clear the Competition value that is already
            // selected.
            set => SetProperty(ref EditableData.Event, value, () =>
            {
                _competitions.Clear();
                // Include eager-loads each competition's Event, so it can be read after the query
                // has run.
                foreach (var competition in _dbContext.Set<Competition>()
                        .Include(y => y.Event)
                        .Where(x => x.EventId == value.EventId)
                        .OrderBy(x => x.ScheduleNumber))
                {
                    _competitions.Add(competition);
                }
            });
        }

        public ICollectionView Events { get; private set; }
        public ICollectionView Competitions { get; private set; }

        private void SetUpCollections()
        {
            // The database values are computed before the query, so the filter compares against
            // plain local values and not a method call that the LINQ provider would have to
            // translate.
            var worldCupType = DbEnum.GetDbValue(EventTypes.WorldCup);
            var worldCupJuniorType = DbEnum.GetDbValue(EventTypes.JuniorWorldCup);

            //Set up World cup events
            foreach (var e in _dbContext.Set<Event>()
                         .Where(x => x.SeasonId == _worldCup.SeasonId && (x.TypeDbValue == worldCupType || x.TypeDbValue == worldCupJuniorType))
                         .OrderBy(x => x.Start))
            {
                _events.Add(e);
                // A preselected event may be another object with the same id. For example, an
                // initial event with EventId 7 is replaced by the loaded event 7, so the list
                // holds the selected object.
                if (EditableData.Event?.EventId == e.EventId)
                {
                    EditableData.Event = e;
                }
            }

            //Add missing competitions
            if (EditableData.Competition != null)
            {
                foreach (var competition in _dbContext.Set<Competition>().Include(y => y.Event)
                             .Where(x => x.EventId == EditableData.Competition.EventId))
                {
                    _competitions.Add(competition);
                    if (EditableData.Competition.CompetitionId == competition.CompetitionId)
                    {
                        EditableData.Competition = competition;
                    }
                }
            }

            // The views are created after the lists are filled. Because they wrap the
            // BindingLists, later refills show up in them.
            Events = CollectionViewSource.GetDefaultView(_events);
            Competitions = CollectionViewSource.GetDefaultView(_competitions);
        }

        /// <summary>
        /// Example: BackupData holds competition 3 and changes holds 5, so 3 is removed and 5 is
        /// added. If both hold 3, it is removed and then added again, because it is no longer
        /// present.
        /// </summary>
        public override void StoreChanges(WorldCupStageCompetitionData changes)
        {
            //Remove old competition
            if (BackupData.Competition != null)
            {
                Entity.Competitions.Remove(Entity.Competitions.FirstOrDefault(x => x.CompetitionId == BackupData.Competition.CompetitionId));
            }

            //New competition selected
            if (changes.Competition != null && Entity.Competitions.All(x => x.CompetitionId != changes.Competition.CompetitionId))
            {
                Entity.Competitions.Add(changes.Competition);
            }
        }
    }
}
