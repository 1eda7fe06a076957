/*
 * Carries the 2022/23 rules forward with a longer Division B table and two shorter ones. For a
 * Division B team pursuit, the table is chosen by how many teams raced in Division A of the same
 * event and distance. The 2024/25 and 2025/26 classes change only the cup name.
 */
using System.Collections.Generic;
using System.Linq;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcTeam202324 : WcTeam202223
    {
        /// <summary>
        /// The default Division B table, for ranks 1 to 14, used when the Division A field size
        /// matches neither special case.
        /// </summary>
        public override Dictionary<int, int> TableB { get; } = new Dictionary<int, int>()
        {
            { 1, 44 },
            { 2, 39 },
            { 3, 35 },
            { 4, 31 },
            { 5, 30 },
            { 6, 29 },
            { 7, 28 },
            { 8, 27 },
            { 9, 26 },
            { 10, 25 },
            { 11, 24 },
            { 12, 23 },
            { 13, 22 },
            { 14, 21 },
        };

        /// <summary>
        /// The Division B table used when Division A had 8 team results.
        /// </summary>
        public Dictionary<int, int> TableB2 { get; } = new Dictionary<int, int>()
        {
            { 1, 40 },
            { 2, 36 },
            { 3, 33 },
            { 4, 29 },
            { 5, 28 },
            { 6, 27 },
            { 7, 26 },
            { 8, 25 },
            { 9, 24 },
            { 10, 23 },
            { 11, 22 },
            { 12, 21 },
        };

        /// <summary>
        /// The Division B table used when Division A had 10 team results; ranks past 10 have no
        /// key.
        /// </summary>
        public Dictionary<int, int> TableB3 { get; } = new Dictionary<int, int>()
        {
            { 1, 38 },
            { 2, 34 },
            { 3, 31 },
            { 4, 27 },
            { 5, 26 },
            { 6, 25 },
            { 7, 24 },
            { 8, 23 },
            { 9, 22 },
            { 10, 21 },
        };

        public override string ToString()
        {
            return "ISU World Cup 2023/2024";
        }

        protected override Dictionary<int, int> GetPointsTable(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage, Competition competition)
        {
            // Because of the null-conditional, a competition without a loaded distance falls
            // through to the inherited tables.
            if (competition.Distance?.DistanceType == DistanceType.TeamPursuit && competition.Division == Divisions.Division_B)
            {
                var divA = DbEnum.GetDbValue(Divisions.Division_A);
                // Counts the team results in the Division A race of the same event and distance. A
                // count of 8 gives TableB2, so a Division B win scores 40 instead of 44.
                var count = dbContext.Set<TeamResult>().Count(x => x.Competition.EventId == competition.EventId && 
                                                                   x.Competition.Distance.DistanceId == competition.Distance.DistanceId &&
                                                                   x.Competition.DivisionDbValue == divA);

                switch (count)
                {
                    case 8:
                        return TableB2;
                    case 10:
                        return TableB3;
                }
            }

            // Every other count, and every Division A or non team pursuit race, uses the inherited
            // choice: TableA for A or no division, TableB for B.
            return base.GetPointsTable(dbContext, worldCup, stage, competition);
        }
    }

    /// <summary>
    /// Same rules as 2023/24 under the 2024/25 name.
    /// </summary>
    public class WcTeam202425 : WcTeam202324
    {

        public override string ToString()
        {
            return "ISU World Cup 2024/2025";
        }
    }

    /// <summary>
    /// Same rules as 2023/24 under the 2025/26 name.
    /// </summary>
    public class WcTeam202526 : WcTeam202324
    {            
        public override string ToString()
        {
            return "ISU World Cup 2025/2026";
        }
    }
}
