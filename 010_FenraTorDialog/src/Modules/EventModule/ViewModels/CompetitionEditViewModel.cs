/*
 * Backs the dialog that creates or edits a competition within the selected event. It binds the
 * fields to the entity, keeps the dropdown lists in step with the entity and suggests a name as
 * category, distance, number and division change. When a new competition is loaded, it also picks
 * the next schedule number. For elimination races, saving runs through validation and up to two
 * confirmations. Only then is the elimination setup, with its rounds, written to the entity before
 * the base save.
 */
using System;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Abstract;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Controls.MessageBox;
using Prism.Commands;
using Prism.Services.Dialogs;
using MessageBoxImage = FenraTor.Infrastructure.Controls.MessageBox.MessageBoxImage;

namespace FenraTor.Dialog.Modules.EventModule.ViewModels
{
    public class CompetitionEditViewModel : EntityEditViewModel<Competition>
    {
        /// <summary>
        /// Supplies the selected event, which sets a new competition's EventId and the divisions on
        /// offer, and the world cup license flag.
        /// </summary>
        private readonly IFenraTorContext _appContext;
        /// <summary>
        /// Set once the user types a name, so automatic suggestions stop overwriting it on a new
        /// entity. LoadEntity clears it.
        /// </summary>
        private bool _nameIsDirty;

        public CompetitionEditViewModel(IDbContext dbContext, IDialogService dialogService, IFenraTorContext appContext) : base(dbContext, dialogService)
        {
            _appContext = appContext;

            // Distances do not depend on the entity, so this list is built once here; LoadEntity
            // only moves its current item.
            DistanceCollection = new ListCollectionView(Distance.All().ToList());
            // Elimination sets are loaded eagerly with their variants and those variants' rounds,
            // and then handed to the elimination configuration model.
            var sets = DbContext.Set<EliminationSet>()
                .Include(x => x.Variants.Select(variant => variant.Rounds))
                .ToList();
            EliminationConfiguration = new EliminationConfigurationViewModel(sets);
            // CanExecuteSaveCommand depends on the configuration's validity, so any change there
            // must re-query the Save command.
            EliminationConfiguration.PropertyChanged += (sender, args) => Save.RaiseCanExecuteChanged();
            // Passing true bypasses the new-entity and dirty-name checks, so the command always
            // rebuilds the name.
            GenerateName = new DelegateCommand(() => SuggestName(true));
        }

        public override void LoadEntity(object id)
        {
            // Runs first because every later step reads Entity.
            base.LoadEntity(id);

            // A new competition joins the selected event, so SelectedEvent must be set before a
            // new entity is loaded.
            if (IsNewEntity) Entity.EventId = _appContext.SelectedEvent.EventId;

            // Reset for each loaded entity so name suggestions can start again.
            _nameIsDirty = false;

            CategoryCollection = CreateStringEnumCollection(typeof(Categories), Entity.Category);
            DivisionCollection = GetDivisionCollection(_appContext.SelectedEvent);
            // The nullable enum type allows an empty choice; the stored int is cast to
            // DistanceNumberChoice to find the matching item.
            DistanceNumberCollection = CreateStringEnumCollection(typeof(DistanceNumberChoice?), (DistanceNumberChoice?)Entity.DistanceNumber);
            RefereeCollection = CreateForeignKeyCollection(Entity.Referee, null, false);
            StarterCollection = CreateForeignKeyCollection(Entity.Starter, null, false);
            DistanceCollection.MoveCurrentTo(Distance);
            CategoryCollection.MoveCurrentTo(Category);
            DivisionCollection.MoveCurrentTo(Division);
            DistanceNumberCollection.MoveCurrentTo(DistanceNumber);
            RefereeCollection.MoveCurrentTo(Referee);
            StarterCollection.MoveCurrentTo(Starter);
            // Loads the competition's own elimination configuration into the editor. The entity
            // value may be null when none is stored yet.
            EliminationConfiguration.Load(Entity.EliminationConfiguration);
            RaisePropertyChanged(nameof(Distance));
            // Raised explicitly because Distance was set on the entity by the base load, not
            // through this class's setter.
            RaisePropertyChanged(nameof(IsEliminationRace));

            // Set schedule number
            if (IsNewEntity)
            {
                // Schedule numbers already used by competitions in the same event, in ascending
                // order.
                var numbers = DbContext.Set<Competition>().Where(c => c.EventId == Entity.EventId).OrderBy(x => x.ScheduleNumber).Select(c => c.ScheduleNumber).ToList();
                // Takes the smallest used number whose successor is unused and adds one. For
                // example, [1,2,3,5] gives candidates 3 and 5, so the result is 4. [2,3] gives 4,
                // and an event with no competitions gives 1.
                var nextNumber = numbers.Count == 0 ? 1 : numbers.Where(n => !numbers.Select(n => n).Contains(n + 1)).OrderBy(n => n).Select(n => n).First() + 1;
                Entity.ScheduleNumber = nextNumber;
                RaisePropertyChanged(nameof(ScheduleNumber));
            }
        }

        private ICollectionView GetDivisionCollection(Event selectedEvent)
        {
            // World cups offer divisions A and B, junior world cups Junior and Neo-Senior. A missing
            // event or any other type gets the full nullable list.
            switch (selectedEvent?.Type)
            {
                case EventTypes.WorldCup:
                    // The false argument is passed only for these fixed two-item lists; the
                    // default list below is built from the nullable enum type instead.
                    return CreateStringEnumCollection(new[] { default(Divisions), Divisions.Division_B }, Entity.Division, false);
                case EventTypes.JuniorWorldCup:
                    return CreateStringEnumCollection(new[] { Divisions.Junior, Divisions.NeoSenior }, Entity.Division, false);
            }

            // Default to all divisions
            return CreateStringEnumCollection(typeof(Divisions?), Entity.Division);
        }

        public ICollectionView DistanceCollection { get; }
        public ICollectionView CategoryCollection { get; private set; }
        public ICollectionView DivisionCollection { get; set; }
        public ICollectionView DistanceNumberCollection { get; private set; }
        public ICollectionView RefereeCollection { get; private set; }
        public ICollectionView StarterCollection { get; private set; }
        public ICommand GenerateName { get; }

        /// <summary>
        /// Its values 1 and 2 are what Entity.DistanceNumber stores as an int.
        /// </summary>
        public enum DistanceNumberChoice
        {
            First = 1,
            Second = 2,
        }

        public EliminationConfigurationViewModel EliminationConfiguration { get; }

        /// <summary>
        /// The distance id "MS_ELIM" alone decides whether the elimination configuration applies,
        /// both to the save rules and to the name suffixes.
        /// </summary>
        public bool IsEliminationRace => Distance?.DistanceId == "MS_ELIM";

        public string ScheduleNumber
        {
            get => Entity.ScheduleNumber.ToString();
            // The text must be an integer; int.Parse throws on anything else.
            set => Entity.ScheduleNumber = int.Parse(value);
        }

        public DateTime ScheduleTime
        {
            get => Entity.ScheduleTime;
            // The editor changes either the date or the time, never both. The part that differs
            // from the current value is taken, and seconds are always zeroed.
            set
            {
                // Same day: the hour and minute come from the new value. For example, 10 March
                // 09:00 set to 10 March 14:30 gives 10 March 14:30.
                if (Entity.ScheduleTime.Date == value.Date)
                {
                    Entity.ScheduleTime = new DateTime(Entity.ScheduleTime.Year, Entity.ScheduleTime.Month, Entity.ScheduleTime.Day, value.Hour, value.Minute, 0);
                }
                else
                {
                    // Different day: the new date is kept with the old hour and minute. For
                    // example, 10 March 09:00 set to 12 March 00:00 gives 12 March 09:00.
                    Entity.ScheduleTime = new DateTime(value.Year, value.Month, value.Day, Entity.ScheduleTime.Hour, Entity.ScheduleTime.Minute, 0);
                }

                RaisePropertyChanged(nameof(ScheduleTime));
                Save.RaiseCanExecuteChanged();
            }
        }

        public string Name
        {
            get => Entity.Name;
            set
            {
                // An unchanged value returns early, so a binding echo does not mark the name
                // dirty.
                if (Entity.Name == value) return;
                Entity.Name = value;
                _nameIsDirty = true;
                RaisePropertyChanged(nameof(Name));
                Save.RaiseCanExecuteChanged();
            }
        }

        public Distance Distance
        {
            get => Entity?.Distance;
            set
            {
                // Changing the distance can switch IsEliminationRace and the name pattern, so both
                // are raised and a suggestion is made.
                Entity.Distance = value;
                RaisePropertyChanged(nameof(Distance));
                RaisePropertyChanged(nameof(IsEliminationRace));
                SuggestName();
                Save.RaiseCanExecuteChanged();
            }
        }

        public StringEnum Category
        {
            // The collection's current item is the source of truth for display; the setter keeps
            // it and the entity in step.
            get => (StringEnum) CategoryCollection.CurrentItem;
            set
            {
                Entity.Category = (Categories) value.Value;
                CategoryCollection.MoveCurrentTo(value);
                RaisePropertyChanged(nameof(Category));
                SuggestName();
                Save.RaiseCanExecuteChanged();
            }
        }

        public StringEnum Division
        {
            get => (StringEnum) DivisionCollection.CurrentItem;
            set
            {
                // A null Value from the collection becomes a null division on the entity.
                Entity.Division = (Divisions?) value.Value;
                DivisionCollection.MoveCurrentTo(value);
                RaisePropertyChanged(nameof(Division));
                SuggestName();
            }
        }

        public StringEnum DistanceNumber
        {
            get => (StringEnum) DistanceNumberCollection.CurrentItem;
            set
            {
                // Null clears the number; otherwise the enum is cast to its int, 1 or 2.
                Entity.DistanceNumber = value.Value == null ? (int?) null : (int) (DistanceNumberChoice) value.Value;
                DistanceNumberCollection.MoveCurrentTo(value);
                RaisePropertyChanged(nameof(DistanceNumber));
                SuggestName();
            }
        }

        public Official Referee
        {
            get => Entity.Referee;
            set
            {
                Entity.Referee = value;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(Referee));
            }
        }

        public Official Starter
        {
            get => Entity.Starter;
            set
            {
                Entity.Starter = value;
                Save.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(Starter));
            }
        }

        public bool IsOfficial
        {
            get => Entity.IsOfficial;
            set
            {
                Entity.IsOfficial = value;
                RaisePropertyChanged(nameof(IsOfficial));
            }
        }

        /// <summary>
        /// Read from the application context, not from the competition.
        /// </summary>
        public bool HasWorldCupLicense => _appContext.HasWorldCupLicense;

        /// <summary>
        /// No entity-level error text is reported from here.
        /// </summary>
        public override string Error => null;

        protected override bool CanExecuteSaveCommand()
        {
            // Elimination races also need a valid configuration; other distances use only the base
            // rule.
            return base.CanExecuteSaveCommand() && (!IsEliminationRace || EliminationConfiguration.IsValid);
        }

        protected override void SaveCommand()
        {
            // Competitions that are not elimination races skip the elimination steps and save
            // directly.
            if (!IsEliminationRace)
            {
                base.SaveCommand();
                return;
            }

            if (!EliminationConfiguration.IsValid)
            {
                // Reached when Save is invoked despite an invalid configuration. The summary is
                // shown and nothing is saved.
                DialogService.ShowNotification(EliminationConfiguration.ValidationSummary, ResourceManager.GetString("EliminationConfigurationInvalidTitle"), MessageBoxImage.Warning);
                return;
            }

            // Chained confirmations: the cadence question comes first, then the timing-evidence
            // question, then the save. Answering anything but Yes ends the chain with nothing
            // saved.
            ConfirmNonstandardCadence(() => ConfirmEvidenceChange(SaveEliminationConfiguration));
        }

        private void ConfirmNonstandardCadence(Action continuation)
        {
            if (!EliminationConfiguration.RequiresCadenceConfirmation)
            {
                continuation();
                return;
            }

            DialogService.ShowConfirmation(
                ResourceManager.GetString("EliminationNonstandardCadenceWarningMessage"),
                ResourceManager.GetString("EliminationNonstandardCadenceWarningTitle"),
                MessageBoxImage.Question,
                result =>
                {
                    // Only an explicit Yes continues; any other result drops the save.
                    if (result.Result == ButtonResult.Yes) continuation();
                });
        }

        private void ConfirmEvidenceChange(Action continuation)
        {
            // Asks only when the configuration changed and recorded timing data exists for this
            // competition.
            if (!EliminationConfiguration.HasChanges || !HasTimingEvidence())
            {
                continuation();
                return;
            }

            DialogService.ShowConfirmation(
                ResourceManager.GetString("EliminationConfigurationTimingWarningMessage"),
                ResourceManager.GetString("EliminationConfigurationTimingWarningTitle"),
                MessageBoxImage.Question,
                result =>
                {
                    if (result.Result == ButtonResult.Yes) continuation();
                });
        }

        private bool HasTimingEvidence()
        {
            var competitionId = Entity.CompetitionId;
            // An id of 0 returns false without querying the database.
            if (competitionId == 0) return false;

            // Any pulse, clock lap, lap, or clock result with a time or status counts as evidence.
            // The checks run in order and stop at the first hit.
            return DbContext.Set<Pulse>().Any(x => x.CompetitionId == competitionId) ||
                   DbContext.Set<ClockLap>().Any(x => x.ClockResult.Result.CompetitionId == competitionId) ||
                   DbContext.Set<Lap>().Any(x => x.Result.CompetitionId == competitionId) ||
                   DbContext.Set<ClockResult>().Any(x => x.Result.CompetitionId == competitionId && (x.Time != null || x.Status != null));
        }

        private void SaveEliminationConfiguration()
        {
            var configuration = Entity.EliminationConfiguration;
            if (configuration == null)
            {
                // A competition without a configuration gets a new one, linked both ways and added
                // to the context.
                configuration = new CompetitionEliminationConfiguration { CompetitionId = Entity.CompetitionId, Competition = Entity };
                Entity.EliminationConfiguration = configuration;
                DbContext.Set<CompetitionEliminationConfiguration>().Add(configuration);
            }

            configuration.SourceEliminationSetId = EliminationConfiguration.SourceEliminationSetId;
            configuration.SourceEliminationSetVariantId = EliminationConfiguration.SourceEliminationSetVariantId;
            configuration.StartingSkaterCount = EliminationConfiguration.StartingSkaterCount;
            configuration.TotalLaps = EliminationConfiguration.TotalLaps;
            configuration.FinalistCount = EliminationConfiguration.FinalistCount;

            // A persisted round is kept only if some editable round has the same id, sequence and
            // elimination lap. All other persisted rounds are removed.
            var persistedRounds = configuration.Rounds.ToList();
            var editableRounds = persistedRounds
                .Where(existing => EliminationConfiguration.Rounds.Any(editable => CanUpdateRound(existing, editable)))
                .ToList();
            DbContext.Set<CompetitionEliminationRound>().RemoveRange(persistedRounds.Except(editableRounds));
            // Each editable round updates its matching persisted round or gets a new one. For
            // example, a persisted round with id 7, sequence 1 and lap 10, edited to lap 12, no
            // longer matches. It is removed and replaced by a new round.
            foreach (var editableRound in EliminationConfiguration.Rounds)
            {
                var persistedRound = editableRounds.FirstOrDefault(x => CanUpdateRound(x, editableRound));
                if (persistedRound == null)
                {
                    persistedRound = new CompetitionEliminationRound { CompetitionId = Entity.CompetitionId, EliminationConfiguration = configuration };
                    configuration.Rounds.Add(persistedRound);
                }

                persistedRound.Sequence = editableRound.Sequence;
                persistedRound.EliminationLap = editableRound.EliminationLap;
                persistedRound.PlannedEliminationCount = editableRound.PlannedEliminationCount;
            }

            // Runs last so the configuration and round changes go out with the competition in a
            // single save.
            base.SaveCommand();
        }

        internal static bool CanUpdateRound(CompetitionEliminationRound persisted, EditableEliminationRound editable)
        {
            // The sequence and elimination lap must match as well as the id, so changing either
            // one replaces the round instead of updating it.
            return persisted.CompetitionEliminationRoundId == editable.CompetitionEliminationRoundId &&
                   persisted.Sequence == editable.Sequence &&
                   persisted.EliminationLap == editable.EliminationLap;
        }

        private string ValidateDistance()
        {
            // Returns null when valid, otherwise the message.
            if (Distance != null) return null;
            return "Distance is required";
        }

        private string ValidateName()
        {
            if (!string.IsNullOrEmpty(Name)) return null;
            return "Name is required";
        }

        private void SuggestName(bool force=false)
        {
            // Automatic calls only touch new entities whose name the user has not typed; a forced
            // call always rebuilds.
            if (!force)
            {
                // Don't set name if not new or if name is dirty
                if (!IsNewEntity || _nameIsDirty) return;
            }

            string competitionName = $"{Entity.CategoryDisplayValue}" ?? "";

            // Individual distances add the total in metres, for example " 500m". Team sprint, mass
            // start and team pursuit add the distance name. Team relay and a missing distance add
            // nothing.
            switch (Distance?.DistanceType)
            {
                case DAL.Entities.DistanceType.IndividualDistance:
                    competitionName += $" {Distance.TotalDistance}m";
                    break;
                case DAL.Entities.DistanceType.TeamSprint:
                case DAL.Entities.DistanceType.MassStart:
                case DAL.Entities.DistanceType.TeamPursuit:
                    competitionName += $" {Distance.Name}";
                    break;
                case DAL.Entities.DistanceType.TeamRelay:
                    break;
            }

            if (Entity.DistanceNumber != null)
            {
                // For individual distances the distance number goes in front of the name.
                if (Distance?.DistanceType == DAL.Entities.DistanceType.IndividualDistance)
                    competitionName = Entity.NumberDisplayValue + " " + competitionName;

                if (IsEliminationRace)
                {
                    // For elimination races, number 1 appends " Final" and number 2 appends "
                    // Semi-Final", whatever the distance type.
                    if (Entity.DistanceNumber == 1 ) { competitionName += " Final"; }
                    if (Entity.DistanceNumber == 2 ) {  competitionName += " Semi-Final"; }
                }
            }

            if (Entity.Division != null)
                competitionName += $" {Entity.DivisionDisplayValue}";

            // Written to the entity directly rather than through Name, so a suggestion never sets
            // the dirty flag.
            Entity.Name = competitionName;
            RaisePropertyChanged(nameof(Name));
        }
    }
}
