/*
 * Keeps every rule of WcIndividual202324 except the best-time tie-break, which now also leaves out
 * MS_16LAPS results. The compared times therefore come only from finished results at distances
 * other than ID_3000, ID_5000, ID_10000 and MS_16LAPS.
 */
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcIndividual202425 : WcIndividual202324
    {
        public override string ToString()
        {
            return "ISU World Cup 2024/2025";
        }

        protected override bool CanSolveTieOnBestTime(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
        {
            var notMassstartDistances = new[]
            {
                new Distance("ID_3000"),
                new Distance("ID_5000"),
                new Distance("ID_10000"),
                new Distance("MS_16LAPS")
            };

            var tieBestTime = tieStanding.Points
                .Where(x => x.Result.Status == ResultStatus.Finished && !notMassstartDistances.Contains(x.Result.Competition.Distance))
                .Select(x => x.Result.Time)
                .Min();

            var otherBestTime = otherStanding.Points
                .Where(x => x.Result.Status == ResultStatus.Finished && !notMassstartDistances.Contains(x.Result.Competition.Distance))
                .Select(x => x.Result.Time)
                .Min();

            // A smaller best time promotes the tied standing. Equal times return false, and
            // SolveTie then gives it the other standing's rank.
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
