/*
 * Reads, creates, saves and clears per-clock timing results for a competition through contexts
 * from the injected IFenraTorContext. Each public method opens its own context and disposes it
 * when done. GetResults chooses a query by distance type, loads clock results, laps and
 * competitors into that context, adds any missing ClockResult for the clock, and saves before
 * returning. SaveResultsAsync copies ranked values onto stored rows. ResetResultAsync unlinks
 * laps, clears the computed fields and deletes the clock laps of one result.
 */
namespace FenraTor.RaceController.Support
{

  #region

  using FenraTor.DAL.Entities;
  using FenraTor.Infrastructure.Interfaces;
  using FenraTor.Infrastructure.Annotations;
  using System;
  using System.Collections.Generic;
  using System.Data.Entity;
  using System.Linq;
  using System.Threading.Tasks;
  using FenraTor.DAL.Abstract;
  using FenraTor.RaceController.DTOs;

  #endregion

  public class ClockResultStore
  {
    #region Fields

    private readonly IFenraTorContext _appContext;

    #endregion

    #region Constructors

    public ClockResultStore([NotNull] IFenraTorContext appContext)
    {
      _appContext = appContext ?? throw new ArgumentNullException(nameof(appContext));
    }

    #endregion

    #region Public Methods

    public async Task ResetResultAsync(int clockResultId)
    {
      using (var dbContext = _appContext.GetDbContext())
      {
        // Clock laps are included so they can be unlinked and removed in the same save. An unknown
        // id returns without changes.
        var clockResult = await (dbContext.Set<ClockResult>().Include(x => x.ClockLaps).Where(x => (x.ClockResultId == clockResultId))).SingleOrDefaultAsync();
        if (clockResult == null)
        {
          return;
        }

        var clockLapIds = clockResult.ClockLaps.Select(x => x.ClockLapId).ToArray();
        // Laps pointing at this result's clock laps are unlinked before those rows are deleted. A
        // null ClockLapId is compared as 0.
        var laps = await (dbContext.Set<Lap>().Where(x => clockLapIds.Contains(x.ClockLapId ?? 0))).ToListAsync();
        foreach (var lap in laps)
        {
          lap.ClockLapId = null;
          lap.ClockLap = null;
        }

        clockResult.OperatorStatus = null;
        clockResult.Status = null;
        clockResult.Time = null;
        clockResult.Rank = null;
        clockResult.TimeBehind = null;

        // RemoveRange marks the rows deleted and Clear empties the loaded collection. The
        // unlinking, field resets and deletions all commit in one SaveChangesAsync.
        dbContext.Set<ClockLap>().RemoveRange(clockResult.ClockLaps);
        clockResult.ClockLaps.Clear();
        await dbContext.SaveChangesAsync();
      }
    }

    /// <summary>
    /// Returns the count reported by SaveChangesAsync. Ids with no stored row are skipped. If an id
    /// repeats in rankedResults, the later entry's values win.
    /// </summary>
    public async Task<int> SaveResultsAsync(List<RankClockResult> rankedResults)
    {
      var clockResultIds = rankedResults.Select(x => x.ClockResultId).ToArray();
      int saved;
      using (var dbContext = _appContext.GetDbContext())
      {
        var clockResults = await (dbContext.Set<ClockResult>().Where(r => clockResultIds.Contains(r.ClockResultId))).ToListAsync();
        foreach (var viewModel in rankedResults)
        {
          var clockResult = clockResults.SingleOrDefault(r => r.ClockResultId == viewModel.ClockResultId);
          if (clockResult != null)
          {
            clockResult.Time = viewModel.Time;
            clockResult.TimeBehind = viewModel.TimeBehind;
            clockResult.Status = viewModel.Status;
            // OperatorStatus is overwritten only when flagged, so an existing operator status
            // otherwise survives the re-rank.
            if (viewModel.PersistOperatorStatus)
            {
              clockResult.OperatorStatus = viewModel.OperatorStatus;
            }
            clockResult.Rank = viewModel.Rank;
          }
        }
        saved = await dbContext.SaveChangesAsync();
      }
      return saved;
    }
    public List<ClockResult> GetResults(int competitionId, int clockId, DistanceType distanceType)
    {
      using (var context = _appContext.GetDbContext())
      {
        List<Result> results = null;
        // The three team types share one query, and any other enum value throws.
        switch (distanceType)
        {
          case DistanceType.IndividualDistance:
            results = GetIndividualResults(context, competitionId, clockId);
            break;
          case DistanceType.TeamRelay:
          case DistanceType.TeamSprint:
          case DistanceType.TeamPursuit:
            results = GetTeamResults(context, competitionId, clockId);
            break;
          case DistanceType.MassStart:
            results = GetMassStartResults(context, competitionId, clockId);
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }

        if (results == null)
        {
          return new List<ClockResult>();
        }
        foreach (var result in results)
        {
          // The helper already loaded this clock's ClockResult rows into the same context, so they
          // can be found here through result.ClockResults.
          var clockResult = result.ClockResults.FirstOrDefault(x => x.ClockId == clockId);

          if (clockResult == null)
          {
            // For example, if three results exist and one has no row for clockId, one ClockResult
            // is added. SaveChanges then inserts it, so the next line yields one entry per result,
            // in query order.
            clockResult = new ClockResult { ClockId = clockId, ResultId = result.ResultId, Result = result };
            context.Set<ClockResult>().Add(clockResult);
          }
        }
        context.SaveChanges();
        // SingleOrDefault throws if a result holds two rows for the same clock.
        return results.Select(x => x.ClockResults.SingleOrDefault(cr => cr.ClockId == clockId)).ToList();
      }
    }
    #endregion

    #region Methods

    private List<Result> GetTeamResults(IDbContext context, int competitionId, int clockId)
    {
        var results = context
          .Set<TeamResult>()
          .Include(x => x.Competition)
          .Include(x => x.Footnotes)
          .Where(x => x.CompetitionId == competitionId);
        // Load runs only to track the rows in the context, which fills the navigation properties
        // of the results returned by ToList.
        context.Set<ClockResult>()
          .Include(x => x.ClockLaps).Where(cr => results.Any(r => r.ResultId == cr.ResultId) && cr.ClockId == clockId)
          .Load();
       // Team competitors referenced by these results are loaded with their members' competitors
       // and skaters.
       context.Set<TeamCompetitor>()
    .Include(x => x.Members.Select(y => y.Competitor.Skater))
    .Where(x => results.Any(result => result.CompetitorId == x.CompetitorId))
    .Load();
      return results.Cast<Result>().ToList();
    }

    private List<Result> GetIndividualResults(IDbContext context, int competitionId, int clockId)
    {
      IQueryable<IndividualResult> results = context.Set<IndividualResult>().Include(x => x.Competition).Include(x => x.Footnotes).Where(x => x.CompetitionId == competitionId);
        context.Set<ClockResult>().Include(x => x.ClockLaps).Where(cr => results.Any(r => r.ResultId == cr.ResultId) && cr.ClockId == clockId).Load();
        // Loads individual competitors that have any result, together with their skaters.
        context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x => x.Results.Any(r => r.CompetitorId == x.CompetitorId)).Load();
      return results.Cast<Result>().ToList();
    }

    private List<Result> GetMassStartResults(IDbContext context, int competitionId, int clockId)
    {
        // Mass start results use the same loading steps as individual results, but over the
        // MassStartResult set.
        var results = context.Set<MassStartResult>().Include(x => x.Competition).Include(x => x.Footnotes).Where(x => x.CompetitionId == competitionId);
        context.Set<ClockResult>().Include(x => x.ClockLaps).Where(cr => results.Any(r => r.ResultId == cr.ResultId) && cr.ClockId == clockId).Load();
        context.Set<IndividualCompetitor>().Include(x => x.Skater).Where(x => x.Results.Any(r => r.CompetitorId == x.CompetitorId)).Load();
        return results.Cast<Result>().ToList();
    }
    #endregion
  }
}
