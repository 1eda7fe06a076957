/*
 * Backs a dialog for browsing skaters and editing their personal-best records. The constructor
 * loads every skater once, paired with any competitor entry in the selected event and with its
 * personal records, into SkaterRow objects shown through a filtered, sortable view. Choosing a
 * skater fills a BindingList of EditablePersonalBest wrappers from the database. Each wrapper's
 * StoredChanges event saves it, grid deletions remove the matching database rows, and both paths
 * then rebuild the row's per-distance flags. Each database operation opens and disposes its own
 * context obtained from the application context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Data;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.DAL;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Abstract;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using IDbContext = FenraTor.DAL.Abstract.IDbContext;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

public class PersonalBestListViewModel : ViewModel, IDialogAware
{
    /// <summary>
    /// Editable copy of one record's values; StoreChanges copies them onto the IndividualRecord
    /// entity.
    /// </summary>
    internal struct RecordData
    {
        public decimal? RecordTime;
        public string EventName;
        public DateTime Date;
        public Distance Distance;
    }

    /// <summary>
    /// One grid row per skater, or per skater and event competitor pair, flagging which distances
    /// have a personal record.
    /// </summary>
    public class SkaterRow : BindableBase
    {
        private readonly Skater _skater;
        /// <summary>
        /// Keyed by a distance's TotalDistance; a true entry means a record at that distance
        /// exists.
        /// </summary>
        private readonly Dictionary<int, bool> _hasPersonalRecords = new();

        /// <summary>
        /// Number comes from the event competitor and stays null when the skater is not entered,
        /// which ShowOnlyCompetitors relies on. Only records of individual distances set flags, and
        /// one without TotalDistance is stored under -1, a key no property reads.
        /// </summary>
        public SkaterRow(Skater skater, IndividualCompetitor? competitor, IEnumerable<IndividualRecord> records)
        {
            _skater = skater;
            Number = competitor?.CNR;
            foreach (var record in records.Where(x => x.Distance.DistanceType == DistanceType.IndividualDistance))
            {
                _hasPersonalRecords[record.Distance.TotalDistance ?? -1] = true;
            }
        }
        public Genders Gender => _skater.Gender;
        public int? Number { get; set; }
        public int SkaterId => _skater.PersonId;
        public string FirstName => _skater.FirstName;
        public string LastName => _skater.LastName;
        public Country Country => _skater.Country;

        /// <summary>
        /// Each HasXPersonalBest property reads and writes one key of _hasPersonalRecords and
        /// raises PropertyChanged only when the stored flag changes; the five properties below
        /// follow the same pattern.
        /// </summary>
        public bool Has500MPersonalBest
        {
            get => _hasPersonalRecords.GetValue(500);
            set
            {
                if (value == _hasPersonalRecords.GetValue(500)) return;
                _hasPersonalRecords[500] = value;
                RaisePropertyChanged();
            }
        }
        public bool Has1000MPersonalBest
        {
            get => _hasPersonalRecords.GetValue(1000);
            set
            {
                if (value == _hasPersonalRecords.GetValue(1000)) return;
                _hasPersonalRecords[1000] = value;
                RaisePropertyChanged();
            }
        }
        public bool Has1500MPersonalBest
        {
            get => _hasPersonalRecords.GetValue(1500);
            set
            {
                if (value == _hasPersonalRecords.GetValue(1500)) return;
                _hasPersonalRecords[1500] = value;
                RaisePropertyChanged();
            }
        }
        public bool Has3000MPersonalBest
        {
            get => _hasPersonalRecords.GetValue(3000);
            set
            {
                if (value == _hasPersonalRecords.GetValue(3000)) return;
                _hasPersonalRecords[3000] = value;
                RaisePropertyChanged();
            }
        }
        public bool Has5000MPersonalBest
        {
            get => _hasPersonalRecords.GetValue(5000);
            set
            {
                if (value == _hasPersonalRecords.GetValue(5000)) return;
                _hasPersonalRecords[5000] = value;
                RaisePropertyChanged();
            }
        }
        public bool Has10000MPersonalBest
        {
            get => _hasPersonalRecords.GetValue(10000);
            set
            {
                if (value == _hasPersonalRecords.GetValue(10000)) return;
                _hasPersonalRecords[10000] = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Replaces all flags from a fresh set of records. The dictionary is changed directly
        /// rather than through the setters, so all six properties are announced afterwards for the
        /// grid to re-read. Here records are not filtered by distance type, and a missing
        /// TotalDistance maps to 0.
        /// </summary>
        public void SetPersonalBests(IndividualRecord[] individualRecords)
        {
            _hasPersonalRecords.Clear();
            foreach (IndividualRecord record in individualRecords)
            {
                _hasPersonalRecords[record.Distance.TotalDistance ?? 0] = true;
            }
            
            RaisePropertyChanged(nameof(Has500MPersonalBest));
            RaisePropertyChanged(nameof(Has1000MPersonalBest));
            RaisePropertyChanged(nameof(Has1500MPersonalBest));
            RaisePropertyChanged(nameof(Has3000MPersonalBest));
            RaisePropertyChanged(nameof(Has5000MPersonalBest));
            RaisePropertyChanged(nameof(Has10000MPersonalBest));
        }
    }
    
    /// <summary>
    /// Wraps one IndividualRecord for in-grid editing; the properties edit the RecordData copy and
    /// StoreChanges writes it onto the entity.
    /// </summary>
    internal class EditablePersonalBest : EditableEntityBase<IndividualRecord, RecordData>
    {
        public EditablePersonalBest(IndividualRecord entity, RecordData initialValues) : base(entity, initialValues)
        {
            // The distance picker offers only individual distances.
            DistanceChoices = CollectionViewSource.GetDefaultView(Distance.All().Where(x => x.DistanceType == DistanceType.IndividualDistance));
            // Modified is false for a new wrapper; only StoreChanges turns it on.
            Modified = false;
        }
        public bool Modified { get; private set; }
        public ICollectionView DistanceChoices { get; }
        
        public Distance? Distance
        {
            get => EditableData.Distance;
            set => SetProperty(ref EditableData.Distance, value!);
        }

        /// <summary>
        /// RecordTime is required and must lie between 0 and 24 × 3600 = 86400 inclusive; the
        /// messages come from the localized Strings resources.
        /// </summary>
        [Range(0, 24 * 3600, ErrorMessageResourceName = nameof(Strings.RecordTimeOutOfRange), ErrorMessageResourceType = typeof(Strings))]
        [Required(ErrorMessageResourceName = nameof(Strings.RecordTimeIsRequired), ErrorMessageResourceType = typeof(Strings))]
        public decimal? RecordTime
        {
            get => EditableData.RecordTime;
            set => SetProperty(ref EditableData.RecordTime, value);
        }

        public DateTime Date
        {
            get => EditableData.Date;
            set => SetProperty(ref EditableData.Date, value);
        }

        /// <summary>
        /// EventName may hold at most 128 characters.
        /// </summary>
        [MaxLength(128, ErrorMessageResourceName = nameof(Strings.RecordEventNameMaxLength_ErrorMessage), ErrorMessageResourceType = typeof(Strings))]
        public string EventName
        {
            get => EditableData.EventName;
            set => SetProperty(ref EditableData.EventName, value!);
        }
        /// <summary>
        /// Validates all four edited properties, then counts the wrapper as valid only when the
        /// Error text is empty, so one failing property keeps NewPbOnStoredChanges from saving.
        /// </summary>
        public bool IsValid
        {
            get
            {
                ValidateProperty(nameof(Distance), Distance);
                ValidateProperty(nameof(Date), Date);
                ValidateProperty(nameof(EventName), (object)EventName);
                ValidateProperty(nameof(RecordTime), RecordTime);

                return string.Empty == Error;
            }
        }
        /// <summary>
        /// Copies the edited values onto the entity; a null RecordTime is written as 0.
        /// </summary>
        public override void StoreChanges(RecordData changes)
        {
            Entity.Time = changes.RecordTime ?? 0;
            Entity.EventName = changes.EventName;
            Entity.Date = changes.Date;
            Entity.Distance = changes.Distance;

            Modified = true;
        }
    }

    private readonly IFenraTorContext _appContext;
    /// <summary>
    /// Holds only the selected skater's records; cleared and refilled on every selection change.
    /// </summary>
    private readonly BindingList<EditablePersonalBest> _editablePersonalBests = [];
    /// <summary>
    /// Database value of the personal record type; every record query in this class filters on it,
    /// so other record types are not shown, changed or deleted here.
    /// </summary>
    private readonly string _recordType = DbEnum.GetDbValue(RecordTypes.Personal);
    private readonly ObservableCollection<SkaterRow> _skaters;

    private string _nameSearchFilter = string.Empty;
    /// <summary>
    /// Empty means no country filter; the first CountryChoices entry is also the empty string, so
    /// picking it clears the filter.
    /// </summary>
    private string _selectedCountryFilter = "";
    private string _selectedGenderFilter = "";
    private SkaterRow? _selectedSkaterRow;
    private bool _showOnlyCompetitors;
    private string _title = null!;

    public PersonalBestListViewModel(IFenraTorContext appContext)
    {
        _appContext = appContext;
        using (IDbContext dbContext = appContext.GetDbContext())
        {
            // Without a selected event, eventId 0 is used for the competitor queries.
            int eventId = appContext.SelectedEvent?.EventId ?? 0;
            dbContext.Set<Competitor>().Where(x => x.EventId == eventId).Load();
            // GroupJoin with SelectMany and DefaultIfEmpty is a left join: a skater with no
            // competitor in the event yields one entry with a null competitor, and one with
            // several competitors yields one entry each. The second GroupJoin attaches the
            // personal records, and ToList runs the query before SkaterRow objects are built in
            // memory.
            var itemSource = dbContext.Set<Skater>()
                .Include(x => x.Records)
                .GroupJoin(
                    dbContext.Set<IndividualCompetitor>().Where(x => x.EventId == eventId),
                    skater => skater.PersonId,
                    competitor => competitor.SkaterId,
                    (skater, cs) => new { skater, cs })
                .SelectMany(
                    t => t.cs.DefaultIfEmpty(),
                    (t, competitor) => new { t.skater, competitor })
                .GroupJoin(
                    dbContext.Set<IndividualRecord>().Where(x => x.RecordTypeDbValue == _recordType) ,
                    x => x.skater.PersonId,
                    record => record.SkaterId,
                    (x, records) => new { x.skater, x.competitor, records })
                .ToList()
                .Select(x => new SkaterRow(x.skater, x.competitor, x.records));
            // Enumerating the projection here keeps all database work inside the using block.
            _skaters = new ObservableCollection<SkaterRow>(itemSource);
        }

        // Country choices are the empty string followed by one code per distinct Country among the
        // loaded skaters.
        CountryChoices = CollectionViewSource.GetDefaultView(
            new[] { string.Empty }
                .Concat(_skaters.GroupBy(x => x.Country)
                    .Select(x=>x.Key.Code))
        );

        // Gender choices start with "None", followed by every Genders name.
        GenderChoices = CollectionViewSource.GetDefaultView(
            new[] { "None" }
                .Concat(Enum.GetNames(typeof(Genders)))
        );

        Skaters = CollectionViewSource.GetDefaultView(_skaters);
        // The view calls SkaterRowFilter for each row; the filter setters below call Refresh to
        // re-run it.
        Skaters.Filter = SkaterRowFilter;

        EditablePersonalBests = CollectionViewSource.GetDefaultView(_editablePersonalBests);
        // AddingNew lets the grid create rows around a prepared entity; ListChanged writes
        // deletions to the database.
        _editablePersonalBests.AddingNew+=EditablePersonalBestsOnAddingNew;
        _editablePersonalBests.ListChanged+=EditablePersonalBestsOnListChanged;
    }

    private void EditablePersonalBestsOnListChanged(object? sender, ListChangedEventArgs e)
    {
        if (SelectedSkaterRow is null) return;
        // Only ItemDeleted matters: Clear in SelectedSkaterRow raises a Reset and Add raises
        // ItemAdded, and both are ignored here.
        if (e.ListChangedType != ListChangedType.ItemDeleted) return;
        using var dbContext = _appContext.GetDbContext();
        // Every stored personal best of the selected skater whose id is no longer in the list gets
        // deleted; the skater's other records stay. New items not yet saved have id 0 and match nothing.
        var recordIds = _editablePersonalBests.Select(x => x.Entity.RecordId);
        foreach (var record in dbContext.Set<IndividualRecord>()
                     .Where(x => x.SkaterId == SelectedSkaterRow.SkaterId)
                     .Where(x => x.RecordTypeDbValue == _recordType)
                     .Where(x => !recordIds.Contains(x.RecordId)))
        {
            dbContext.Entry(record).State = EntityState.Deleted;
        }

        dbContext.SaveChanges();

        // Re-reads the skater's remaining personal records so the row's distance flags match the
        // database.
        SelectedSkaterRow.SetPersonalBests(dbContext.Set<IndividualRecord>()
            .Where(x => x.SkaterId == SelectedSkaterRow.SkaterId)
            .Where(x => x.RecordTypeDbValue == _recordType).ToArray());

    }

    /// <summary>
    /// Builds the row the grid adds: an unsaved record with RecordId 0 for the selected skater,
    /// defaulting to today and the distance "ID_500". It reaches the database only when its
    /// StoredChanges fires with valid values.
    /// </summary>
    private void EditablePersonalBestsOnAddingNew(object? sender, AddingNewEventArgs e)
    {
        var newPb = new EditablePersonalBest(new IndividualRecord
        {
            SkaterId = SelectedSkaterRow!.SkaterId,
            RecordType = RecordTypes.Personal,
        }, new RecordData
        {
            Date = DateTime.Today,
            Distance = new Distance("ID_500")
        });

        newPb.StoredChanges += NewPbOnStoredChanges;
        e.NewObject = newPb;
    }

    /// <summary>
    /// Saves one edited or new record each time a wrapper stores its changes.
    /// </summary>
    private void NewPbOnStoredChanges(object? sender, StoredChangesEventArgs<IndividualRecord> e)
    {
        // An invalid wrapper is not written to the database.
        if (!((EditablePersonalBest) sender!).IsValid)
            return;
        
        using var dbContext = _appContext.GetDbContext();
        // RecordId 0 marks a record never saved, so it is inserted; any other id is attached as
        // modified and updated.
        if (e.Entity.RecordId == 0)
        {
            dbContext.Set<IndividualRecord>().Add(e.Entity);
        }
        else
        {
            dbContext.Entry(e.Entity).State = EntityState.Modified;
        }

        dbContext.SaveChanges();
        
        // Refreshes the selected row's distance flags after the save.
        SelectedSkaterRow!.SetPersonalBests(dbContext.Set<IndividualRecord>()
            .Where(x => x.SkaterId == SelectedSkaterRow.SkaterId)
            .Where(x => x.RecordTypeDbValue == _recordType).ToArray());
    }

    public ICollectionView Skaters { get; }
    public ICollectionView EditablePersonalBests { get; }

    public bool ShowOnlyCompetitors
    {
        get => _showOnlyCompetitors;
        set
        {
            // SetProperty returns false for an unchanged value, so the view is refreshed only on a
            // real change; the other filter setters work the same way.
            if (!SetProperty(ref _showOnlyCompetitors, value)) return;
            Skaters?.Refresh();
        }
    }

    public ICollectionView CountryChoices { get; }

    public string SelectedCountryFilter
    {
        get => _selectedCountryFilter;
        set
        {
            if (!SetProperty(ref _selectedCountryFilter, value)) return;
            Skaters?.Refresh();
        }
    }

    public ICollectionView GenderChoices { get; }

    public string SelectedGenderFilter
    {
        get => _selectedGenderFilter;
        set
        {
            if (!SetProperty(ref _selectedGenderFilter, value)) return;
            Skaters?.Refresh();
        }
    }

    public string NameSearchFilter
    {
        get => _nameSearchFilter;
        set
        {
            // "None" is stored as the empty string, which SkaterRowFilter treats as no name
            // filter.
            if (!SetProperty(ref _nameSearchFilter, value == "None" ? string.Empty : value)) return;
            Skaters.Refresh();
        }
    }

    public SkaterRow? SelectedSkaterRow
    {
        get => _selectedSkaterRow;
        set
        {
            // Clearing first keeps the previous skater's records from showing; with null the list
            // stays empty.
            if (!SetProperty(ref _selectedSkaterRow, value)) return;
            _editablePersonalBests.Clear();
            if (value is null) return;
            using var dbContext = _appContext.GetDbContext();
            // Each stored personal record is wrapped with its current values and wired to the same
            // save handler used for new rows.
            foreach (var record in dbContext.Set<IndividualRecord>()
                         .Where(x => x.SkaterId == _selectedSkaterRow!.SkaterId)
                         .Where(x => x.RecordTypeDbValue == _recordType))
            {
                var elem = new EditablePersonalBest(record, new RecordData
                {
                    RecordTime = record.Time,
                    EventName = record.EventName,
                    Date = record.Date,
                    Distance = record.Distance,
                });
                elem.StoredChanges += NewPbOnStoredChanges;
                _editablePersonalBests.Add(elem);
            }
        }
    }

    /// <summary>
    /// Closing is never blocked; edits are saved as they happen, not on close.
    /// </summary>
    public bool CanCloseDialog()
    {
        return true;
    }

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        // The title comes from the "title" dialog parameter.
        Title = parameters.GetValue<string>("title");
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public event Action<IDialogResult>? RequestClose;

    /// <summary>
    /// A row passes only if it clears every active filter: competitor-only, country code, gender
    /// and name. Example: with name filter "an", a skater whose first or last name contains "an" in
    /// any letter case passes.
    /// </summary>
    private bool SkaterRowFilter(object row)
    {
        if (row is not SkaterRow skater) return false;
        if (_showOnlyCompetitors && !skater.Number.HasValue) return false;
        if (_selectedCountryFilter != string.Empty && skater.Country.Code != _selectedCountryFilter) return false;
        // A gender filter that does not parse as a Genders name filters nothing.
        if (_selectedGenderFilter != string.Empty && Enum.TryParse(_selectedGenderFilter, out Genders gender) &&
            skater.Gender != gender)
            return false;

        if (_nameSearchFilter != string.Empty &&
            !skater.FirstName.ToLower().Contains(_nameSearchFilter.ToLower()) &&
            !skater.LastName.ToLower().Contains(_nameSearchFilter.ToLower()))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Maps a column key to the SkaterRow property to sort by and replaces any existing sort with
    /// it. Example: "1500" becomes Has1500MPersonalBest, while unlisted keys such as "LastName" are
    /// used as property names unchanged.
    /// </summary>
    public void Sort(string sortBy, ListSortDirection direction)
    {
        switch (sortBy)
        {
            case "Category":
                sortBy = nameof(SkaterRow.Gender);
                break;
            case "500":
                sortBy = nameof(SkaterRow.Has500MPersonalBest);
                break;
            case "1000":
                sortBy = nameof(SkaterRow.Has1000MPersonalBest);
                break;
            case "1500":
                sortBy = nameof(SkaterRow.Has1500MPersonalBest);
                break;
            case "3000":
                sortBy = nameof(SkaterRow.Has3000MPersonalBest);
                break;
            case "5000":
                sortBy = nameof(SkaterRow.Has5000MPersonalBest);
                break;
            case "10000":
                sortBy = nameof(SkaterRow.Has10000MPersonalBest);
                break;
        }

        SortDescription sortDescription = new()
        {
            PropertyName = sortBy,
            Direction = direction
        };

        Skaters.SortDescriptions.Clear();
        Skaters.SortDescriptions.Add(sortDescription);
    }
}
