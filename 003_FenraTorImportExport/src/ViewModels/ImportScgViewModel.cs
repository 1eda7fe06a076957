/*
 * Reads events, competitions, skaters, competitors, transponders, draws and transponder
 * assignments from an SCG SQL database through Enterprise Library accessors, and writes them into
 * the application's Entity Framework context. The constructor loads the event list. Choosing an
 * event fills a bindable list of competition wrappers, which the user ticks by hand or with the
 * two selection commands. ImportDataCommand only raises OnSyncronizeData. SyncronizeData has the
 * DoWork signature and casts its sender to a BackgroundWorker. It imports in a fixed order and
 * saves after each stage, because later stages rely on the skater, competition and competitor ids
 * that earlier stages produce.
 */
using Microsoft.Practices.EnterpriseLibrary.Common.Utility;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;
using Prism.Commands;
using Prism.Services.Dialogs;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.ImportExport.Support;
using FenraTor.Infrastructure;
using FenraTor.Infrastructure.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace FenraTor.ImportExport.ViewModels
{
    /// <summary>
    /// Dialog view model: SetProperty comes from the ViewModel base, and IDialogAware lets Prism
    /// host it as a dialog and pass it a title.
    /// </summary>
    public class ImportScgViewModel : ViewModel, IDialogAware
    {
        /// <summary>
        /// Supplies the SCG connection string, the currently selected local event and fresh
        /// DbContext instances.
        /// </summary>
        private readonly IFenraTorContext _appContext;
        /// <summary>
        /// Every raw SQL read against the SCG database goes through this one SqlDatabase, which is
        /// built from the context's connection string.
        /// </summary>
        private readonly Database _dB;
        private ICollectionView _scgEvent;
        private ScgEvent _selectedScgEvent;

        /// <summary>
        /// Source list behind Competitions; LoadCompetitions clears and refills it on each event
        /// change, and SyncronizeData later reads each item's Selected flag from it.
        /// </summary>
        private readonly BindingList<SyncCompetition> _competitions = new BindingList<SyncCompetition>();
        /// <summary>
        /// Translates a distance in meters into the id string that Distance is built from, e.g.
        /// 1500 becomes "ID_1500"; the competition query filters to exactly these six distances, so
        /// the lookup always finds its key.
        /// </summary>
        private readonly Dictionary<int, string> _distanceDictionary = new Dictionary<int, string> { { 500, "ID_500" }, { 1000, "ID_1000" }, { 1500, "ID_1500" }, { 3000, "ID_3000" }, { 5000, "ID_5000" }, { 10000, "ID_10000" } };

        public ImportScgViewModel(IFenraTorContext appContext)
        {
            this._appContext = appContext;

            // Wrapping the BindingList makes clears and additions raise CollectionChanged, which
            // the handler below depends on.
            Competitions = new BindingListCollectionView(_competitions);

            // Flips the Selected flag of each competition; it can run only while the list has
            // entries.
            SelectAllCommand = new DelegateCommand(() =>
            {
                _competitions.ForEach(x => x.Selected = !x.Selected);
            },
                () => !Competitions.IsEmpty);

            // Ticks every competition starting now or later and leaves the others untouched, so it
            // never clears a selection.
            SelectSmartCommand = new DelegateCommand(() =>
            {
                _competitions.ForEach(x => { if (x.Start >= DateTime.Now) x.Selected = true; });
            },
                () => !Competitions.IsEmpty);
            
            // Import is enabled only once an event is chosen; its action only raises
            // OnSyncronizeData.
            ImportDataCommand = new DelegateCommand(ExecuteMethod, () => SelectedScgEvent != null);

            this._dB = new SqlDatabase(_appContext.ScgConnectionString);

            // Both selection commands test Competitions.IsEmpty, so their CanExecute is re-queried
            // whenever the list changes.
            Competitions.CollectionChanged += (object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs args) =>
            {
                SelectAllCommand.RaiseCanExecuteChanged();
                SelectSmartCommand.RaiseCanExecuteChanged();
            };

            // The event list is read synchronously here, so a database error surfaces as an
            // exception from the constructor.
            LoadScgEvents();
        }
        
        public ICollectionView ScgEvents
        {
            get => _scgEvent;
            set => SetProperty(ref _scgEvent, value);
        }

        public ICollectionView Competitions { get; }

        /// <summary>
        /// Setting the same event again makes SetProperty return false and skips the reload; a new
        /// value refreshes the import command and reloads competitions, and null leaves the list
        /// empty.
        /// </summary>
        public ScgEvent SelectedScgEvent
        {
            get => _selectedScgEvent;
            set
            {
                if (!SetProperty(ref _selectedScgEvent, value))
                {
                    return;
                }

                ImportDataCommand.RaiseCanExecuteChanged();

                LoadCompetitions(value);
            }
        }
        
        public DelegateCommand SelectAllCommand { get; }
        public DelegateCommand SelectSmartCommand { get; }
        public DelegateCommand ImportDataCommand { get; }

        public event EventHandler<EventArgs> OnSyncronizeData;

        private void ExecuteMethod()
        {
            OnSyncronizeData?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// BuildAllProperties maps columns onto properties with matching names, which is why the
        /// query aliases Event and Info to ScgId and Title; each call replaces the ScgEvents view.
        /// </summary>
        public void LoadScgEvents()
        {
            var scgEventMapper = MapBuilder<ScgEvent>.BuildAllProperties();
            var scgEvents = _dB.ExecuteSqlStringAccessor("SELECT E.Event AS ScgId, E.Info AS Title, E.Active FROM WORLDCUPEVENTS AS E ",
                    scgEventMapper).ToList();
            ScgEvents = new ListCollectionView(scgEvents);
        }

        private void LoadCompetitions(ScgEvent scgEvent)
        {
            // Cleared before the null check, so choosing no event leaves an empty list.
            _competitions.Clear();

            if (scgEvent == null)
            {
                return;
            }

            // MapNoProperties sets only the properties mapped below; everything else on
            // Competition keeps its default.
            var competitionMapper = MapBuilder<Competition>.MapNoProperties();
            // A Category value of 1 means Women; any other value means Men.
            competitionMapper.Map(x => x.Category).WithFunc(record => Convert.ToInt32(record["Category"]) == 1 ? Categories.Women : Categories.Men);
            // DistanceMeters 3000 becomes "ID_3000"; any distance outside the dictionary would
            // throw KeyNotFoundException.
            competitionMapper.Map(x => x.Distance).WithFunc(record => new Distance(_distanceDictionary[Convert.ToInt32(record["DistanceMeters"])]));
            competitionMapper.Map(x => x.Division).WithFunc(record =>
            {
                // Divisions are read only for events whose ScgId is below 10: groep 1 gives
                // Division A and any other value gives B, while ScgId 10 or more gives a null
                // division.
                if(scgEvent.ScgId >= 10) 
                    return default(Divisions?);

                return Convert.ToInt32(record["groep"]) == 1 ? Divisions.Division_A : Divisions.Division_B;
            });
            // The event id comes from the local selected event, not from the SCG row.
            competitionMapper.Map(x => x.EventId).WithFunc(x => _appContext.SelectedEvent.EventId);
            competitionMapper.Map(x => x.ScheduleTime).ToColumn("Date");
            competitionMapper.Map(x => x.ScheduleNumber).ToColumn("ScheduleNumber");
            competitionMapper.Map(x => x.RefereeId).ToColumn("RefereeId");
            competitionMapper.Map(x => x.StarterId).ToColumn("StarterId");

            // The left joins keep competitions that have no officials, in which case RefereeId and
            // StarterId stay null; at this point they hold ISU ids, which GetOfficials converts
            // later. Rows come back ordered by date.
            var competitions = _dB.ExecuteSqlStringAccessor("SELECT C.*, R.ISUID AS RefereeId, S.ISUID AS StarterId FROM Competition AS C " +
                    "LEFT JOIN Officials AS O ON C.IndexNumber = O.Competition " +
                    "LEFT JOIN ISU_MEMBERS AS R ON O.Referee = R.ID " +
                    "LEFT JOIN ISU_MEMBERS AS S ON O.Starter = S.ID " +
                $"WHERE Event = {scgEvent.ScgId} AND DistanceMeters IN (500, 1000, 1500, 3000, 5000, 10000) AND ScheduleNumber IS NOT NULL ORDER BY Date",
                    competitionMapper.Build()).ToList();

            // number the distances
            foreach (var rows in competitions.GroupBy(c => new { c.CategoryDbValue, c.Distance.DistanceId, c.DivisionDbValue })
                                             .Select(q => new { q.Key, Count = q.Count() })
                                             .Where(x => x.Count > 1))
            {
                // Only groups with more than one competition of the same category, distance and
                // division are numbered, from 1 in schedule-time order; for example, two women's
                // 500 m Division A races at 10:00 and 14:00 get 1 and 2, while a lone race keeps
                // its default DistanceNumber. The anonymous key compares by value, so equal fields
                // fall into one group.
                var count = 1;
                foreach (var comp in competitions.Where(x=> x.CategoryDbValue == rows.Key.CategoryDbValue && x.Distance.DistanceId == rows.Key.DistanceId && x.DivisionDbValue == rows.Key.DivisionDbValue).OrderBy(x=>x.ScheduleTime))
                {
                    comp.DistanceNumber = count++;
                }
            }

            // Runs once per competition, and each call opens its own DbContext.
            competitions.ForEach(x => GetOfficials(x));

            // Only competitions with a positive ScheduleNumber are wrapped and shown.
            _competitions.AddRange(new List<SyncCompetition>(competitions.Select(x=>new SyncCompetition(x)).Where(x => x.ScheduleNumber > 0)).ToList());
        }

        /// <summary>
        /// Replaces the SCG ISU ids with local person ids. The id is turned into a string because
        /// Official.ISUID is compared as text. When no official matches, the field becomes null.
        /// SingleOrDefault throws if two officials share an ISU id.
        /// </summary>
        private void GetOfficials(Competition objCompetition)
        {
            using (var dbContext = _appContext.GetDbContext())
            {
                if (objCompetition.RefereeId.HasValue)
                {
                    var refId = objCompetition.RefereeId.Value.ToString();
                    objCompetition.RefereeId = dbContext.Set<Official>().SingleOrDefault(x => x.ISUID == refId)?.PersonId;
                }

                if (objCompetition.StarterId.HasValue)
                {
                    var staId = objCompetition.StarterId.Value.ToString();
                    objCompetition.StarterId = dbContext.Set<Official>().SingleOrDefault(x => x.ISUID == staId)?.PersonId;
                }
            }
        }

        /// <summary>
        /// Runs one query per competition to link each transponder to a competitor through the bib
        /// number. competition.CompetitionId must already hold the local id that SyncronizeData
        /// assigns. First throws when a bib number matches no competitor in the passed list.
        /// </summary>
        private List<TransponderAssignment> GetAssignments(ScgEvent scgEvent, List<Competition> competitions, List<IndividualCompetitor> competitors)
        {
            var items = new List<TransponderAssignment>();

            foreach (var competition in competitions)
            {
                var mapper = MapBuilder<TransponderAssignment>.MapNoProperties()
                    .Map(x => x.TransponderId).WithFunc(row => (string)row["scgId"])
                    .Map(x => x.CompetitionId).WithFunc(row => competition.CompetitionId)
                    .Map(x => x.CompetitorId).WithFunc(row =>
                    {
                        var cnr = Convert.ToInt32(row["BibNumber"]);
                        return competitors.First(x => x.CNR == cnr).CompetitorId;
                    }).Build();

                var assignments = _dB.ExecuteSqlStringAccessor(
                    $@"SELECT SCGid, BibNumber
                      FROM [AMBStartList] INNER JOIN Competition AS C ON Competition = C.INdexNumber
                      WHERE C.Event = {scgEvent.ScgId} AND C.ScheduleNumber = {competition.ScheduleNumber} AND BibNumber > 0
                      ORDER BY SCGid", mapper);
                items.AddRange(assignments);
            }

            return items;
        }

        /// <summary>
        /// Runs one draw query per competition; the row is turned into results by DrawMapper, which
        /// takes the competition id from its constructor argument.
        /// </summary>
        private List<IndividualResult> GetDraws(ScgEvent scgEvent, List<Competition> competitions, List<IndividualCompetitor> competitors)
        {
            var items = new List<IndividualResult>();

            foreach (var competition in competitions)
            {
                var draws = _dB.ExecuteSqlStringAccessor(
                    $@"SELECT {competition.CompetitionId} As CompetitionId, D.DrawNr, D.InnerNr AS InnerNr, D.OuterNr AS OuterNr
                        FROM Draw AS D INNER JOIN Competition AS C ON D.Competition = C.IndexNumber
                        WHERE  C.Event = {scgEvent.ScgId} AND C.ScheduleNumber = {competition.ScheduleNumber}",
                    new DrawMapper(competition.CompetitionId, competitors));

                items.AddRange(draws);
            }

            return items;
        }

        /// <summary>
        /// Each draw row yields up to two results sharing DrawNr as the start number: the inner
        /// lane gets a White armband and the outer lane a Red one. A number that matches no
        /// competitor, or matches only CNR 0, adds nothing; for example, DrawNr 3, InnerNr 12,
        /// OuterNr 0 gives one White result for competitor 12 with start number 3.
        /// </summary>
        private class DrawMapper : IResultSetMapper<IndividualResult>
        {
            private readonly int _competitionId;
            private readonly IEnumerable<IndividualCompetitor> _competitors;
            public DrawMapper(int competitionId, IEnumerable<IndividualCompetitor> competitors)
            {
                _competitionId = competitionId;
                _competitors = competitors;
            }

            public IEnumerable<IndividualResult> MapSet(IDataReader reader)
            {
                var results = new List<IndividualResult>();
                while (reader.Read())
                {
                    var innerComp = _competitors.FirstOrDefault(x => x.CNR == Convert.ToInt32(reader["InnerNr"]) && x.CNR != 0);
                    if (innerComp != null)
                    {
                        var innerResult = new IndividualResult
                        {
                            CompetitionId = _competitionId,
                            CompetitorId = innerComp.CompetitorId,
                            Armband = Armbands.White,
                            StartNumber = Convert.ToInt32(reader["DrawNr"])
                        };
                        results.Add(innerResult);
                    }

                    var outerComp = _competitors.FirstOrDefault(x => x.CNR == Convert.ToInt32(reader["OuterNr"]) && x.CNR != 0);

                    if (outerComp != null)
                    {
                        var outerResult = new IndividualResult
                        {
                            CompetitionId = _competitionId,
                            CompetitorId = outerComp.CompetitorId,
                            Armband = Armbands.Red,
                            StartNumber = Convert.ToInt32(reader["DrawNr"])
                        };

                        results.Add(outerResult);
                    }
                }

                return results;
            }
        }

        private class IsuIdParameterMapper : IParameterMapper
        {
            public void AssignParameters(DbCommand command, object[] parameterValues)
            {
                for (var i = 0; i < parameterValues.Length; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = $"@isuId{i}";
                    parameter.Value = parameterValues[i] ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }
            }
        }

        /// <summary>
        /// Reads every row of the AMB table, whatever the event, pairing the SCG transponder id
        /// with its code.
        /// </summary>
        private List<Transponder> GetTransponders()
        {
            var transponderMapper = MapBuilder<Transponder>.MapNoProperties();
            transponderMapper.Map(x => x.TransponderId).ToColumn("scgId");
            transponderMapper.Map(x => x.Code).ToColumn("ambId");

            return new List<Transponder>(_dB.ExecuteSqlStringAccessor(
                "SELECT scgId, ambId\r\n" +
                "FROM AMB",
                transponderMapper.Build()));
        }

        /// <summary>
        /// For an active event, every Name row with a number and an ISU id becomes a competitor.
        /// Otherwise only skaters with times at the six distances in this event count, and GROUP BY
        /// removes duplicates. SkaterId comes from the PersonId of the passed skaters, which
        /// SyncronizeData supplies after saving them. First throws on an unmatched ISU id.
        /// </summary>
        private List<IndividualCompetitor> GetCompetitors(ScgEvent scgEvent, List<Skater> skaters)
        {
            var competitorMapper = MapBuilder<IndividualCompetitor>.MapNoProperties();
            competitorMapper.Map(x => x.CNR).ToColumn("Number");
            competitorMapper.Map(x => x.SkaterId).WithFunc(reader =>
            {
                return skaters.First(x => x.ISUID == (string)reader["isuId"]).PersonId;
            });
            competitorMapper.Map(x => x.EventId).WithFunc(record => _appContext.SelectedEvent.EventId);

            var strSql = string.Empty;
            if (scgEvent.Active)
            {
                strSql = @"SELECT Number,  S.FirstName, S.LastName, isuID
                    FROM Name AS S
                    WHERE number is not null AND ISUID is not null
                    ORDER BY Number";
            }
            else
            {
                strSql = $@"SELECT T.Number,  S.FirstName, S.LastName, isuID
                    FROM Name AS S INNER JOIN TIMES AS T ON S.IndexNumber = T.IndexNumber INNER JOIN Competition AS C ON T.Competition = C.IndexNumber AND T.DistanceMeters IN(500, 1000, 1500, 3000, 5000, 10000)
                    WHERE T.Event = {scgEvent.ScgId}
                    GROUP BY T.Number, S.Category, S.FirstName, S.LastName, isuID
                    ORDER BY T.Number";
            }

            return new List<IndividualCompetitor>(_dB.ExecuteSqlStringAccessor(strSql, competitorMapper.Build()));
        }

        /// <summary>
        /// Uses the same Active switch as GetCompetitors: either all numbered Name rows with an ISU
        /// id, or only skaters with times in this event. Category 1 maps to Female and anything
        /// else to Male.
        /// </summary>
        private List<Skater> GetSkaters(ScgEvent scgEvent)
        {
            var skaterMapper = MapBuilder<Skater>.MapNoProperties();
            skaterMapper.Map(x => x.FirstName).ToColumn("FirstName");
            skaterMapper.Map(x => x.LastName).ToColumn("LastName");
            skaterMapper.Map(x => x.Country).WithFunc(record => new Country((string)record["Nation"]));
            skaterMapper.Map(x => x.ISUID).ToColumn("isuID");
            skaterMapper.Map(x => x.Gender).WithFunc(record => Convert.ToInt32(record["Category"]) == 1 ? Genders.Female : Genders.Male);
            skaterMapper.Map(x => x.BirthDate).ToColumn("DateOfBirth");

            var strSql = string.Empty;
            if (scgEvent.Active)
            {
                strSql = @"SELECT DISTINCT FirstName, LastName, Nation, isuID, Name.Category, DateOfBirth
                FROM NAME where number is not null AND isuID is not null";
            }
            else
            {
                strSql = $@"SELECT DISTINCT FirstName, LastName, Nation, isuID, Name.Category, DateOfBirth
                FROM NAME
                INNER JOIN TIMES ON NAME.IndexNumber = TIMES.IndexNumber
                INNER JOIN COMPETITION AS C ON TIMES.Competition = C.IndexNumber AND C.DistanceMeters IN (500, 1000, 1500, 3000, 5000, 10000)
                WHERE C.Event = {scgEvent.ScgId}";
            }

            var skaters =
                _dB.ExecuteSqlStringAccessor(
                    strSql, skaterMapper.Build()).ToList();

            return skaters;
        }

        /// <summary>
        /// The distance id is built from the column, so 1000 becomes "ID_1000"; the time is divided
        /// by 100, so 3712 becomes 37.12.
        /// </summary>
        private List<IndividualRecord> GetPersonalBest(List<Skater> skaters)
        {
            var pbMapper = MapBuilder<IndividualRecord>.MapNoProperties()
                .Map(x => x.RecordType).WithFunc(row => RecordTypes.Personal)
                .Map(x => x.Distance).WithFunc(row => new Distance($"ID_{row["Distance"]}"))
                .Map(x => x.Date).ToColumn("Date")
                .Map(x => x.EventName).ToColumn("Location")
                .Map(x => x.SkaterId).WithFunc(row => skaters.First(x => x.ISUID == (string)row["isuID"]).PersonId)
                .Map(x => x.Time).WithFunc(row => Convert.ToDecimal(row["time"]) / 100).Build();

            // One placeholder is made per skater, so three skaters give "@isuId0, @isuId1,
            // @isuId2"; isuIds holds the values in the same order.
            var strIds = string.Join(", ", skaters.Select((x, i) => $"@isuId{i}"));
            var isuIds = skaters.Select(x => (object)x.ISUID).ToArray();
            return _dB.ExecuteSqlStringAccessor(
                "SELECT Name.isuID, Time, Distance, Location, Date\r\n" +
                "                              FROM [dbo].[PB]\r\n" +
                "                              INNER JOIN NAme ON Pb.IndexNumber = Name.IndexNumber\r\n" +
               $"                    WHERE Name.ISUID IN ({strIds})"
                , new IsuIdParameterMapper(), pbMapper, isuIds).ToList();
        }

        /// <summary>
        /// Imports the selected event in stages, reporting progress between them; each stage is
        /// saved before the next reads ids it produced.
        /// </summary>
        public void SyncronizeData(object sender, DoWorkEventArgs e)
        {
            using (var dbContext = _appContext.GetDbContext())
            {
                var worker = (BackgroundWorker)sender;
                worker.ReportProgress(0, "Importing Skaters...");

                // Forcing Active to true makes GetSkaters and GetCompetitors take their Name-table
                // branch.
                _selectedScgEvent.Active = true;
                var skaters = GetSkaters(_selectedScgEvent);
                foreach (var skater in skaters)
                {
                    // Copies the stored ShortCode onto the incoming skater, because AddOrUpdate,
                    // matched on ISUID, overwrites the stored entity with the incoming values.
                    var prev = dbContext.Set<Skater>().FirstOrDefault(x => x.ISUID == skater.ISUID);
                    if(prev != null)
                    {
                        skater.ShortCode = prev.ShortCode;
                    }
                }

                dbContext.Set<Skater>().AddOrUpdate(x => x.ISUID, skaters.ToArray());
                dbContext.SaveChanges();

                worker.ReportProgress(10, "Importing Personal Best...");

                // A personal best is matched by skater, distance id and record type; a match is
                // updated in place, and otherwise the record is added.
                foreach (var record in GetPersonalBest(skaters))
                {
                    var dbRecord = dbContext.Set<IndividualRecord>().FirstOrDefault(x =>
                        x.SkaterId == record.SkaterId && x.Distance.DistanceId == record.Distance.DistanceId && x.RecordTypeDbValue == record.RecordTypeDbValue);

                    if (dbRecord == null)
                    {
                        dbContext.Set<IndividualRecord>().Add(record);
                    }
                    else
                    {
                        dbRecord.Date = record.Date;
                        dbRecord.Time = record.Time;
                        dbRecord.EventName = record.EventName;
                    }
                }

                dbContext.SaveChanges();

                // competitions
                var competitions = _competitions.Where(x => x.Selected).Select(x => x.Competition).ToList();
                // Each selected competition gets the local id found by schedule number and event;
                // a missing match gives 0, which the draw and assignment stages then use.
                foreach (var competition in competitions)
                {
                    competition.CompetitionId =
                        dbContext.Set<Competition>().Where(x => x.ScheduleNumber == competition.ScheduleNumber
                                                                && x.EventId == competition.EventId)
                            .FirstOrDefault()?.CompetitionId ?? 0;
                }

                worker.ReportProgress(30, "Importing Competitors...");

                // Competitors are upserted on CNR plus event id, using the skaters just saved.
                var competitors = GetCompetitors(_selectedScgEvent, skaters);
                dbContext.Set<IndividualCompetitor>()
                    .AddOrUpdate(x => new { x.CNR, x.EventId }, competitors.ToArray());
                dbContext.SaveChanges();

                worker.ReportProgress(40, "Importing Transponders...");

                var transponders = GetTransponders();
                // Transponders are upserted on the pair of SCG id and code.
                dbContext.Set<Transponder>().AddOrUpdate(x => new { x.TransponderId, x.Code }, transponders.ToArray());
                dbContext.SaveChanges();

                worker.ReportProgress(75, "Importing Draws...");

                // Draws are built with the local competition ids assigned above.
                var draws = GetDraws(_selectedScgEvent, competitions, competitors);
                var resultContext = dbContext.Set<IndividualResult>();
                foreach (var competition in competitions)
                {
                    // Existing results are wiped only while the local competition is not official. An
                    // official competition keeps its results, and the draw is merged in by
                    // competition and competitor.
                    if (resultContext.Any(x => x.CompetitionId == competition.CompetitionId && !x.Competition.IsOfficial))
                    {
                        // The removal is saved before AddOrUpdate, which looks up matches in the
                        // database, so the deleted rows are not matched and updated.
                        resultContext.RemoveRange(resultContext.Where(x => x.CompetitionId == competition.CompetitionId).ToArray());
                        dbContext.SaveChanges();
                    }

                    resultContext.AddOrUpdate(x => new { x.CompetitionId, x.CompetitorId }, draws.Where(x => x.CompetitionId == competition.CompetitionId).ToArray());
                    dbContext.SaveChanges();
                }

                worker.ReportProgress(90, "Importing Assignments...");

                // All stored assignments of each selected competition are removed and saved before
                // the new set is upserted on competition, competitor and transponder.
                var assignments = GetAssignments(SelectedScgEvent, competitions, competitors);
                foreach (var competition in competitions)
                {
                    dbContext.Set<TransponderAssignment>().RemoveRange(
                        dbContext.Set<TransponderAssignment>().Where(x => x.CompetitionId == competition.CompetitionId).ToList());
                    dbContext.SaveChanges();
                }

                dbContext.Set<TransponderAssignment>().AddOrUpdate(x => new { x.CompetitionId, x.CompetitorId, x.TransponderId },
                        assignments.ToArray());
                dbContext.SaveChanges();

            }
        }

        /// <summary>
        /// The dialog can always be closed.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// The dialog title comes from the "title" dialog parameter.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Title = parameters.GetValue<string>("title");
        }

        public string Title { get; private set; }

        public event Action<IDialogResult> RequestClose;
    }
}
