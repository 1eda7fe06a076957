/*
 * Edits the condition readings of one competition in a grid and stores them. Each
 * EditableCondition edits a ConditionData copy of its Condition, with range checks, and
 * StoreChanges writes that copy back to the entity. The dialog view model keeps the rows in a
 * BindingList, revalidates on every list change and enables Save only while CheckRows finds no
 * error. SaveAsync deletes the rows that were removed, adds new ones and marks existing ones
 * modified in one context. Then, when there is an API license and the event has an IsuId, it
 * uploads the stored rows through a handler resolved from the container before closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Data;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.CommandHandlers;
using FenraTor.Dialog.Commands;
using FenraTor.Dialog.Resources.I18N;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Abstract;
using FenraTor.Infrastructure.Controls.MessageBox;
using FenraTor.Infrastructure.Interfaces;
using Unity;

namespace FenraTor.Dialog.Modules.CompetitionModule.ViewModels;

/// <summary>
/// One row of the conditions grid; the readings are checked against the ranges of the resource
/// messages.
/// </summary>
public class EditableCondition : EditableEntityBase<Condition, ConditionData>
{
    /// <summary>
    /// The properties below read and write this copy, not the entity itself.
    /// </summary>
    public EditableCondition(Condition entity) : base(entity, new ConditionData
    {
        Occasion = entity.Occasion,
        TimeStamp = entity.TimeStamp,
        AirTemperature = entity.AirTemperature,
        IceTemperature = entity.IceTemperature,
        Humidity = entity.Humidity,
        WindSpeed = entity.WindSpeed,
        WindDirection = entity.WindDirection
    })
    {
    }

    public Occasions Occasion { get => EditableData.Occasion; set => SetProperty(ref EditableData.Occasion, value); }

    public DateTime TimeStamp { get => EditableData.TimeStamp; set => SetProperty(ref EditableData.TimeStamp, value); }

    /// <summary>
    /// Range bounds are inclusive and a null reading passes. For example, 61 fails with the
    /// AirTemperatureOutOfRange message.
    /// </summary>
    [Range(-30, 60, ErrorMessageResourceType = typeof(Strings), ErrorMessageResourceName = nameof(Strings.AirTemperatureOutOfRange))]
    public decimal? AirTemperature { get => EditableData.AirTemperature; set => SetProperty(ref EditableData.AirTemperature, value); }

    [Range(-10, 10, ErrorMessageResourceType = typeof(Strings), ErrorMessageResourceName = nameof(Strings.IceTemperatureOutOfRange))]
    public decimal? IceTemperature { get => EditableData.IceTemperature; set => SetProperty(ref EditableData.IceTemperature, value); }

    [Range(5, 100, ErrorMessageResourceType = typeof(Strings), ErrorMessageResourceName = nameof(Strings.HumidityOutOfRange))]
    public decimal? Humidity { get => EditableData.Humidity; set => SetProperty(ref EditableData.Humidity, value); }

    [Range(0, 20, ErrorMessageResourceType = typeof(Strings), ErrorMessageResourceName = nameof(Strings.WindSpeedOutOfRange))]
    public decimal? WindSpeed { get => EditableData.WindSpeed; set => SetProperty(ref EditableData.WindSpeed, value); }

    public WindDirections WindDirection { get => EditableData.WindDirection; set => SetProperty(ref EditableData.WindDirection, value); }

    public override void StoreChanges(ConditionData changes)
    {
        Entity.Occasion = changes.Occasion;
        Entity.TimeStamp = changes.TimeStamp;
        Entity.AirTemperature = changes.AirTemperature;
        Entity.IceTemperature = changes.IceTemperature;
        Entity.Humidity = changes.Humidity;
        Entity.WindSpeed = changes.WindSpeed;
        // NULL clears the direction instead of storing a degree value.
        if (changes.WindDirection == WindDirections.NULL) Entity.WindDegrees = null;
        else Entity.WindDirection = changes.WindDirection;
    }
}

/// <summary>
/// Edits the ice and weather conditions of one competition (dialog "ConditionListView"); saving
/// also sends them to the results service when the event is linked to it.
/// </summary>
public class ConditionListViewModel : ViewModel, IDialogAware
{
    private readonly IFenraTorContext _appContext;
    private readonly IDialogService _dialogService;
    private readonly IUnityContainer _container;
    private readonly ResourceManager _rm = new(typeof(Strings));
    /// <summary>
    /// The rows are shared by the collection view, the AddingNew and ListChanged handlers and
    /// SaveAsync.
    /// </summary>
    private readonly BindingList<EditableCondition> _conditions = new();
    private int _competitionId;
    private string _title;
    private string _error;

    public ConditionListViewModel(IFenraTorContext appContext, IDialogService dialogService, IUnityContainer container)
    {
        _appContext = appContext;
        _dialogService = dialogService;
        _container = container;
        _conditions.AddingNew += (_, e) =>
        {
            // A new reading is taken now; the first one of a race is its start.
            var occasion = _conditions.Any(x => x.Occasion == Occasions.Start) ? Occasions.Interval : Occasions.Start;
            e.NewObject = new EditableCondition(new Condition { CompetitionId = _competitionId, TimeStamp = DateTime.Now, Occasion = occasion });
        };
        // Every add, removal, reset or item change that the list reports runs the checks again, so
        // Error always reflects the current rows.
        _conditions.ListChanged += (_, _) => Validate();
        Conditions = CollectionViewSource.GetDefaultView(_conditions);
        OccasionChoices = Enum.GetValues(typeof(Occasions)).Cast<Occasions>().ToList();
        WindDirectionChoices = Enum.GetValues(typeof(WindDirections)).Cast<WindDirections>().ToList();
        // Save is enabled only while Error is null; the Error setter raises the can-execute
        // change.
        SaveCommand = new DelegateCommand(async () => await SaveAsync(), () => Error == null);
        CancelCommand = new DelegateCommand(() => RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel)));
    }

    public ICollectionView Conditions { get; }
    public List<Occasions> OccasionChoices { get; }
    public List<WindDirections> WindDirectionChoices { get; }
    public DelegateCommand SaveCommand { get; }
    public DelegateCommand CancelCommand { get; }

    /// <summary>The first rule the rows break together, null when they may be saved.</summary>
    public string Error
    {
        get => _error;
        private set
        {
            if (SetProperty(ref _error, value)) SaveCommand?.RaiseCanExecuteChanged();
        }
    }

    private void Validate() => Error = CheckRows(_conditions, _rm);

    /// <summary>A race has at most one start and one end reading, and no two readings share a time.</summary>
    internal static string CheckRows(IReadOnlyCollection<EditableCondition> rows, ResourceManager rm)
    {
        // Row-level errors win, and the first failing row's message is returned trimmed.
        if (rows.Any(x => !string.IsNullOrEmpty(x.Error))) return rows.First(x => !string.IsNullOrEmpty(x.Error)).Error.Trim();
        // For example, two rows marked Start return OccasionStartDuplicate even if their times
        // differ.
        if (rows.Count(x => x.Occasion == Occasions.Start) > 1) return rm.GetString("OccasionStartDuplicate");
        if (rows.Count(x => x.Occasion == Occasions.End) > 1) return rm.GetString("OccasionEndDuplicate");
        // Timestamps must be exactly equal to count as duplicates.
        if (rows.GroupBy(x => x.TimeStamp).Any(x => x.Count() > 1)) return rm.GetString("TimeStampNotUnique");
        return null;
    }

    private void Load()
    {
        using var db = _appContext.GetDbContext();
        _conditions.Clear();
        // Readings load in time order, and Validate runs afterwards so Error matches the loaded
        // rows.
        foreach (var condition in db.Set<Condition>().Where(x => x.CompetitionId == _competitionId).OrderBy(x => x.TimeStamp).ToList())
            _conditions.Add(new EditableCondition(condition));
        Validate();
    }

    private async Task SaveAsync()
    {
        Competition competition;
        Condition[] stored;
        using (var db = _appContext.GetDbContext())
        {
            var set = db.Set<Condition>();
            // New rows have id 0 and are left out here. Stored rows missing from the grid are
            // therefore deleted.
            var keep = _conditions.Select(x => x.Entity.ConditionId).Where(x => x != 0).ToList();
            set.RemoveRange(set.Where(x => x.CompetitionId == _competitionId && !keep.Contains(x.ConditionId)));
            foreach (var row in _conditions)
            {
                row.EndEdit();
                // An id of 0 means a new entity to add; any other row is attached as modified, so
                // all its columns are written.
                if (row.Entity.ConditionId == 0) set.Add(row.Entity);
                else db.Entry(row.Entity).State = System.Data.Entity.EntityState.Modified;
            }
            db.SaveChanges();
            // Event is included so its IsuId can still be read after the context is disposed.
            competition = db.Set<Competition>().Include("Event").First(x => x.CompetitionId == _competitionId);
            // The stored rows are read again after saving, so the upload gets the generated ids in
            // time order.
            stored = set.Where(x => x.CompetitionId == _competitionId).OrderBy(x => x.TimeStamp).ToArray();
        }
        if (_appContext.HasApiLicense && !string.IsNullOrEmpty(competition.Event?.IsuId))
        {
            try
            {
                var handler = _container.Resolve<UploadConditionsCommandHandler>();
                // A negative handler result is only logged, and the dialog still closes.
                if (await handler.HandleAsync(new UploadConditionsCommand(competition.Event.IsuId, competition.ScheduleNumber, stored)) < 0)
                    FenraTorEventSource.Log.Warning($"Conditions of competition {competition.ScheduleNumber} were not uploaded: unknown to the service.");
            }
            catch (Exception e)
            {
                // Upload failures are logged and shown but do not stop the dialog closing, because
                // the database save has already happened.
                FenraTorEventSource.Log.Warning(e.ToString());
                _dialogService.ShowNotification(e.Message, _rm.GetString("ConditionsWindowTitle"), MessageBoxImage.Warning);
            }
        }
        RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
    }

    public bool CanCloseDialog() => true;

    public void OnDialogClosed()
    {
    }

    public void OnDialogOpened(IDialogParameters parameters)
    {
        Title = parameters.GetValue<string>("title");
        _competitionId = parameters.GetValue<int>("competitionId");
        Load();
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public event Action<IDialogResult> RequestClose;
}
