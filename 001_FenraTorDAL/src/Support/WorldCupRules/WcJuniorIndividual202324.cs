/*
 * Computes junior world cup stage points for the mass start category from mass start results, and
 * passes every other category to the inherited calculation. For a mass start stage, each skater
 * keeps one result across the stage's competitions. Those results are ordered, ranked, and turned
 * into points through TableA1, and the points go into the world cup's individual standings in
 * place. Tie-solving adds a sprint-point comparison between the highest-points check and the
 * best-time check.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.DAL.Extensions;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcJuniorIndividual202324 : WcJuniorIndividual202223
    {
        public override string ToString()
        {
            return "Junior WorldCup Rule 2023/2024";
        }

        /// <summary>
        /// Only the "WC_MS" event category takes the mass start path; any other category is
        /// calculated exactly as in the parent rule.
        /// </summary>
        protected override void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage)
        {
            if (worldCup.EventCategory.EventCategoryId == "WC_MS")
            {
                CalculateMassStartPoints(dbContext, worldCup, stage);
            }
            else
            {
                base.CalculateStage(dbContext, worldCup, stage);
            }
        }

        private void CalculateMassStartPoints(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage)
        {
            // Results and their laps are loaded eagerly because the ranking below reads lap
            // numbers for every result.
            List<Competition> competitions = dbContext.Set<Competition>()
                .Include(x => x.Results.Select(l => l.Laps))
                .Where(x => x.WorldCupStages.Any(y => y.WorldCupStageId == stage.WorldCupStageId))
                .OrderBy(x => x.DivisionDbValue).ThenBy(x => x.DistanceNumber).ToList();
            List<MassStartRanking> rankingList = new List<MassStartRanking>();
            // Competitions are walked by distance number, then schedule number. A skater's first
            // result found is the one kept, so an entry in a lower distance number wins over later
            // ones.
            foreach (Competition competition in competitions.OrderBy(x => x.DistanceNumber).ThenBy(x => x.ScheduleNumber))
            {
                // Cast throws if a competition linked to this stage holds a result that is not a
                // MassStartResult.
                foreach (MassStartResult result in competition.Results.Cast<MassStartResult>())
                {
                    int? skaterId = (result.Competitor as IndividualCompetitor)?.SkaterId;
                    // Results with no individual skater, or with a skater id of 0, get no ranking
                    // and no points.
                    if (skaterId == null || skaterId == 0) continue;
                    MassStartRanking? ranking = rankingList.FirstOrDefault(x => x.SkaterId == skaterId);
                    if (ranking == null)
                    {
                        ranking = new MassStartRanking() { SkaterId = skaterId.Value, Result = result };
                        ranking.SprintPoints = result.SprintPoints ?? 0;
                        ranking.Status = result.Status;
                        ranking.DistanceNumber = competition.DistanceNumber ?? 0;
                        ranking.Time = result.Time;
                        // LastLap is the highest lap number recorded for the result, or 0 when no
                        // laps exist.
                        ranking.LastLap = result.Laps.Any() ? (int)result.Laps.Max(x => x.Number) : 0;
                        rankingList.Add(ranking);
                    }
                }
            }

            // Lower distance numbers come first, then more laps, then status order, more sprint
            // points and lower time. For example, two distance-1 skaters with 16 laps and equal
            // status, holding 20 and 10 sprint points, end up first and second in that order.
            rankingList = rankingList.OrderBy(x => x.DistanceNumber)
                .ThenByDescending(x => x.LastLap)
                .ThenBy(x => x.Status)
                .ThenByDescending(x => x.SprintPoints)
                .ThenBy(x => x.Time).ToList();
            // Skaters share a rank only when distance, laps, status, sprint points and time all match.
            rankingList = rankingList.RankItems((x, y) => x.DistanceNumber != y.DistanceNumber || x.LastLap != y.LastLap || x.Status != y.Status || x.SprintPoints != y.SprintPoints || x.Time != y.Time, x => x.Rank).ToList();
            // In distance 2, any status other than Finished or DidNotFinish loses its rank, so the
            // points lookup below uses key 0.
            rankingList.Where(x => x.Status != ResultStatus.DidNotFinish
                                    && x.Status != ResultStatus.Finished
                                    && x.DistanceNumber == 2).ToList().ForEach(x => x.Rank = null);

            foreach (MassStartRanking msRanking in rankingList)
            {
                WorldCupIndividualStanding? individualStanding = worldCup.IndividualStandings.FirstOrDefault(x => x.SkaterId == msRanking.SkaterId);
                if (individualStanding == null)
                {
                    individualStanding = new WorldCupIndividualStanding() { WorldCupId = worldCup.WorldCupId, SkaterId = msRanking.SkaterId };
                    worldCup.IndividualStandings.Add(individualStanding);
                }

                // An existing point for this stage is reused, so recalculating overwrites its
                // value instead of adding a duplicate. Its Result is set only when the point is
                // first created.
                WorldCupIndividualPoint? point = individualStanding.Points.FirstOrDefault(x => x.StageId == stage.WorldCupStageId);
                if (point == null)
                {
                    point = new WorldCupIndividualPoint() { StageId = stage.WorldCupStageId, Stage = stage, Result = msRanking.Result };
                    individualStanding.Points.Add(point);
                }

                // A rank missing from TableA1 gives 0 points.
                point.Points = TableA1.ContainsKey(msRanking.Rank ?? 0)
                    ? TableA1[msRanking.Rank ?? 0]
                    : 0;
            }
        }

        /// <summary>
        /// Compares the tied standing with each earlier standing, moving back toward index 0, and
        /// stops at the first one with different total points. The tie shares that standing's rank
        /// only when victories, highest points, mass start sprint points and best time all fail to
        /// separate them.
        /// </summary>
        protected override void SolveTie(List<WorldCupIndividualStanding> standings, int tieIndex, int otherIndex)
        {
            while (otherIndex >= 0)
            {
                WorldCupIndividualStanding tieStanding = standings[tieIndex];
                WorldCupIndividualStanding otherStanding = standings[otherIndex];

                if (tieStanding.TotalPoints != otherStanding.TotalPoints)
                {
                    return;
                }

                if (!CanSolveTieOnVictories(tieStanding, otherStanding) &&
                    !CanSolveTieOnHighestPoints(tieStanding, otherStanding) &&
                    !CanSolveTieOnMassStartPoints(tieStanding, otherStanding) &&
                    !CanSolveTieOnBestTime(tieStanding, otherStanding))
                {
                    tieStanding.Rank = otherStanding.Rank;
                }

                otherIndex--;
            }
        }

        private bool CanSolveTieOnMassStartPoints(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            if (tieStanding.WorldCup.EventCategory.EventCategoryId != "WC_MS")
            {
                return false;
            }

            // The result compared is the one attached to each standing's lowest-numbered stage
            // point.
            MassStartResult? tieResult = tieStanding.Points.OrderBy(x => x.Stage.Number).FirstOrDefault()?.Result as MassStartResult;
            MassStartResult? otherResult = otherStanding.Points.OrderBy(x => x.Stage.Number).FirstOrDefault()?.Result as MassStartResult;

            if (tieResult == null || otherResult == null)
            {
                return false;
            }

            // If either SprintPoints is null, both lifted comparisons are false, so this criterion
            // resolves nothing.
            if (tieResult.SprintPoints > otherResult.SprintPoints)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (tieResult.SprintPoints < otherResult.SprintPoints)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;

        }

        /// <summary>
        /// Holds the sort keys of each skater's chosen mass start result, along with the rank
        /// computed from them.
        /// </summary>
        private class MassStartRanking
        {
            public int SkaterId { get; set; }
            public MassStartResult? Result { get; set; }
            public int? SprintPoints { get; set; }
            public decimal? Time { get; set; }
            public ResultStatus? Status { get; set; }
            public int? LastLap { get; set; }
            public int DistanceNumber { get; set; }
            public int? Rank { get; set; }
        }
    }
}
