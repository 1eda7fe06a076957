/*
 * Holds the passage times of one competition's finished results in memory, so that each new lap
 * time can be ranked against the field at once. Each time can also be compared with another
 * competitor and with a stored record. Setting Competition runs Reload, which loads the laps from
 * the database, then the final times under the final-lap key, and then the record laps if
 * CompareRecord is set. AddLapTime stores a time and returns its rank and deltas, and GetLapRank
 * returns the same triple for a time already held. Each load opens its own context from the
 * factory and disposes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Utilities
{
    /// <summary>
    /// No locks guard the two Hashtables or their inner dictionaries, so callers must serialize
    /// concurrent use.
    /// </summary>
    public class InMemoryLapStore
    {
        /// <summary>
        /// Keys are lap numbers and values are Dictionary&lt;int, decimal&gt; keyed by CNR.
        /// Hashtable compares boxed keys, so every lap number, the final lap included, is stored as
        /// a decimal like the callers' lap numbers.
        /// </summary>
        private readonly Hashtable _lapsTable = new Hashtable();
        /// <summary>
        /// Record passage times by lap number, filled only for individual distances. Lookups use
        /// Convert.ToInt32(lap), which rounds 1.5 to 2, so only entries stored under boxed int keys
        /// are found.
        /// </summary>
        private readonly Hashtable _recordTable = new Hashtable();
        private readonly Func<IDbContext> _createContext;

        /// <summary>
        /// Passed to DbSafeDecimal before times are ranked or subtracted. A change applies from the
        /// next call without a reload.
        /// </summary>
        public int LapTimePrecision { get; set; } = 2;

        public InMemoryLapStore(Func<IDbContext> createContextFunction)
        {
            _createContext = createContextFunction;
        }

        /// <summary>
        /// CNR to compare each time against. When it is null, AddLapTime and GetLapRank pick a
        /// faster competitor from the same lap instead.
        /// </summary>
        public int? CompareCnr { get; set; }
        /// <summary>
        /// Setting this does not reload anything, so ReloadRecords or Reload must run afterwards.
        /// </summary>
        public RecordTypes? CompareRecord { get; set; }

        private Competition _competition;
        public Competition Competition
        {
            get { return _competition; }
            set
            {
                // Assigning the same instance again skips the database round trip. A different
                // instance reloads everything, even when it is for the same competition.
                if (ReferenceEquals(_competition, value)) return;
                _competition = value;
                Reload();
            }
        }

        internal decimal FinalLap => _competition?.Distance.Laps ?? 0;

        public void Reload()
        {
            // Setting Competition to null leaves the lap table empty and returns before any query.
            _lapsTable.Clear();
            if (_competition == null) return;

            using (var context = _createContext())
            {
                // Competitor is included because its CNR becomes the inner dictionary key.
                foreach (var lap in from x in context.Set<Lap>().Include(x => x.Result.Competitor)
                    where x.Result.CompetitionId == _competition.CompetitionId && x.Result.Status == ResultStatus.Finished
                    select x)
                {
                    var lapTable = _lapsTable[lap.Number] as Dictionary<int, decimal>;
                    if (lapTable == null)
                    {
                        lapTable = new Dictionary<int, decimal>();
                        _lapsTable[lap.Number] = lapTable;
                    }

                    lapTable[lap.Result.Competitor.CNR] = lap.PassageTime;
                }

                // Runs after the lap loop, so a final time replaces any passage time stored for
                // the same CNR under the final-lap key.
                ReloadFinalTimes();
                ReloadRecords();
            }
        }

        /// <summary>
        /// Needs Competition to be set, because _competition.Distance is read without a null check.
        /// Mass start adds no final times, and an unknown distance type throws.
        /// </summary>
        public void ReloadFinalTimes()
        {
            switch (_competition.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    SetIndividualFinalTimes();
                    break;

                case DistanceType.TeamPursuit:
                case DistanceType.TeamSprint:
                case DistanceType.TeamRelay:
                    SetTeamFinalTimes();
                    break;

                case DistanceType.MassStart:
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// The table is cleared first, so with CompareRecord unset or a non-individual distance it
        /// stays empty and every record delta is null.
        /// </summary>
        public void ReloadRecords()
        {
            _recordTable.Clear();
            if(!CompareRecord.HasValue) return;

            switch (_competition.Distance.DistanceType)
            {
                case DistanceType.IndividualDistance:
                    SetIndividualRecordTimes();
                    break;

                case DistanceType.MassStart:
                    break;

                case DistanceType.TeamPursuit:
                    break;
                case DistanceType.TeamSprint:
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Overwrites any earlier time for this CNR and lap, then ranks the new time against the
        /// whole lap, its own entry included.
        /// </summary>
        public (int rank, decimal? time, decimal? record) AddLapTime(int cnr, decimal lap, decimal time)
        {
            (int rank, decimal? time, decimal? record) result = (0, null, null);

            Dictionary<int, decimal> table;
            if (_lapsTable[lap] is Dictionary<int, decimal> lapTable) table = lapTable;
            else
            {
                lapTable = new Dictionary<int, decimal>();
                _lapsTable[lap] = lapTable;
                table = lapTable;
            }

            table[cnr] = time;

            // Rank is one plus the number of strictly smaller times, so ties share a rank. With
            // 29.80, 30.12 and the new 30.12, one time is smaller and the rank is 2.
            result.rank = table.Values.Count(x => x.DbSafeDecimal(LapTimePrecision) < time.DbSafeDecimal(LapTimePrecision)) + 1;

            var comparingCnr = CompareCnr;
            if (comparingCnr is null)
            {
                try
                {
                    // Takes the first faster CNR that the dictionary enumerates, not necessarily
                    // the fastest, and compares raw times rather than DbSafeDecimal values. When
                    // no time is faster, FirstOrDefault yields 0, and the delta is then looked up
                    // under CNR 0.
                    comparingCnr = (from x in table where x.Key != cnr && x.Value < time select x.Key)
                        .FirstOrDefault();
                }
                catch (ArgumentNullException)
                {
                }
            }

            if (comparingCnr.HasValue)
            {
                // The delta is this time minus the compared time, so a slower competitor gets a
                // positive value. It stays null when the compared CNR has no time for this lap.
                result.time = table.TryGetValue(comparingCnr.Value, out decimal compareTime)
                    ? time.DbSafeDecimal(LapTimePrecision) - compareTime.DbSafeDecimal(LapTimePrecision)
                    : null;
            }

            if (CompareRecord.HasValue && _recordTable.Contains(Convert.ToInt32(lap)))
            {
                result.record = _recordTable[Convert.ToInt32(lap)] is decimal recordTime
                    ? time.DbSafeDecimal(LapTimePrecision) - recordTime.DbSafeDecimal(LapTimePrecision)
                    : null;
            }

            return result;
        }

        /// <summary>
        /// Read-only counterpart of AddLapTime for a time already stored. A rank of 0 with null
        /// deltas means the CNR has no time for this lap.
        /// </summary>
        public (int rank, decimal? time, decimal? record) GetLapRank(int cnr, decimal lap)
        {
            (int rank, decimal? time, decimal? record) result = (0, null, null);

            Dictionary<int, decimal> table;
            // Even here, an unknown lap gets an empty dictionary added to the table.
            if (_lapsTable[lap] is Dictionary<int, decimal> lapTable) table = lapTable;
            else
            {
                lapTable = new Dictionary<int, decimal>();
                _lapsTable[lap] = lapTable;
                table = lapTable;
            }

            if (!table.ContainsKey(cnr)) return result;
            var time = table[cnr];

            result.rank = table.Values.Count(x => x.DbSafeDecimal(LapTimePrecision) < time.DbSafeDecimal(LapTimePrecision)) + 1;

            var comparingCnr = CompareCnr;
            if (comparingCnr is null)
            {
                try
                {
                    comparingCnr = (from x in table where x.Key != cnr && x.Value < time select x.Key)
                        .FirstOrDefault();
                }
                catch (ArgumentNullException)
                {
                }
            }

            if (comparingCnr.HasValue)
            {
                result.time = table.TryGetValue(comparingCnr.Value, out var compareTime)
                    ? time.DbSafeDecimal(LapTimePrecision) - compareTime.DbSafeDecimal(LapTimePrecision)
                    : null;
            }

            if (CompareRecord.HasValue && _recordTable.Contains(Convert.ToInt32(lap)))
            {
                result.record = _recordTable[Convert.ToInt32(lap)] is decimal recordTime
                    ? time.DbSafeDecimal(LapTimePrecision) - recordTime.DbSafeDecimal(LapTimePrecision)
                    : null;
            }

            return result;
        }

        private void SetIndividualFinalTimes()
        {
            using (var context = _createContext())
            {
                foreach (var result in from x in context.Set<IndividualResult>().Include(x => x.Competitor)
                         where x.CompetitionId == _competition.CompetitionId && x.Status == ResultStatus.Finished
                         select x)
                {
                    var lapTable = _lapsTable[FinalLap] as Dictionary<int, decimal>;
                    if (lapTable == null)
                    {
                        lapTable = new Dictionary<int, decimal>();
                        _lapsTable[FinalLap] = lapTable;
                    }

                    // A finished result without a Time is stored as 0.
                    lapTable[result.Competitor.CNR] = result.Time ?? 0;
                }
            }
        }

        private void SetTeamFinalTimes()
        {
            using (var context = _createContext())
            {
                foreach (var result in from x in context.Set<TeamResult>().Include(x => x.Competitor)
                         where x.CompetitionId == _competition.CompetitionId && x.Status == ResultStatus.Finished
                         select x)
                {
                    var lapTable = _lapsTable[FinalLap] as Dictionary<int, decimal>;
                    if (lapTable == null)
                    {
                        lapTable = new Dictionary<int, decimal>();
                        _lapsTable[FinalLap] = lapTable;
                    }

                    lapTable[result.Competitor.CNR] = result.Time ?? 0;
                }
            }
        }

        /// <summary>
        /// Uses the record of the chosen type for this distance whose skater gender matches the
        /// competition category, taking the one with the latest Date.
        /// </summary>
        private void SetIndividualRecordTimes()
        {
            // The nullable enum is boxed as Enum for the lookup. ReloadRecords calls this only
            // after checking that CompareRecord has a value.
            var recordType = DbEnum.GetDbValue(CompareRecord as Enum);

            using (var context = _createContext())
            {
                var record = context.Set<IndividualRecord>().Include(x => x.Laps).Where(record =>
                        record.RecordTypeDbValue == recordType
                        && record.Distance.DistanceId == _competition.Distance.DistanceId
                        && record.Skater.GenderDbValue == _competition.CategoryDbValue)
                    .OrderByDescending(record => record.Date).FirstOrDefault();
                // With no matching record the table stays empty from the earlier clear.
                if (record == null) return;

                foreach (var lap in record.Laps)
                {
                    // Each lap Number is used as the key unchanged, so its type decides whether
                    // the int lookups in AddLapTime and GetLapRank find it.
                    _recordTable[lap.Number] = lap.PassageTime;
                }
            }
        }
    }
}
