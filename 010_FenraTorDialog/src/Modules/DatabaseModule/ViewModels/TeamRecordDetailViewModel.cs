/*
 * Backs an editor for one team record and its laps. Navigating here with an "ID" of 0 starts a
 * blank record; any other id loads that team record, or falls back to a blank one if it is missing
 * or not a team record. Edits go into an EditableTeamRecord wrapper and a BindingList of lap rows.
 * Save calls EndEdit, then writes the record and afterwards its laps in one database context.
 * Delete removes the record, publishes RecordDeletedEvent and resets to a blank record. Choice
 * lists are built once in the constructor, and lap times are recomputed from cumulative passage
 * times whenever the lap list changes.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Windows.Data;
using Prism;
using Prism.Commands;
using Prism.Common;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using FenraTor.Dialog.Modules.DatabaseModule.Support;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Abstract;
using FenraTor.Infrastructure.Interfaces;
using Unity;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure.CompetitionInformation;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels
{
    public class TeamRecordDetailViewModel : BindableBase, INavigationAware
    {
        private readonly IAppContext _appContext;
        private readonly IEventAggregator _eventAggregator;
        
        /// <summary>
        /// Injected as a property by Unity only when registered, so every use goes through the
        /// null-conditional operator.
        /// </summary>
        [OptionalDependency]
        public ICompetitionInformationInvalidation InformationInvalidation { get; set; }
        
        private EditableTeamRecord _record;

        /// <summary>
        /// A BindingList so that AddingNew can number new rows and ListChanged can trigger
        /// recalculation; EditableLaps is the view over this same list.
        /// </summary>
        private BindingList<IndividualRecordDetailViewModel.EditableIndividualRecordLap> _laps;

        public EditableTeamRecord Record
        {
            get => _record;
            set => SetProperty(ref _record, value);
        }

        public DelegateCommand SaveCommand { get; }
        public DelegateCommand DeleteCommand { get; }

        public ICollectionView TrackChoices { get; }

        public ICollectionView CountryChoices { get; }

        public ICollectionView RecordTypeChoices { get; }

        public ICollectionView DistanceChoices { get; }

        public ICollectionView CategoryChoices { get; }

        public ICollectionView EditableLaps { get; }

        /// <summary>
        /// Walks laps in Number order and sets each lap's time to its passage time minus the
        /// previous passage time. Example: passages 25.0, 52.3 and 80.1 give 25.0, 27.3 and 27.8. A
        /// null passage makes that lap's time null, and the next lap is then measured from zero.
        /// </summary>
        private void RecalculateLapTimes()
        {
            decimal prevPassage = decimal.Zero;
            foreach (var lap in _laps.OrderBy((l) => l.Number))
            {
                lap.Time = lap.PassageTime - prevPassage;
                prevPassage = lap.PassageTime ?? decimal.Zero;
            }
        }

        /// <summary>
        /// Supplies the row the grid adds, numbered one past the current count; with three rows,
        /// the new one is lap 4.
        /// </summary>
        private void LapsOnAddingNew(object sender, AddingNewEventArgs e)
        {
            var newLap = new IndividualRecordDetailViewModel.EditableIndividualRecordLap(new RecordLap()
            {
                Number = _laps.Count + 1
            });

            e.NewObject = newLap;
        }

        /// <summary>
        /// The record is looked up again in a fresh context. If it is gone, nothing is removed and
        /// no event is published, but SaveChanges and Persisted still run. The event is published
        /// before SaveChanges.
        /// </summary>
        private void ExecuteDelete()
        {
            using (IDbContext dbContext = _appContext.GetDbContext())
            {
                var record = dbContext.Set<DAL.Entities.Record>().Find(Record.Entity.RecordId);
                if (record is not null)
                {
                    dbContext.Set<DAL.Entities.Record>().Remove(record);
                    _eventAggregator.GetEvent<RecordDeletedEvent>().Publish(record.RecordId);
                }

                dbContext.SaveChanges();

                InformationInvalidation?.Persisted(Record.Entity);
            }

            // Resets to a blank record with RecordId 0, which disables Delete once the commands
            // re-query.
            InitNewRecord();
            DeleteCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Save needs no validation errors, a time and a country; a blank record has neither, so
        /// Save starts disabled.
        /// </summary>
        private bool CanExecuteSave()
        {
            return Record is not null && 
                   string.IsNullOrEmpty(Record.Error) &&
                   Record.Time is {} &&
                   Record.Country is not null;
        }

        private void ExecuteSave()
        {
            Record.EndEdit();

            // If errors remain after ending the edit, nothing is written.
            if (!string.IsNullOrEmpty(Record.Error))
                return;
            
            using (IDbContext dbContext = _appContext.GetDbContext())
            {
                // A RecordId of 0 means the record was never stored, so it is inserted; otherwise
                // the detached entity is attached as modified.
                if (Record.Entity.RecordId == 0)
                    dbContext.Set<TeamRecord>().Add(Record.Entity);
                else
                    dbContext.Entry(Record.Entity).State = EntityState.Modified;

                // The record is saved before the laps so that a newly inserted record has its
                // RecordId to copy onto them.
                dbContext.SaveChanges();
                
                InformationInvalidation?.Persisted(Record.Entity);

                // remove all laps that are not in the model
                var lapNumbers = _laps.Select((l) => l.Number).ToArray();
                // Deletes stored laps whose number no longer appears in the list; with laps 1–4
                // stored and rows 1–3 kept, lap 4 is removed.
                dbContext.Set<RecordLap>().RemoveRange(
                    dbContext.Set<RecordLap>().Where((l) => l.RecordId == Record.Entity.RecordId && lapNumbers.All(x => x != l.Number)));

                // Every row is tied to the record's id. Rows with RecordLapId 0 are inserted and
                // the rest are updated.
                foreach (var lap in _laps)
                {
                    lap.Entity.RecordId = Record.Entity.RecordId;

                    if (lap.Entity.RecordLapId == 0)
                        dbContext.Set<RecordLap>().Add(lap.Entity);
                    else
                        dbContext.Entry(lap.Entity).State = EntityState.Modified;
                }

                dbContext.SaveChanges();
            }
            
            DeleteCommand.RaiseCanExecuteChanged();

            // Listeners hear about the save only after both SaveChanges calls have succeeded.
            _eventAggregator.GetEvent<RecordSavedEvent>().Publish(Record.Entity);
        }

        public TeamRecordDetailViewModel(IAppContext appContext, IEventAggregator eventAggregator)
        {
            _appContext = appContext;
            _eventAggregator = eventAggregator;
            
            SaveCommand = new DelegateCommand(ExecuteSave, CanExecuteSave);
            // Delete is enabled only for a record that already has a database id.
            DeleteCommand = new DelegateCommand(ExecuteDelete, () => (Record?.Entity?.RecordId ?? 0) != 0);

            _laps = new BindingList<IndividualRecordDetailViewModel.EditableIndividualRecordLap>();
            _laps.AddingNew += LapsOnAddingNew;
            // Every add, removal, reset or item change recomputes all lap times.
            _laps.ListChanged += (obj, args) => RecalculateLapTimes();
            EditableLaps = CollectionViewSource.GetDefaultView(_laps);

            // Distance and country are complex types, listed from their own catalogues; only the
            // tracks come from the database.
            DistanceChoices = new ListCollectionView(DAL.Entities.Distance.All().Where(x =>
                    x.DistanceType == DistanceType.TeamSprint || x.DistanceType == DistanceType.TeamPursuit || x.DistanceType == DistanceType.TeamRelay)
                .OrderBy(x => x.TotalDistance).ToList());
            CountryChoices = new ListCollectionView(Country.All().ToList());
            // The track list is materialised with ToList while the short-lived context is still
            // open.
            using (var dbContext = appContext.GetDbContext())
            {
                TrackChoices = new ListCollectionView(dbContext.Set<Track>().OrderBy(x => x.Name).ToList());
            }

            CategoryChoices = new ListCollectionView(CategoryHelper.GetCategories());
            RecordTypeChoices = new ListCollectionView(RecordTypeHelper.GetRecordTypes());
        }

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            // An id of 0 selects a new record.
            var recordId = navigationContext.Parameters.GetValue<int>("ID");

            // A failed load is only logged. The editor keeps whatever state it reached, and the
            // commands are still refreshed below.
            try
            {
                if (recordId == 0)
                    InitNewRecord();
                else
                    InitEditRecord(recordId);
            }
            catch (Exception e)
            {
                FenraTorEventSource.Log.Warning(e.Message);
            }
            
            SaveCommand.RaiseCanExecuteChanged();
            DeleteCommand.RaiseCanExecuteChanged();
        }

        private void InitEditRecord(int recordId)
        {
            // Cleared first so that laps from the previous record never stay when a different id
            // is opened.
            _laps.Clear();
            
            using (var dbContext = _appContext.GetDbContext())
            {
                // Only team records are edited here; an id for any other record type, or one that
                // no longer exists, opens the editor for a new record instead.
                if (dbContext.Set<DAL.Entities.Record>().Find(recordId) is TeamRecord record)
                {
                    Record = new EditableTeamRecord(record, new TeamRecordData()
                    {
                        TeamName = record.Name,
                        // The choice list's own object, so the picker shows the stored track.
                        Track = TrackChoices.Cast<Track>().FirstOrDefault(x => x.TrackId == record.TrackId) ?? record.Track,
                        Time = record.Time,
                        Distance = record.Distance,
                        Date = record.Date,
                        EventName = record.EventName,
                        RecordType = record.RecordType,
                        Country = record.Country,
                        Category = record.Category,
                    });

                    // Load the laps afterwards
                    var laps = dbContext.Set<RecordLap>()
                        .Where((r) => r.RecordId == recordId)
                        .OrderBy((r) => r.Number)
                        .ToList()
                        .Select((r) => new IndividualRecordDetailViewModel.EditableIndividualRecordLap(r))
                        .ToList();

                    // Each added lap raises ListChanged, so lap times are recomputed from the
                    // loaded passages.
                    _laps.AddRange(laps);

                    (Record as BindableBase).PropertyChanged += (sender, args) => SaveCommand.RaiseCanExecuteChanged();
                }
                else
                {
                    InitNewRecord();
                }
            }
        }

        private void InitNewRecord()
        {
            // Record type and category are set on both the entity and the editable copy. Time and
            // country stay empty, so Save remains disabled until both are entered.
            Record = new EditableTeamRecord(new TeamRecord()
            {
                RecordType = RecordTypes.World,
                Category = Categories.Men,
            }, new TeamRecordData()
            {
                Date = DateTime.Today,
                Distance = new DAL.Entities.Distance("TS_3LAPS"),
                RecordType = RecordTypes.World,
                Category = Categories.Men,
            });
            
            // Clears the laps of any previously shown record; ListChanged then recomputes times
            // over an empty list.
            _laps.Clear();

            (Record as BindableBase).PropertyChanged += (sender, args) => SaveCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Always true, so navigation reuses this instance and OnNavigatedTo reloads it with the
        /// new id.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext)
        {
            return true;
        }

        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        /// <summary>
        /// Each property reads and writes a field of the EditableData struct through SetProperty,
        /// which raises PropertyChanged; the validation attributes drive the Error string that
        /// CanExecuteSave and ExecuteSave check.
        /// </summary>
        public class EditableTeamRecord : EditableEntityBase<TeamRecord, TeamRecordData>
        {
            public EditableTeamRecord(TeamRecord entity) : base(entity)
            {
            }

            public EditableTeamRecord(TeamRecord entity, TeamRecordData initialValues) : base(entity, initialValues)
            {
            }

            #region Editable properties
            
            public RecordTypes RecordType
            {
                get => EditableData.RecordType;
                set => SetProperty(ref EditableData.RecordType, value);
            }

            public DAL.Entities.Distance Distance
            {
                get => EditableData.Distance;
                set => SetProperty(ref EditableData.Distance, value);
            }

            /// <summary>
            /// Accepts 0 to 86400 (1440 × 60) inclusive.
            /// </summary>
            [Range(0, 1440*60,
                ErrorMessageResourceName = nameof(Strings.RecordTimeOutOfRange), 
                ErrorMessageResourceType = typeof(Strings))]
            [Required(
                ErrorMessageResourceName = nameof(Strings.RecordTimeIsRequired), 
                ErrorMessageResourceType = typeof(Strings))]
            public decimal? Time
            {
                get => EditableData.Time;
                set => SetProperty(ref EditableData.Time, value);
            }

            [Required(
                ErrorMessageResourceName = nameof(Strings.RecordDateIsRequired), 
                ErrorMessageResourceType = typeof(Strings))]
            public DateTime Date
            {
                get => EditableData.Date;
                set => SetProperty(ref EditableData.Date, value);
            }

            /// <summary>
            /// At most 128 characters.
            /// </summary>
            [MaxLength(128, 
                ErrorMessageResourceName = nameof(Strings.RecordEventNameMaxLength_ErrorMessage), 
                ErrorMessageResourceType = typeof(Strings))]
            public string EventName
            {
                get => EditableData.EventName;
                set => SetProperty(ref EditableData.EventName, value);
            }

            [Required(
                ErrorMessageResourceName = nameof(Strings.RecordCountryIsRequired), 
                ErrorMessageResourceType = typeof(Strings))]
            public Country Country
            {
                get => EditableData.Country;
                set => SetProperty(ref EditableData.Country, value);
            }

            public Track Track
            {
                get => EditableData.Track;
                set => SetProperty(ref EditableData.Track, value);
            }

            public Categories Category
            {
                get => EditableData.Category;
                set => SetProperty(ref EditableData.Category, value);
            }

            [Required(
                ErrorMessageResourceName = nameof(Strings.TeamNameIsRequired), 
                ErrorMessageResourceType = typeof(Strings))]
            public string TeamName
            {
                get => EditableData.TeamName;
                set => SetProperty(ref EditableData.TeamName, value);
            }

            #endregion

            /// <summary>
            /// Copies the edited values onto the entity. Clearing the Track navigation and setting
            /// only TrackId stops Add from also inserting the track object, which was loaded by
            /// another context, as a new row. A missing track gives a null TrackId, and a missing
            /// time is stored as 0.
            /// </summary>
            public override void StoreChanges(TeamRecordData changes)
            {
                Entity.Track = null;
                Entity.TrackId = changes.Track?.TrackId;
                Entity.Time = changes.Time ?? 0;
                Entity.EventName = changes.EventName;
                Entity.Date = changes.Date;
                Entity.Distance = changes.Distance;
                Entity.Country = changes.Country;
                Entity.Name = changes.TeamName;
                Entity.Category = changes.Category;
                Entity.RecordType = changes.RecordType;
            }
        }

        /// <summary>
        /// Public fields rather than properties, so they can be passed by ref to SetProperty.
        /// </summary>
        public struct TeamRecordData
        {
            public string TeamName;
            public DAL.Entities.Distance Distance;
            public DateTime Date;
            public string EventName;
            public decimal? Time;
            public Track Track;
            public RecordTypes RecordType;
            public Country Country;
            public Categories Category;
        }
    }
}
