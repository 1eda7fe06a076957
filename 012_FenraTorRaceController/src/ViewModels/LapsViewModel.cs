/*
 * Presents the laps of every race in the current distance as an editable DataTable grid, with a
 * read-only "Lap" label column and one decimal column per race keyed by its CNR.
 * InitializePassingTable loads each race's clock laps from the database and rebuilds the whole
 * table; it runs on view load, on changes to the race collection, on a mode switch and whenever a
 * race resets. Live pulses from the race controller are written straight into cells, while user
 * edits arrive through ColumnChanged and become manual passings or lap deletions. The
 * ColumnChanged handler is detached whenever the code itself writes cells, so only user edits
 * reach the lap store. TableMode selects whether cells show passage times or lap times.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Commands;
using FenraTor.DAL.Entities;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Extensions;
using FenraTor.Infrastructure.Interfaces;
using FenraTor.Infrastructure.Annotations;
using FenraTor.RaceController.Interfaces;
using FenraTor.RaceController.Models;
using FenraTor.RaceController.PulseRouters;
using FenraTor.RaceController.Support;

namespace FenraTor.RaceController.ViewModels
{
    /// <summary>
    /// Laps view model.
    /// </summary>
    /// <seealso cref="FenraTor.Infrastructure.ViewModel" />
    /// <seealso cref="System.IDisposable" />
    public class LapsViewModel : ViewModel, IDisposable
    {
        private readonly IFenraTorContext _appContext;

        /// <summary>
        /// Persists manual passings and lap deletions; the in-memory race is updated only after
        /// each store call completes.
        /// </summary>
        private readonly ClockLapStore _lapStore;

        private readonly IRaceController _raceController;

        /// <summary>
        /// Set by Dispose so that rebuilds and pulse handlers arriving later return without
        /// touching the disposed table.
        /// </summary>
        private bool _isDisposed;

        private DataTable _passingTable;

        /// <summary>
        /// Passings shows passage times and is the only mode in which edited non-zero values are
        /// saved; Laps shows lap times.
        /// </summary>
        private TableMode _tableMode = TableMode.Passings;

        /// <summary>
        /// Initializes a new instance of the <see cref="LapsViewModel"/> class.
        /// </summary>
        /// <param name="raceController">The race controller.</param>
        /// <param name="appContext">The application context.</param>
        /// <param name="lapStore">The lap store.</param>
        /// <exception cref="System.ArgumentNullException">
        /// raceController
        /// or
        /// appContext
        /// or
        /// lapStore
        /// </exception>
        public LapsViewModel([NotNull] IRaceController raceController, [NotNull] IFenraTorContext appContext, [NotNull] ClockLapStore lapStore)
        {
            _raceController = raceController ?? throw new ArgumentNullException(nameof(raceController));
            _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
            _lapStore = lapStore ?? throw new ArgumentNullException(nameof(lapStore));

            // Any add or remove in the race collection rebuilds the grid, since each race owns one
            // column.
            _raceController.Races.CollectionChanged += RacesOnCollectionChanged;
            _raceController.PulseProcessed += RaceControllerOnPulseProcessed;
            
            // Starts with an empty table so LapDataView and the handler wiring have a table before
            // the first rebuild replaces it.
            PassingTable = new DataTable();
            PassingTable.ColumnChanged += LapTableOnColumnChanged;
            // The command takes any Enum; only a TableMode value changes the mode, but every call
            // rebuilds the table.
            TableModeCommand = new DelegateCommand<Enum>(ExecuteTableModeCommand);
            ViewLoaded = new DelegateCommand(ExecuteViewLoaded);
        }

        /// <summary>
        /// Executes the method.
        /// </summary>
        private async void ExecuteViewLoaded()
        {
            await InitializePassingTable();
        }

        private async void RacesOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            await InitializePassingTable();
        }

        private async void ExecuteTableModeCommand(Enum mode)
        {
            if (mode is TableMode passingTableMode)
            {
                TableMode = passingTableMode;
            }
            
            await InitializePassingTable();
        }

        public TableMode TableMode
        {
            get => _tableMode;
            set
            {
                if(_tableMode == value) return;
                
                _tableMode = value;
                // IsLapMode and IsPassingMode are derived from the mode, so their bindings are
                // notified along with it.
                RaisePropertyChanged(nameof(TableMode));
                RaisePropertyChanged(nameof(IsLapMode));
                RaisePropertyChanged(nameof(IsPassingMode));
            }
        }

        public bool IsLapMode => _tableMode == TableMode.Laps;
        public bool IsPassingMode => _tableMode == TableMode.Passings;
        public ICommand TableModeCommand { get; }

        public ICommand ViewLoaded { get; }

        public DataTable PassingTable
        {
            get => _passingTable;
            set
            {                
                // A new table instance is announced together with LapDataView, because the view
                // comes from the current table and bindings must pick up the new one.
                if (Equals(value, _passingTable)) return;
                
                _passingTable = value;
                RaisePropertyChanged(nameof(PassingTable));
                RaisePropertyChanged(nameof(LapDataView));
            }
        }

        public DataView LapDataView => _passingTable.DefaultView;

        public System.Windows.Data.ListCollectionView Laps { get; set; }

        public int LapTimePrecision => _appContext.LapTimePrecision;

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // After this, the flag makes InitializePassingTable and RaceControllerOnPulseProcessed
            // return early, so neither writes to the disposed table.
            _passingTable.Dispose();
            _raceController.PulseProcessed -= RaceControllerOnPulseProcessed;
            _isDisposed = true;
        }

        /// <summary>
        /// Handles the ColumnChanged event of the LapTable control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Data.DataColumnChangeEventArgs"/> instance containing the event data.</param>
        private async void LapTableOnColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            // Values that are not decimal, such as DBNull when a cell is cleared, are ignored.
            if(e.ProposedValue.GetType() != typeof(decimal)) return;
            var time = (decimal)e.ProposedValue;
            // Race column names are CNR numbers written with the invariant culture, so parsing the
            // name recovers the race; the label column is read-only.
            var cnr = int.Parse(e.Column.ColumnName);
            // Each row is one lap, except in team pursuit and relay, where each row is a half lap.
            // So the row index plus one is halved there: the fourth row (index 3) becomes lap 2.
            var lapNumber = (decimal)(PassingTable.Rows.IndexOf(e.Row) + 1);

            if (_raceController.Distance.DistanceType == DistanceType.TeamPursuit ||
                _raceController.Distance.DistanceType == DistanceType.TeamRelay)
            {
                lapNumber /= 2;
            }
            
            // A time of zero is the official's way to remove a lap. Any other value is stored as a
            // manual correction of the passage time, which only the Passings mode shows.
            if (time == 0)
            {
                await DeleteLap(cnr, lapNumber);
            }
            else if (_tableMode == TableMode.Passings)
            {
                await UpdateLap(cnr, lapNumber, time);
            }
        }

        /// <summary>
        /// Deletes the lap.
        /// </summary>
        /// <param name="cnr">The cnr.</param>
        /// <param name="lapNumber">The lap number.</param>
        private async Task DeleteLap(int cnr, decimal lapNumber)
        {
            // Races are matched by CNR; an edit in a column whose race is no longer present does
            // nothing.
            var race = _raceController.Races.FirstOrDefault(x => x.CNR == cnr);
            if (race == null) return;
            
            // The stored lap is removed before the race's in-memory copy, so a failing store call
            // leaves the race unchanged.
            await _lapStore.DeleteLap(race.ClockResultId, lapNumber);
            race.RemoveLap(lapNumber);
        }

        /// <summary>
        /// Updates the lap.
        /// </summary>
        /// <param name="cnr">The cnr.</param>
        /// <param name="number">The number.</param>
        /// <param name="time">The time.</param>
        private async Task UpdateLap(int cnr, decimal number, decimal time)
        {
            var race = _raceController.Races.FirstOrDefault(x => x.CNR == cnr);

            // Saving needs a race, a timing device with a clock id and a selected competition;
            // without any of them the edit is dropped and the cell simply keeps the typed value.
            if (race == null || _appContext.TimingDevice?.ClockId == null || _appContext.SelectedCompetition == null) return;
            
            // The correction is recorded as a raw pulse of type ManualPassing carrying the typed
            // time, saved together with the lap it produces.
            var pulse = new RawPulse
            {
                ClockId = _appContext.TimingDevice.ClockId,
                CompetitionId = _appContext.SelectedCompetition.CompetitionId,
                CompetitorId = race.CompetitorId,
                RaceNumber = race.StartNumber,
                Type = PulseTypes.ManualPassing,
                RawTime = time
            };

            // The lap is final when its number equals the competition's lap count, e.g. number 6
            // on a 6-lap distance; a half-lap number such as 5.5 does not match.
            var lap = new RaceLap
            {
                ClockResultId = race.ClockResultId,
                Number = number,
                PassageTime = time,
                IsLap = true,
                IsFinalLap = number == _appContext.SelectedCompetition?.Distance.Laps
            };
            
            // As in DeleteLap, the store is written first and the race is updated after it
            // succeeds.
            await _lapStore.SaveLap(pulse, lap);
            race.UpdateLapManual(number, time);
        }

        /// <summary>
        /// Initializes the passing list.
        /// </summary>
        public async Task InitializePassingTable()
        {
            // A disposed view model or a controller with no distance leaves the current table as
            // it is.
            if(_isDisposed) return;
            if(_raceController.Distance == null) return;
            
            Dictionary<string, Dictionary<decimal, ClockLap>> laps = new Dictionary<string, Dictionary<decimal, ClockLap>>();
            // Only clock results belonging to the races now in the controller are loaded, together
            // with their laps and competitors.
            var clockResultIds = _raceController.Races.Select(x => x.ClockResultId).ToArray();
            using (var dbContext = _appContext.GetDbContext())
            {
                foreach (var clockResult in await dbContext.Set<ClockResult>().Include(x => x.ClockLaps).Include(x => x.Result.Competitor).Where(x => clockResultIds.Contains(x.ClockResultId)).ToListAsync())
                {
                    // Keys are the competitor's CNR in the invariant culture, the same text as the
                    // column names, which is how FillPassingTable finds a column's laps.
                    // ToDictionary throws if one clock result holds two laps with the same number;
                    // a later result with the same CNR replaces an earlier one.
                    laps[clockResult.Result.Competitor.CNR.ToString(CultureInfo.InvariantCulture)] =
                        clockResult.ClockLaps.ToDictionary(x => x.Number);
                }
            }

            // The old table is detached before it is replaced, so it no longer forwards edits once
            // the new table takes over.
            PassingTable.ColumnChanged -= LapTableOnColumnChanged;
            var dataTable = new DataTable();
            dataTable.Columns.Add(new DataColumn { DataType = typeof(string), ColumnName = "Lap", ReadOnly = true });
            foreach (var race in _raceController.Races)
            {
                var column = new DataColumn
                {
                    DataType = typeof(decimal), ColumnName = race.CNR.ToString(CultureInfo.InvariantCulture),
                    Caption = (race as BaseRace)?.CompetitorShortName ?? race.CompetitorName,
                    ReadOnly = false
                };
                // The armband is stored on the column for the view to read; the header caption is
                // the short competitor name when the race is a BaseRace.
                column.ExtendedProperties["Armband"] = race.Armband;
                dataTable.Columns.Add(column);
                // Removing before adding keeps one subscription per race even though every rebuild
                // runs this loop again.
                race.Resetting -= RaceResetting;
                race.Resetting += RaceResetting;
            }

            // The new table gets its handler only after it is filled, so the cells written here
            // are not saved back as manual passings.
            FillPassingTable(dataTable, laps);
            PassingTable = dataTable;
            PassingTable.ColumnChanged += LapTableOnColumnChanged;
        }

        private void FillPassingTable(DataTable dataTable, Dictionary<string, Dictionary<decimal, ClockLap>> results)
        {
            switch (_raceController.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                case DistanceType.TeamSprint:
                {
                    // Individual distances and team sprints get one row per whole lap, labeled
                    // with the lap number and that lap's distance from LapDistance(i - 1) followed
                    // by "m".
                    for (int i = 1; i <= _raceController.Distance.Laps; i++)
                    {
                        var row = dataTable.NewRow();
                        row[0] = $"{i}: {_raceController.Distance.LapDistance(i - 1)}m";
                        dataTable.Rows.Add(row);
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            if (column.ColumnName == "Laps")
                            {
                                continue;
                            }

                            // Lap dictionaries are keyed by decimal lap number, so the int counter
                            // 3 finds the lap stored at 3; a race or lap without data leaves its
                            // cell empty.
                            var value = results.GetValue(column.ColumnName, new Dictionary<decimal, ClockLap>())
                                .GetValue(i, null);
                            if (value != null)
                            {
                                switch (_tableMode)
                                {
                                    case TableMode.Passings:
                                        row[column] = value.PassageTime;
                                        break;
                                    case TableMode.Laps:
                                        row[column] = value.Time;
                                        break;
                                }
                            }
                        }
                    }

                    break;
                }

                case DistanceType.TeamRelay:
                case DistanceType.TeamPursuit:
                {
                    // Team relay and pursuit step in halves, so a 6-lap distance gets 12 rows
                    // labeled 0.5 to 6; decimal keeps the steps exact so they match the stored
                    // half-lap numbers.
                    for (var i = Convert.ToDecimal(0.5);
                         i <= _raceController.Distance.Laps;
                         i += Convert.ToDecimal(0.5))
                    {
                        var row = dataTable.NewRow();
                        row[0] = $"{i}";
                        dataTable.Rows.Add(row);
                        foreach (DataColumn column in dataTable.Columns)
                        {
                            if (column.ColumnName == "Laps")
                            {
                                continue;
                            }

                            var value = results.GetValue(column.ColumnName, new Dictionary<decimal, ClockLap>())
                                .GetValue(i, null);
                            if (value != null)
                            {
                                switch (_tableMode)
                                {
                                    case TableMode.Passings:
                                        row[column] = value.PassageTime;
                                        break;
                                    case TableMode.Laps:
                                        row[column] = value.Time;
                                        break;
                                }
                            }
                        }
                    }

                    break;
                }
            }
        }

        private async void RaceResetting(object sender, EventArgs eventArgs)
        {
            await InitializePassingTable();
        }

        private void RaceControllerOnPulseProcessed(object sender, ProcessedPulseEventArgs e)
        {
            // Pulses that produced no lap, and pulses arriving after disposal, change nothing.
            if(e.Lap == null || _isDisposed) return;

            // Detached so this write is not taken for a user edit and saved again; it is
            // re-attached on both exits below.
            PassingTable.ColumnChanged -= LapTableOnColumnChanged;
            var column = PassingTable.Columns[e.Race.CNR.ToString(CultureInfo.InvariantCulture)];
            var rowNumber = 0;
            switch (_raceController.Competition?.Distance.DistanceType)
            {
                case DistanceType.TeamRelay:
                case DistanceType.TeamPursuit:
                    // Maps the lap number to a row index the same way FillPassingTable laid out
                    // the rows: in team relay or pursuit lap 1.5 gives (int)3 - 1 = row 2, labeled
                    // 1.5; otherwise lap 3 gives row 2.
                    rowNumber = (int)(e.Lap.Number * 2) - 1;
                    break;
                default:
                    rowNumber = (int)e.Lap.Number - 1;
                    break;
            }

            // A race without a column, or a lap outside the table's rows, is skipped instead of
            // throwing.
            if (column == null || rowNumber < 0 || rowNumber >= PassingTable.Rows.Count)
            {
                PassingTable.ColumnChanged += LapTableOnColumnChanged;
                return;
            }

            switch (_tableMode)
            {
                case TableMode.Passings:
                    PassingTable.Rows[rowNumber][column] = e.Lap.PassageTime;
                    break;
                case TableMode.Laps:
                    PassingTable.Rows[rowNumber][column] = e.Lap.LapTime;
                    break;
            }

            // The table is announced again after a cell write so its bindings refresh.
            RaisePropertyChanged(nameof(PassingTable));
            PassingTable.ColumnChanged += LapTableOnColumnChanged;
        }
    }
}
