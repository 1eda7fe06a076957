/*
 * Reads individual and team records, except personal bests, from a short-lived database context
 * and maps them into one observable list of flat items. A filtered, sortable view over that list
 * is what the dialog binds to. Picking an item navigates the detail region to the fitting detail
 * view with the record's ID; ID 0 opens an empty one for a new record. Saved and deleted events
 * from the detail views reload the list or remove rows from it. OnDialogOpened sets the title,
 * loads and opens an empty individual detail, and OnDialogClosed drops the event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Windows.Data;
using AutoMapper;
using Prism.Commands;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using FenraTor.DAL;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.DatabaseModule.Support;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;

namespace FenraTor.Dialog.Modules.DatabaseModule.ViewModels;

/// <summary>
/// Lists the individual and team records (personal bests excluded) and shows the selected one in
/// the RecordDetailRegion, where it is edited, saved or deleted.
/// </summary>
public class RecordListViewModel : ViewModel, IDialogAware
{
    public const string DetailRegion = "RecordDetailRegion";

    /// <summary>
    /// Flat row mapped from a Record by AutoMapper; ToItem sets IsTeam after mapping.
    /// </summary>
    public class RecordListItem
    {
        public int RecordId { get; set; }
        public RecordTypes RecordType { get; set; }
        public Distance Distance { get; set; }
        public decimal Time { get; set; }
        public DateTime Date { get; set; }
        public string EventName { get; set; }
        public Track Track { get; set; }
        public string RecordHolder { get; set; }
        public Country RecordCountry { get; set; }
        public Categories Category { get; set; }
        public bool IsTeam { get; set; }
    }

    private readonly IAppContext _appContext;
    private readonly IRegionManager _regionManager;
    private readonly IMapper _mapper;
    private readonly IEventAggregator _eventAggregator;
    private readonly ObservableCollection<RecordListItem> _records = new();
    /// <summary>
    /// Load compares the stored column with this value, so personal bests are left out in the query
    /// itself.
    /// </summary>
    private readonly string _personalDbValue = DbEnum.GetDbValue(RecordTypes.Personal);
    private RecordListItem _selectedRecord;
    private bool _actualRecordsOnly;
    private string _recordHolderFilter = string.Empty;
    private string _title;

    public RecordListViewModel(IAppContext appContext, IRegionManager regionManager, IEventAggregator eventAggregator, IMapper mapper)
    {
        _appContext = appContext;
        _regionManager = regionManager;
        _mapper = mapper;
        _eventAggregator = eventAggregator;
        // The filter sits on the collection's default view, so any binding to that default view
        // sees the same filtering and sorting.
        Records = CollectionViewSource.GetDefaultView(_records);
        Records.Filter = Filter;
        // ID 0 asks the detail view for a new, empty record.
        AddIndividualRecordCommand = new DelegateCommand(() => ShowDetail(false, 0));
        AddTeamRecordCommand = new DelegateCommand(() => ShowDetail(true, 0));
        eventAggregator.GetEvent<RecordSavedEvent>().Subscribe(OnRecordSaved);
        eventAggregator.GetEvent<RecordDeletedEvent>().Subscribe(OnRecordDeleted);
    }

    public ICollectionView Records { get; }
    public DelegateCommand AddIndividualRecordCommand { get; }
    public DelegateCommand AddTeamRecordCommand { get; }

    public RecordListItem SelectedRecord
    {
        get => _selectedRecord;
        set
        {
            // A null selection or the same item again leaves the detail region as it is.
            if (!SetProperty(ref _selectedRecord, value) || value is null) return;
            ShowDetail(value.IsTeam, value.RecordId);
        }
    }

    /// <summary>Shows only the best time per record type, distance, category, team flag, country (national) and track (track records).</summary>
    public bool ActualRecordsOnly
    {
        get => _actualRecordsOnly;
        set
        {
            // Refresh runs Filter again for every item.
            if (SetProperty(ref _actualRecordsOnly, value)) Records.Refresh();
        }
    }

    public string RecordHolderFilter
    {
        get => _recordHolderFilter;
        set
        {
            // Null is stored as empty, so Filter can test Length without a null check.
            if (SetProperty(ref _recordHolderFilter, value ?? string.Empty)) Records.Refresh();
        }
    }

    public void Load()
    {
        // Skater and Track are included because the mapping to list items reads them.
        using var dbContext = _appContext.GetDbContext();
        var individual = dbContext.Set<IndividualRecord>().Include(x => x.Skater).Include(x => x.Track)
            .Where(x => x.RecordTypeDbValue != _personalDbValue).ToList();
        var team = TeamRecords(dbContext)
            .Where(x => x.RecordTypeDbValue != _personalDbValue).ToList();
        // The list is rebuilt from scratch, individual records first, then team records.
        _records.Clear();
        _records.AddRange(individual.Select(ToItem));
        _records.AddRange(team.Select(ToItem));
    }

    /// <summary>Country is a complex type, read with the record's own row, so only Track is included.</summary>
    internal static IQueryable<TeamRecord> TeamRecords(IDbContext dbContext) => dbContext.Set<TeamRecord>().Include(x => x.Track);

    internal RecordListItem ToItem(Record record)
    {
        var item = _mapper.Map<RecordListItem>(record);
        item.IsTeam = record is TeamRecord;
        return item;
    }

    internal bool Filter(object row)
    {
        if (row is not RecordListItem item) return false;
        // The holder test is a case-insensitive substring match; a record with no holder is hidden
        // whenever the text is not empty.
        if (_recordHolderFilter.Length > 0 && (item.RecordHolder ?? "").IndexOf(_recordHolderFilter, StringComparison.CurrentCultureIgnoreCase) < 0)
            return false;
        // An item is kept only if it comes first in its key group, ordered by lowest time, then
        // earliest date. For example, of two national 500 m records of one country at 34.50 and
        // 34.20, only 34.20 stays. The group is taken from all loaded records, not only those
        // passing the holder filter.
        return !_actualRecordsOnly || _records.Where(x => Key(x) == Key(item)).OrderBy(x => x.Time).ThenBy(x => x.Date).First() == item;
    }

    /// <summary>
    /// Country counts only for national records and track only for track records. Other types
    /// ignore both, so for example world records from different countries compete in one group.
    /// </summary>
    private static (RecordTypes, string, Categories, bool, string, int?) Key(RecordListItem x) =>
        (x.RecordType, x.Distance?.DistanceId, x.Category, x.IsTeam,
         x.RecordType == RecordTypes.National ? x.RecordCountry?.Code : null,
         x.RecordType == RecordTypes.Track ? x.Track?.TrackId : null);

    private void ShowDetail(bool isTeam, int recordId)
    {
        _regionManager.RequestNavigate(DetailRegion, isTeam ? "TeamRecordDetailView" : "IndividualRecordDetailView",
            new NavigationParameters { { "ID", recordId } });
    }

    private void OnRecordSaved(Record record)
    {
        Load();
        // Set through the field so the setter does not navigate the detail region again. The
        // raised change lets the list show the saved record as selected.
        _selectedRecord = _records.FirstOrDefault(x => x.RecordId == record.RecordId);
        RaisePropertyChanged(nameof(SelectedRecord));
    }

    private void OnRecordDeleted(int recordId)
    {
        // Copied to a list first, because removing from the collection while enumerating it would
        // throw.
        foreach (var item in _records.Where(x => x.RecordId == recordId).ToList())
            _records.Remove(item);
    }

    /// <summary>Sorts by the bound property; "RecordTime" and "Country" name the time and country columns.</summary>
    public void Sort(string sortBy, ListSortDirection direction)
    {
        if (string.IsNullOrEmpty(sortBy)) return;
        // Column names are mapped to property paths: distances sort by TotalDistance and countries
        // by their code.
        sortBy = sortBy switch
        {
            "RecordTime" => nameof(RecordListItem.Time),
            "Country" or "RecordCountry" => nameof(RecordListItem.RecordCountry) + "." + nameof(Country.Code),
            "Distance" => nameof(RecordListItem.Distance) + "." + nameof(Distance.TotalDistance),
            _ => sortBy
        };
        // Cleared so that only one sort key is active at a time.
        Records.SortDescriptions.Clear();
        Records.SortDescriptions.Add(new SortDescription(sortBy, direction));
    }

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
        // Without this, the closed dialog would keep reloading on every save.
        _eventAggregator.GetEvent<RecordSavedEvent>().Unsubscribe(OnRecordSaved);
        _eventAggregator.GetEvent<RecordDeletedEvent>().Unsubscribe(OnRecordDeleted);
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Title = parameters.GetValue<string>("title");
        Load();
        // Opens an empty individual detail beside the freshly loaded list.
        ShowDetail(false, 0);
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public event Action<IDialogResult> RequestClose;
}
