/*
 * Shows the championships of the currently selected event and the standings of one of them, and
 * can recalculate that championship. The constructor loads the event's championships once, selects
 * the first one, and queues a load of its standings on the UI synchronization context. Changing
 * SelectedChampionship reloads the standings. The Calculate command recomputes the championship,
 * saves it and reloads the standings. Each load opens its own short-lived database context and
 * copies Standing entities into ChampionshipStandingRow objects, with nested ChampionshipPointsRow
 * entries. The results replace the contents of the bound collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Data;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Extensions;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;


namespace FenraTor.Dialog.Modules.EventModule.ViewModels
{
    /// <summary>
    /// Dialog view model whose two private observable collections are exposed only through their
    /// default collection views.
    /// </summary>
    public class ChampionshipStandingViewModel : BindableBase, IDialogAware
    {
        private readonly IFenraTorContext _app;
        private Championship _selectedChampionship;
        private string _title;
        private readonly ObservableCollection<Championship> _championships = new ObservableCollection<Championship>();
        private readonly ObservableCollection<ChampionshipStandingRow> _standings = new ObservableCollection<ChampionshipStandingRow>();

        public ChampionshipStandingViewModel(IFenraTorContext appContext)
        {
            _app = appContext;

            // The views wrap the private collections, so the later Clear and Add calls on those
            // collections show up in the bound views without replacing these properties.
            Standings = CollectionViewSource.GetDefaultView(_standings);
            Championships = CollectionViewSource.GetDefaultView(_championships);

            // With no selected event the list stays empty, no standings are loaded, and Calculate
            // stays disabled.
            if (_app.SelectedEvent != null)
            {
                using (var dbContext = _app.GetDbContext())
                {
                    // The query runs while the context is open. The championships are loaded
                    // without change tracking, so they are detached once the context is disposed.
                    _championships.AddRange(
                        dbContext.Set<Championship>().Where(x => x.EventId == _app.SelectedEvent.EventId)
                            .AsNoTracking());
                }
            }

            // This assigns the backing field, not the property, because the property setter calls
            // Calculate.RaiseCanExecuteChanged and Calculate is still null until the end of the
            // constructor.
            _selectedChampionship = _championships.FirstOrDefault();

            // The standings load is queued on the current synchronization context rather than run
            // inline, because LoadStanding changes a collection bound to the UI. There must be a
            // current synchronization context here, or this call throws.
            var syncContext = TaskScheduler.FromCurrentSynchronizationContext();

            if (_selectedChampionship != null)
            {
                Task.Factory.StartNew(
                    () =>
                    {
                        // The field is read when the task runs, not when it is queued.
                        LoadStanding(_selectedChampionship.ChampionshipId);
                    },
                    CancellationToken.None,
                    TaskCreationOptions.None,
                    syncContext);
            }

            // CanExecute depends on the selection; the SelectedChampionship setter re-raises it.
            Calculate = new DelegateCommand(ExecuteCalculate, () => _selectedChampionship != null);
        }

        private void ExecuteCalculate()
        {
            using (var dbContext = _app.GetDbContext())
            {
                // The selected championship is detached, so a tracked copy is fetched in this new
                // context, where Calculate's changes can be saved. If Find returns null, nothing
                // is calculated or reloaded, but SaveChanges still runs.
                var champ = dbContext.Set<Championship>().Find(_selectedChampionship.ChampionshipId);
                champ?.Calculate(dbContext);

                dbContext.SaveChanges();

                if (champ != null)
                {
                    LoadStanding(champ.ChampionshipId);
                }
            }
        }

        public ICollectionView Standings { get; }
        public ICollectionView Championships { get; }

        public DelegateCommand Calculate { get; }

        public Championship SelectedChampionship
        {
            get => _selectedChampionship;
            set
            {
                // SetProperty returns true only when the value changes, so selecting the same
                // championship again does not reload. Setting null leaves the previous rows in
                // place.
                if (SetProperty(ref _selectedChampionship, value) && value != null)
                {
                    LoadStanding(value.ChampionshipId);
                }

                Calculate.RaiseCanExecuteChanged();
            }
        }

        public void LoadStanding(int championshipId)
        {
            using (var dbContext = _app.GetDbContext())
            {
                // The Include calls load the competitor, the skater, and each point's stage,
                // result and clock in the same query, so the row building below reads them while
                // the context is open. Ordering Rank == null puts ranked standings first (false
                // sorts before true), then by rank, status and descending points. For example,
                // ranks 1, 2 and two unranked rows with equal status and 40 and 30 points come out
                // as 1, 2, 40, 30.
                var standings = dbContext.Set<Standing>()
                    .Include(x => x.Competitor.Skater)
                    .Include(x => x.Points.Select(y => y.Result.UsedClockResult.Clock))
                    .Include(x => x.Points.Select(y => y.Stage))
                    .Where(x => x.ChampionshipId == championshipId)
                    .OrderBy(x => x.Rank == null)
                    .ThenBy(x => x.Rank)
                    .ThenBy(x => x.Status)
                    .ThenByDescending(x => x.TotalPoints)
                    .ToList();

                // Clearing and re-adding raises a reset and then one add notification per row.
                _standings.Clear();

                foreach (var standing in standings)
                {
                    _standings.Add(
                        new ChampionshipStandingRow
                        {
                            StandingId = standing.StandingId,
                            Status = standing.Status,
                            Rank = standing.Rank,
                            TotalPoints = standing.TotalPoints,
                            Cnr = standing.Competitor.CNR,
                            PointsBehind = standing.PointsBehind.ToDisplayTimeBehind(3, true),
                            FirstName = standing.Competitor.Skater.FirstName,
                            LastName = standing.Competitor.Skater.LastName,
                            LastStage = standing.LastStage,
                            Country = standing.Competitor.Skater.Country,
                            Points = standing.Points.Select(x=>new ChampionshipPointsRow(x)).ToList(),
                        });
                }
            }
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // The title comes from the "title" parameter that the caller passes when opening the
            // dialog.
            Title = parameters.GetValue<string>("title");
        }

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public event Action<IDialogResult> RequestClose;
    }

    /// <summary>
    /// Display row for one standing, filled once from the initializer in LoadStanding.
    /// </summary>
    public class ChampionshipStandingRow : BindableBase
    {
        private int _cnr;
        private Country _country;
        private string _firstName;
        private string _lastName;
        private int _lastStage;
        private string _pointsBehind;
        private int? _rank;
        private int _standingId;
        private ResultStatus? _status;
        private decimal? _totalPoints;
        private List<ChampionshipPointsRow> _points;

        public int StandingId
        {
            get => _standingId;
            set => SetProperty(ref _standingId, value);
        }

        public int? Rank
        {
            get => _rank;
            set => SetProperty(ref _rank, value);
        }

        public int Cnr
        {
            get => _cnr;
            set => SetProperty(ref _cnr, value);
        }

        public string FirstName
        {
            get => _firstName;
            set => SetProperty(ref _firstName, value);
        }

        public string LastName
        {
            get => _lastName;
            set => SetProperty(ref _lastName, value);
        }

        /// <summary>
        /// FullName has no change notification of its own, so it reflects the names as they were
        /// when the binding first read it.
        /// </summary>
        public string FullName => $"{FirstName} {LastName}";

        public Country Country
        {
            get => _country;
            set => SetProperty(ref _country, value);
        }

        public decimal? TotalPoints
        {
            get => _totalPoints;
            set => SetProperty(ref _totalPoints, value);
        }

        public string PointsBehind
        {
            get => _pointsBehind;
            set => SetProperty(ref _pointsBehind, value);
        }

        public int LastStage
        {
            get => _lastStage;
            set => SetProperty(ref _lastStage, value);
        }

        public ResultStatus? Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public List<ChampionshipPointsRow> Points
        {
            get => _points;
            set => SetProperty(ref _points, value);
        }

        /// <summary>
        /// Rounds toward positive infinity at the given number of decimal places, working through
        /// double, and returns null for null input. For example, 12.341 with 2 places gives 1234.1,
        /// then 1235, then 12.35. For -12.341 the ceiling of -1234.1 is -1234, giving -12.34.
        /// </summary>
        private static decimal? RoundUp(decimal? input, int places)
        {
            if (!input.HasValue)
            {
                return null;
            }

            var multiplier = Math.Pow(10, Convert.ToDouble(places));
            return Convert.ToDecimal(Math.Ceiling(Convert.ToDouble(input) * multiplier) / multiplier);
        }
    }

    public class ChampionshipPointsRow : BindableBase
    {
        private int _stageNumber;
        private string _stageName;
        private decimal _points;
        private ResultStatus? _status;
        private decimal? _time;
        private string _clockTime;

        public int StageNumber
        {
            get => _stageNumber;
            set => SetProperty(ref _stageNumber, value);
        }

        public string StageName
        {
            get => _stageName;
            set => SetProperty(ref _stageName, value);
        }

        public decimal Points
        {
            get => _points;
            set => SetProperty(ref _points, value);
        }

        public ResultStatus? Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public decimal? Time
        {
            get => _time;
            set => SetProperty(ref _time, value);
        }

        public string ClockType
        {
            get => _clockTime;
            set => SetProperty(ref _clockTime, value);
        }

        /// <summary>
        /// Point.Stage is dereferenced, so it must be present. A missing Result, UsedClockResult or
        /// Clock only leaves Status, Time or ClockType null. ClockType holds the string form of the
        /// clock's ClockType.
        /// </summary>
        public ChampionshipPointsRow(Point point)
        {
            StageNumber = point.Stage.Number;
            StageName = point.Stage.Name;
            Points = point.Points;
            Status = point.Result?.Status;
            Time = point.Result?.Time;
            ClockType = point.Result?.UsedClockResult?.Clock?.ClockType.ToString();
        }
    }
}
