/*
 * Inherits scoring and tables from WcIndividual202122 and replaces all three tie-breaks that
 * SolveTie calls in turn. A victory is now a first place outside Division B, not a table value.
 * Highest points now compares the whole list of scores from high to low. Best time now leaves out
 * results at ID_3000, ID_5000 and ID_10000.
 */
using System;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcIndividual202223 : WcIndividual202122
    {
        public override string ToString()
        {
            return "ISU World Cup 2022/2023";
        }

        protected override bool CanSolveTieOnVictories(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            var divBValue = DbEnum.GetDbValue(Divisions.Division_B);
            // Counts rank-1 results whose competition is not stored as Division B, at any stage
            // and with any table. Entries with no result never count, but a first place whose
            // competition or division is missing does.
            var tieVictories = tieStanding.Points.Count(x => x.Result?.Rank == 1 && x.Result?.Competition?.DivisionDbValue != divBValue);
            var otherVictories = otherStanding.Points.Count(x => x.Result?.Rank == 1 && x.Result?.Competition?.DivisionDbValue != divBValue);

            if (tieVictories > otherVictories)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (tieVictories < otherVictories)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }

        protected override bool CanSolveTieOnHighestPoints(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            // Sorts each standing's scores from high to low and compares them place by place; past
            // the end of the shorter list, ElementAtOrDefault yields 0. Example: 60, 54, 20
            // against 60, 54, 19 is decided at the third score, and 60, 40 against 60, 40, 1
            // demotes the tied standing. Two empty lists return false instead of throwing.
            var tieMax = tieStanding.Points.OrderByDescending(x => x.Points).Select(x => x.Points).ToList();
            var otherMax = otherStanding.Points.OrderByDescending(x => x.Points).Select(x => x.Points).ToList();

            for (var i = 0; i < Math.Max(tieMax.Count, otherMax.Count); i++)
            {
                var tieCount = tieMax.ElementAtOrDefault(i);
                var otherCount = otherMax.ElementAtOrDefault(i);

                if (tieCount > otherCount)
                {
                    PromoteTie(tieStanding, otherStanding);
                    return true;
                }

                if (tieCount < otherCount)
                {
                    DemoteTie(tieStanding, otherStanding);
                    return true;
                }
            }
            
            return false;
        }

        protected override bool CanSolveTieOnBestTime(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            var notMassstartDistances = new[]
            {
                new Distance("ID_3000"),
                new Distance("ID_5000"),
                new Distance("ID_10000")
            };

            // Finished results at the three listed distances are skipped, so the best time comes
            // from the other finished results, mass starts included.
            var tieBestTime = tieStanding.Points
                .Where(x => x.Result.Status == ResultStatus.Finished && !notMassstartDistances.Contains(x.Result.Competition.Distance))
                .Select(x => x.Result.Time)
                .Min();

            var otherBestTime = otherStanding.Points
                .Where(x => x.Result.Status == ResultStatus.Finished && !notMassstartDistances.Contains(x.Result.Competition.Distance))
                .Select(x => x.Result.Time)
                .Min();

            if (tieBestTime < otherBestTime)
            {
                PromoteTie(tieStanding, otherStanding);
                return true;
            }

            if (tieBestTime > otherBestTime)
            {
                DemoteTie(tieStanding, otherStanding);
                return true;
            }

            return false;
        }
    }
}
