/*
 * Drives a navigation view that creates, edits and deletes one individual record together with its
 * laps. Edits are held in EditableIndividualRecord and EditableIndividualRecordLap wrappers over
 * buffer structs, and StoreChanges copies the buffered values onto the entities. Choice lists are
 * loaded once in the constructor from a short-lived database context. Each save or delete opens a
 * new context for that operation. OnNavigatedTo reads the "ID" parameter: zero starts a new
 * record, and any other value loads an existing one. Lap times are recomputed from the passage
 * times whenever the lap list changes.
 */
namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels
{
	using FenraTor.Infrastructure;
	using FenraTor.Infrastructure.Abstract;
	using FenraTor.Infrastructure.CompetitionInformation;
	using Unity;
	using FenraTor.Infrastructure.Interfaces;
	using FenraTor.DAL.Abstract;
	using FenraTor.DAL.Entities;
	using FenraTor.Dialog.Modules.DatabaseModule.Support;
	using Prism.Commands;
	using Prism.Events;
	using Prism.Mvvm;
	using Prism.Regions;
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data.Entity;
	using System.Linq;
	using System.ComponentModel.DataAnnotations;

	public class IndividualRecordDetailViewModel : BindableBase, INavigationAware
	{
		/// <summary>
		/// Buffer for the record's editable values, kept apart from the entity until StoreChanges
		/// copies them across.
		/// </summary>
		public struct IndividualRecordData
        {
			public Distance Distance;
			public DateTime Date;
			public Skater Skater;
			public string EventName;
			public decimal? Time;
			public Track Track;
			public RecordTypes RecordType;
		}

		/// <summary>
		/// Buffer for one lap's editable values; RecordLapId is not used by StoreChanges.
		/// </summary>
		public struct LapRow
        {
			public int RecordLapId;
			public int Number;
			public decimal? Time;
			public decimal? PassageTime;
		}

		public class EditableIndividualRecord : EditableEntityBase<IndividualRecord, IndividualRecordData>
        {
			public EditableIndividualRecord(IndividualRecord entity) : base(entity)
			{
			}

			public EditableIndividualRecord(IndividualRecord entity, IndividualRecordData initialValues) : base(entity, initialValues)
			{
			}

			public RecordTypes RecordType
			{
				get => EditableData.RecordType;
				set => SetProperty(ref EditableData.RecordType, value);
			}

			public Distance Distance
			{
				get => EditableData.Distance;
				set => SetProperty(ref EditableData.Distance, value);
			}

			/// <summary>
			/// Time is nullable so that an empty field fails Required; the range allows up to one
			/// day in seconds.
			/// </summary>
			[Range(0, 24 * 3600, ErrorMessageResourceType = typeof(Dialog.Resources.I18N.Strings), ErrorMessageResourceName = nameof(Dialog.Resources.I18N.Strings.RecordTimeOutOfRange))]
            [Required(ErrorMessageResourceType = typeof(Dialog.Resources.I18N.Strings), ErrorMessageResourceName = nameof(Dialog.Resources.I18N.Strings.RecordTimeIsRequired))]
            public decimal? Time
			{
				get => EditableData.Time;
				set => SetProperty(ref EditableData.Time, value);
			}

			[Required(ErrorMessageResourceType = typeof(Dialog.Resources.I18N.Strings), ErrorMessageResourceName = nameof(Dialog.Resources.I18N.Strings.RecordDateIsRequired))]
			public DateTime Date
			{
				get => EditableData.Date;
				set => SetProperty(ref EditableData.Date, value);
			}

			[MaxLength(128, ErrorMessageResourceType = typeof(Dialog.Resources.I18N.Strings), ErrorMessageResourceName = nameof(Dialog.Resources.I18N.Strings.RecordEventNameMaxLength_ErrorMessage))]
			public string EventName
			{
				get => EditableData.EventName;
				set => SetProperty(ref EditableData.EventName, value);
			}

			[Required(ErrorMessageResourceType = typeof(Dialog.Resources.I18N.Strings), ErrorMessageResourceName = nameof(Dialog.Resources.I18N.Strings.RecordSkaterIsRequired))]
			public Skater Skater
			{
				get => EditableData.Skater;
				set => SetProperty(ref EditableData.Skater, value);
			}

			public Track Track
			{
				get => EditableData.Track;
				set => SetProperty(ref EditableData.Track, value);
			}

            /// <summary>
            /// The Skater and Track navigation properties are cleared and only the foreign keys are
            /// set. Adding the record in another context then does not also add the picked objects,
            /// which came from the constructor's context. A missing skater gives SkaterId 0, and a
            /// missing time is stored as 0.
            /// </summary>
            public override void StoreChanges(IndividualRecordData changes)
            {
				Entity.RecordType = changes.RecordType;
				Entity.Skater = null;
				Entity.SkaterId = changes.Skater?.PersonId ?? 0;
				Entity.Track = null;
				Entity.TrackId = changes.Track?.TrackId ?? null;
				Entity.Time = changes.Time ?? 0;
				Entity.EventName = changes.EventName;
				Entity.Date = changes.Date;
				Entity.Distance = changes.Distance;
			}
        }

		public class EditableIndividualRecordLap : EditableEntityBase<RecordLap, LapRow>
		{
			public EditableIndividualRecordLap(RecordLap entity) : base(entity)
			{
			}

            public EditableIndividualRecordLap(RecordLap entity, LapRow initialValues) : base(entity, initialValues)
            {
            }

			[Range(0, 9999, ErrorMessage = "Lap number should be at least zero")]
			public int Number
			{
				get => EditableData.Number;
				set => SetProperty(ref EditableData.Number, value);
			}

			[Range(0, 9999, ErrorMessageResourceType = typeof(Dialog.Resources.I18N.Strings), ErrorMessageResourceName = nameof(Dialog.Resources.I18N.Strings.RecordTimeOutOfRange))]
			public decimal? Time
			{
				get => EditableData.Time;
				set => SetProperty(ref EditableData.Time, value);
			}

            /// <summary>
            /// Passage time is required because RecalculateLapTimes derives each lap's Time from
            /// it.
            /// </summary>
            [Required]
            [Range(0, 24 * 3600, ErrorMessageResourceType = typeof(Dialog.Resources.I18N.Strings), ErrorMessageResourceName = nameof(Dialog.Resources.I18N.Strings.RecordTimeOutOfRange))]
            public decimal? PassageTime
			{
				get => EditableData.PassageTime;
				set => SetProperty(ref EditableData.PassageTime, value);
			}

            /// <summary>
            /// Null passage or lap times are stored as 0.
            /// </summary>
            public override void StoreChanges(LapRow changes)
            {
				Entity.Number = changes.Number;
				Entity.PassageTime = changes.PassageTime ?? 0;
				Entity.Time = changes.Time ?? 0;
			}
        }

		private readonly IAppContext _appContext;
		private readonly IEventAggregator _eventAggregator;

		private EditableIndividualRecord _record;
		private BindingList<EditableIndividualRecordLap> _laps;

		/// <summary>
		/// May be left unset, so every call on it is null-conditional.
		/// </summary>
		[OptionalDependency]
		public ICompetitionInformationInvalidation InformationInvalidation { get; set; }

		public IndividualRecordDetailViewModel(IAppContext appContext, IEventAggregator eventAggregator)
		{
			_appContext = appContext;
			_eventAggregator = eventAggregator;
			SaveCommand = new DelegateCommand(ExecuteSave, CanExecuteSave);
			DeleteCommand = new DelegateCommand(ExecuteDelete, CanExecuteDelete);
			// AddingNew supplies numbered laps for new grid rows, and ListChanged keeps the lap
			// times derived from the passage times.
			_laps = new BindingList<EditableIndividualRecordLap>();
			_laps.AddingNew += LapsOnAddingNew;
			_laps.ListChanged += LapsOnListChanged;
			EditableLaps = System.Windows.Data.CollectionViewSource.GetDefaultView(_laps);
			// Individual records are kept on individual distances only.
			DistanceChoices = new System.Windows.Data.ListCollectionView(Distance.All().Where(x => x.DistanceType == DistanceType.IndividualDistance).ToList());
			RecordTypeChoices = new System.Windows.Data.ListCollectionView(RecordTypeHelper.GetRecordTypes());
			using (var d = appContext.GetDbContext())
			{
				TrackChoices = new System.Windows.Data.ListCollectionView(d.Set<Track>().OrderBy(x => x.Name).ToList());
				SkaterChoices = new System.Windows.Data.ListCollectionView(d.Set<Skater>().Where(x => x.IsActive)
					.OrderBy(x => x.LastName).ThenBy(x => x.FirstName).ToList());
			}
		}

        public EditableIndividualRecord Record
        {
            get => _record;
            set => SetProperty(ref _record, value);
        }

		public DelegateCommand SaveCommand { get; }

		public DelegateCommand DeleteCommand { get; }

		public ICollectionView EditableLaps { get; }

		public ICollectionView TrackChoices { get; }

		public ICollectionView SkaterChoices { get; }

		public ICollectionView RecordTypeChoices { get; }

		public ICollectionView DistanceChoices { get; }

		private void ExecuteDelete()
		{
			using (var d = _appContext.GetDbContext())
			{
				// Looked up through the Record base set, so deleting by id works for the stored
				// record.
				var record = d.Set<Record>().Find(Record.Entity.RecordId);
				if (record != null)
				{
					d.Set<Record>().Remove(record);
					// The deleted id is published before SaveChanges runs.
					_eventAggregator.GetEvent<RecordDeletedEvent>().Publish(record.RecordId);
				}

				d.SaveChanges();
				InformationInvalidation?.Persisted(Record.Entity);
			}

			// After a delete the view falls back to an empty new record, so Delete becomes
			// disabled.
			InitNewRecord();
			DeleteCommand.RaiseCanExecuteChanged();
			SaveCommand.RaiseCanExecuteChanged();
		}

		private bool CanExecuteSave()
        {
            // A null lap list counts as not savable, and any lap with an error also disables Save.
            return (Record != null) &&
                string.IsNullOrEmpty(Record.Error) &&
                (Record.Skater != null) &&
                Record.Time.HasValue &&
                (_laps?.All(l => string.IsNullOrWhiteSpace(l.Error)) ?? false);
        }

        private void LapsOnAddingNew(object sender, AddingNewEventArgs e)
        {
            // A new lap is numbered one past the current count; for example, with three laps the
            // next one is 4.
            var newLap = new EditableIndividualRecordLap(new RecordLap() {Number = _laps.Count + 1});
            e.NewObject = newLap;
        }

        private void RecalculateLapTimes()
        {
            // Laps are walked in Number order. Each lap's Time is its passage minus the previous
            // passage. Passages 10.5, 20.3 and 31.0 give 10.5, 9.8 and 10.7. A null passage gives
            // a null Time, and the next lap is then measured from 0.
            decimal lastPassageTime = default;
            foreach (var lap in _laps.OrderBy(l => l.Number))
            {
                lap.Time = (lap.PassageTime - lastPassageTime);
                lastPassageTime = lap.PassageTime ?? 0;
            }
        }

        private void ExecuteSave()
		{
			// The edit is ended first so that validation and the entity reflect the latest values;
			// if errors remain, nothing is written.
			Record.EndEdit();
			if (!string.IsNullOrEmpty(Record.Error))
			{
				return;
			}

			using (var d = _appContext.GetDbContext())
			{
                // RecordId 0 marks a record that has not been stored yet.
                if (Record.Entity.RecordId == 0)
                {
                    d.Set<IndividualRecord>().Add(Record.Entity);
                }
                else
                {
                    d.Entry(Record.Entity).State = EntityState.Modified;
                }
				// The record is saved first so that a new record has its generated RecordId before
				// the laps are linked to it.
				d.SaveChanges();

				InformationInvalidation?.Persisted(Record.Entity);

				var lapNumbers = _laps.Select(l => l.Number).ToArray();
                // Stored laps whose number is no longer in the list are removed; for example,
                // stored laps 1, 2 and 3 with list laps 1 and 2 remove lap 3.
                d.Set<RecordLap>().RemoveRange(d.Set<RecordLap>().Where(l => (l.RecordId == Record.Entity.RecordId) && lapNumbers.All(x => x != l.Number)));
                foreach (var lap in _laps)
                {
					lap.Entity.RecordId = Record.Entity.RecordId;
                    if (lap.Entity.RecordLapId == 0)
                    {
                        d.Set<RecordLap>().Add(lap.Entity);
                    }
                    else
                    {
                        d.Entry(lap.Entity).State = EntityState.Modified;
                    }
				}

				d.SaveChanges();
			}

			DeleteCommand.RaiseCanExecuteChanged();
			// Listeners get the saved entity only after both SaveChanges calls have completed.
			_eventAggregator.GetEvent<RecordSavedEvent>().Publish(Record.Entity);
		}

		public void OnNavigatedTo(NavigationContext navigationContext)
		{
			var recordNumber = navigationContext.Parameters.GetValue<int>("ID");
			// A load failure is only logged, and the commands are still refreshed below.
			try
			{
				if (recordNumber == 0)
				{
					InitNewRecord();
				}
				else
				{
					InitEditRecord(recordNumber);
				}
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
			using (var d = _appContext.GetDbContext())
			{
				// Only individual records are edited here; an id of another record type leaves
				// Record and its laps unchanged.
				if (d.Set<Record>().Find(recordId) is IndividualRecord record)
				{
					_laps.Clear();
					Record = new EditableIndividualRecord(record, new IndividualRecordData
					{
						// The choice lists' own objects, so the pickers show the stored values.
						Skater = SkaterChoices.Cast<Skater>().FirstOrDefault(x => x.PersonId == record.SkaterId) ?? record.Skater,
						Track = TrackChoices.Cast<Track>().FirstOrDefault(x => x.TrackId == record.TrackId) ?? record.Track,
						Time = record.Time,
						Distance = record.Distance,
						Date = record.Date,
						EventName = record.EventName,
						RecordType = record.RecordType
					});

					var laps = d.Set<RecordLap>().Where(r => r.RecordId == recordId).OrderBy(r => r.Number).ToList()
						.Select(r => new EditableIndividualRecordLap(r)).ToList();
					_laps.AddRange(laps);
				}
			}

            // Each new Record gets its own handler, so any field edit re-evaluates whether Save is
            // enabled.
            Record.PropertyChanged += (sender, args) => SaveCommand.RaiseCanExecuteChanged();
		}

		private void InitNewRecord()
		{
			// New records start as world records dated today, with a preset distance and no laps.
			Record = new EditableIndividualRecord(new IndividualRecord() {RecordType = RecordTypes.World}, new IndividualRecordData()
			{
				Date = DateTime.Today,
				Distance = new Distance("ID_500"),
				RecordType = RecordTypes.World,
				
			});
            _laps.Clear();

			Record.PropertyChanged += (sender, args) => SaveCommand.RaiseCanExecuteChanged();
		}

		public bool IsNavigationTarget(NavigationContext navigationContext)
		{
			// Returning true makes every navigation to this view reuse this same instance, which
			// OnNavigatedTo then reloads.
			return true;
		}

		public void OnNavigatedFrom(NavigationContext navigationContext)
		{
		}

		private bool CanExecuteDelete()
		{
			// Only a record that has already been stored can be deleted.
			return (Record?.Entity?.RecordId ?? 0) != 0;
		}

		private void LapsOnListChanged(object sender, ListChangedEventArgs args)
		{
			RecalculateLapTimes();
		}
	}
}
