/*
 * Computes championship standings from individual stage results: each result with a status becomes
 * a Point worth its time divided by the stage distance over 500, points are summed per Standing,
 * and standings are ranked with ties broken on times. Calculate runs these steps in order, because
 * totals need points and ranking needs totals. It then deletes stored points whose result has no
 * status. Subclasses can override Precision.
 */
using System.Data.Entity;

using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.ChampionshipRules;

public abstract class BaseChampionshipRule : IChampionshipRule
{
    /// <summary>
    /// Precision passed to DbSafeDecimal for the result time before dividing; the quotient always
    /// uses 3.
    /// </summary>
    protected virtual int Precision => 2;
    
    public virtual void Calculate(IDbContext dbContext, Championship championship)
    {
        CalculatePoints(championship, dbContext);
        CalculateTotalPoints(championship);
        CalculateRanking(championship);
        // Points whose result has no status are never summed, so they are deleted from the store.
        dbContext.Set<Point>().RemoveRange(dbContext.Set<Point>().Where(x => x.Result.Status == null));
    }
    
    protected virtual void CalculatePoints(Championship championship, IDbContext dbContext)
    {
        // Competitors that had a non-Finished status in an earlier stage score nothing in later
        // stages.
        HashSet<int> deletedCompetitorIds = new();
        foreach (var stage in championship.Stages.OrderBy(x => x.Number).ToList())
        {
            var distance = stage.Competition.Distance.TotalDistance;
            if (distance == null) continue;
            // Points are time per 500 of distance: a distance of 1000 gives divider 2, so a time
            // of 80.5 scores 40.25.
            var divider = ((decimal) distance.Value / 500);

            var stageResults = dbContext.Set<IndividualResult>()
                .Where(x => x.CompetitionId == stage.CompetitionId)
                .ToList();
            foreach (IndividualResult result in stageResults)
            {
                if (!deletedCompetitorIds.Contains(result.CompetitorId))
                {
                    CalculateResultPoints(championship, stage, result, divider);
                }
                // Recorded after scoring, so the stage carrying the non-Finished status still gets
                // its zero point.
                if (result.Status != null && result.Status != ResultStatus.Finished) deletedCompetitorIds.Add(result.CompetitorId);
            }
        }

        // Standings with no stage 1 point, including those with no points at all, are dropped;
        // only tracked entities are also removed from the set.
        foreach (var standing in championship.Standings.Where(
                     x => x.Points.All(p => p.Stage.Number != 1)).ToList())
        {
            championship.Standings.Remove(standing);
            
            if (dbContext.Entry(standing).State != EntityState.Detached)
            {
                dbContext.Set<Standing>().Remove(standing);
            }
        }
    }

    protected virtual void CalculateTotalPoints(Championship championship)
    {
        foreach (var standing in championship.Standings.ToList())
        {
            // Reset so standings that ranking skips keep no stale rank.
            standing.Rank = null;
            standing.TotalPoints = 0;
            // Only points with a result status count, in stage order, so Status ends as the last
            // counted stage's status; LastStage counts every point.
            foreach (var point in standing.Points.OrderBy(x => x.Stage.Number).ToList().Where(point => point.Result?.Status != null))
            {
                standing.TotalPoints += point.Points;
                standing.Status = point.Result?.Status;
            }
            standing.LastStage = standing.Points.Count;
        }
    }

    protected virtual void CalculateRanking(Championship championship)
    {
        List<Standing> standings = championship.Standings.ToList();
        standings.Sort();
        for (int i = 0; i < standings.Count; i++)
        {
            var standing = standings[i];
            if (standing.TotalPoints == null || standing.TotalPoints.Value <= decimal.Zero) continue;
            
            if (i == 0 || (i > 0 && standings[i - 1].CompareTo(standing) != 0))
            {
                // Rank follows sorted position, so after two standings share rank 1 the next gets
                // 3; null or non-positive totals stay unranked.
                standing.Rank = i + 1;
            }
            else
            {
                SolveTie(championship, standings, i, i - 1);
            }

            // Gap to the first sorted standing, floored at zero: 41.000 against 40.250 gives
            // 0.750.
            var pointsBehind = (standing.TotalPoints ?? 0) - (standings[0].TotalPoints ?? 0);
            standing.PointsBehind = pointsBehind > decimal.Zero ? pointsBehind : decimal.Zero;
        }
    }

    /// <summary>
    /// Walks back from otherIndex while totals match; each earlier standing that times cannot
    /// separate passes its rank to the tied one.
    /// </summary>
    protected virtual void SolveTie(Championship championship, List<Standing> standings, int tieIndex, int otherIndex)
    {
        while(true)
        {
            if (otherIndex < 0) return;
            
            var tieStanding = standings[tieIndex];
            var otherStanding = standings[otherIndex];
            
            if (tieStanding.TotalPoints != otherStanding.TotalPoints) return;

            if (CanSolveTieOnFastestTime(championship, tieStanding, otherStanding) == false)
            {
                tieStanding.Rank = otherStanding.Rank;
            }

            otherIndex--;
        }
    }

    private bool CanSolveTieOnFastestTime(Championship championship, Standing tieStanding, Standing otherStanding)
    {
        if (tieStanding.TotalPoints == null && otherStanding.TotalPoints == null)
            return false;

        if (tieStanding.TotalPoints <= 0 && otherStanding.TotalPoints <= 0)
            return false;

        // Latest stage first; the first stage where both have a result and the times differ
        // decides. A null time is neither less nor greater, so that stage is passed over.
        var stageIds = championship.Stages
            .OrderByDescending(x => x.Number)
            .Select(x => x.ChampionshipStageId);

        foreach (var stageId in stageIds)
        {
            var tieResult = tieStanding.Points.FirstOrDefault(x => x.Stage.ChampionshipStageId == stageId)?.Result;
            var otherResult = otherStanding.Points.FirstOrDefault(x => x.Stage.ChampionshipStageId == stageId)?.Result;
            if (tieResult == null || otherResult == null) continue;

            if (tieResult.Time < otherResult.Time)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }
            
            if (tieResult.Time > otherResult.Time)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }
        }

        return false;
    }

    private void DemoteTie(Standing tieStanding, Standing otherStanding)
    {
        // Places the tied standing one below the other unless it already ranks lower.
        if (tieStanding.Rank == null || tieStanding.Rank <= otherStanding.Rank)
        {
            tieStanding.Rank = otherStanding.Rank + 1;
        }
    }

    private void PromoteTie(Standing tieStanding, Standing otherStanding)
    {
        // The tied standing takes the other's rank unless already better, and the other drops by
        // one.
        if (tieStanding.Rank == null || tieStanding.Rank > otherStanding.Rank)
        {
            tieStanding.Rank = otherStanding.Rank;
        }
        
        otherStanding.Rank = otherStanding.Rank + 1;
    }

    private void CalculateResultPoints(Championship championship, ChampionshipStage stage, 
        IndividualResult result, decimal divider)
    {
        var standing = championship.Standings.FirstOrDefault(x => x.CompetitorId == result.CompetitorId);
        // Created even when the result has no status; a standing without a stage 1 point is
        // dropped later.
        if (standing == null)
        {
            standing = new Standing
            {
                Championship = championship,
                ChampionshipId = championship.ChampionshipId,
                CompetitorId = result.CompetitorId,
            };
            championship.Standings.Add(standing);
        }
        
        if (result.Status == null) return;
        Point? point = standing.Points.FirstOrDefault(x => x.StageId == stage.ChampionshipStageId);
        if (point == null)
        {
            point = new Point
            {
                StageId = stage.ChampionshipStageId,
                Stage = stage,
                Standing = standing,
                ResultId = result.ResultId,
                Result = result,
            };
        
            standing.Points.Add(point);
        }

        // A non-Finished status or missing time scores 0.
        if (result.Time != null && result.Status == ResultStatus.Finished)
        {
            point.Points = ((result.Time ?? 0).DbSafeDecimal(Precision) / divider).DbSafeDecimal(3);
        }
        else
        {
            point.Points = 0;
        }
    }
}
