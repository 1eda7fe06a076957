/*
 * Turns individual race times into championship standings where a lower total time ranks higher.
 * For each stage that has a total distance, every result gets a standing for its competitor and,
 * if it has a status, one point row for that stage holding the finish time. Totals then add each
 * distance's best time, count finished distances and derive a status. The ranking sorts on those
 * values and assigns shared ranks and the gap to the leader, so the steps must run in this order.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenraTor.DAL.Support.ChampionshipRules
{
    public class FastestTimeChampionshipRule : BaseChampionshipRule
    {
        /// <inheritdoc/>
        protected override void CalculatePoints(Championship championship, IDbContext dbContext)
        {
            foreach (var stage in championship.Stages.OrderBy(x => x.Number).ToList())
            {
                // Skipped stages add neither standings nor points for their results.
                if (stage.Competition.Distance.TotalDistance == null) continue;

                var results = dbContext.Set<IndividualResult>().Where(x => x.CompetitionId == stage.CompetitionId).ToList();

                foreach (var result in results)
                {
                    CalculateResultPoints(championship, stage, result);
                }
            }
        }

        /// <inheritdoc/>
        protected override void CalculateTotalPoints(Championship championship)
        {
            foreach (var standing in championship.Standings.ToList())
            {
                standing.Rank = null;

                //Count total points.
                if (standing.Points.Any(p => p.Result?.Status == ResultStatus.Finished))
                {
                    // Example: finished times 20.5 and 19.8 on one distance and 41.0 on another
                    // give 19.8 + 41.0 = 60.8; repeat runs of a distance count only their best
                    // time.
                    standing.TotalPoints = standing.Points
                        .Where(p => p.Result?.Status == ResultStatus.Finished)
                        .GroupBy(p => p.Stage.Competition.Distance) // group results by distance
                        .Select(group => new
                        {
                            Time = group
                                .Min(r => r.Points), // Select the lowest time for each distance
                            Distance = group.Key
                        })
                        .Sum(p => p.Time);
                }
                else
                {
                    standing.TotalPoints = null;
                }

                // Status is Finished if any result finished; otherwise it is the first non-null
                // status in point order, or null when none exists.
                standing.Status = standing.Points.Where(x => x.Result?.Status != null).Any(x => x.Result?.Status == ResultStatus.Finished)
                    ? ResultStatus.Finished
                    : standing.Points.Where(x => x.Result?.Status != null).Select(x => x.Result?.Status).FirstOrDefault();

                // Counts the finished distances, so that fewer of them rank after more.
                standing.LastStage = standing.Points.Where(p => p.Result?.Status == ResultStatus.Finished)
                    .Select(p => p.Stage.Competition.Distance).Distinct().Count();
            }
        }

        /// <inheritdoc/>
        protected override void CalculateRanking(Championship championship)
        {
            int rank = 1;

            // More finished distances come first, then standings with a status, then they are
            // ordered by status and then by ascending total time.
            var standings = championship.Standings
                .OrderByDescending(x => x.LastStage)
                .ThenByDescending(x => x.Status.HasValue)
                .ThenBy(x => x.Status)
                .ThenBy(x => x.TotalPoints)
                .ToList();

            // Standings with no total or a total of zero are skipped and keep the null rank set in
            // CalculateTotalPoints.
            for (int i = 0; i < standings.Count; i++)
            {
                var standing = standings[i];
                if (standing.TotalPoints.HasValue)
                {
                    // Insert rank
                    if (standing.TotalPoints.Value > 0)
                    {
                        // Ranks share a value when CompareTo finds the previous standing equal,
                        // otherwise they jump to the position; the first two being equal gives 1,
                        // 1, 3.
                        if (i > 0 && standings[i - 1].CompareTo(standing) != 0)
                        {
                            standing.Rank = rank = i + 1;
                        }
                        else
                        {
                            standing.Rank = rank;
                        }

                        // Insert points diff
                        var pointsDiff = standing.TotalPoints.GetValueOrDefault() - standings[0].TotalPoints.GetValueOrDefault();
                        // Gap to the first sorted standing, floored at 0: leader 60.8 and this
                        // 62.3 give 1.5.
                        standing.PointsBehind = pointsDiff > 0 ? pointsDiff : 0;
                    }
                }
            }
        }

        /// <inheritdoc/>
        protected override int Precision { get; } = 3;

        /// <summary>
        /// Calculates points for especial result
        /// </summary>
        /// <param name="championship">Championship</param>
        /// <param name="stage">Stage</param>
        /// <param name="result">Result</param>
        private void CalculateResultPoints(Championship championship, ChampionshipStage stage, IndividualResult result)
        {
            // A standing is created for each result's competitor, even when the result has no
            // status and gets no point.
            Standing? standing = championship.Standings.FirstOrDefault(x => x.CompetitorId == result.CompetitorId);
            if (standing == null)
            {
                standing = new Entities.Standing
                {
                    Championship = championship,
                    ChampionshipId = championship.ChampionshipId,
                    CompetitorId = result.CompetitorId
                };
                championship.Standings.Add(standing);
            }

            if (result.Status == null)
                return;

            // One point is kept per stage; a later result for that stage reuses it, and only
            // Points is overwritten.
            var point = standing.Points.FirstOrDefault(x => x.StageId == stage.ChampionshipStageId);
            if (point == null)
            {
                point = new Entities.Point
                {
                    StageId = stage.ChampionshipStageId,
                    Stage = stage,
                    Standing = standing,
                    ResultId = result.ResultId,
                    Result = result
                };
                standing.Points.Add(point);
            }

            // A finished result with a time scores that time at three decimal places; any other
            // status, or a finished result without a time, scores 0.
            if (result.Time != null && result.Status == ResultStatus.Finished)
                point.Points = result.Time.Value.DbSafeDecimal(Precision);
            else
                point.Points = 0;
        }
    }
}
