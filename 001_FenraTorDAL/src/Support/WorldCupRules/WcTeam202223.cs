/*
 * Keeps the 2021/22 team scoring, stage building and tie breaking, and replaces only the point
 * tables and the cup name.
 */
using System.Collections.Generic;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcTeam202223 : WcTeam202122
    {
        /// <summary>
        /// Division A now covers ranks 1 to 20, from 60 down to 21. Since SolveTie counts wins
        /// against TableA[1], a win is worth 60 here.
        /// </summary>
        public override Dictionary<int, int> TableA { get; } = new Dictionary<int, int>()
        {
            { 1, 60 },
            { 2, 54 },
            { 3, 48 },
            { 4, 43 },
            { 5, 40 },
            { 6, 38 },
            { 7, 36 },
            { 8, 34 },
            { 9, 32 },
            { 10, 31 },
            { 11, 30 },
            { 12, 29 },
            { 13, 28 },
            { 14, 27 },
            { 15, 26 },
            { 16, 25 },
            { 17, 24 },
            { 18, 23 },
            { 19, 22 },
            { 20, 21 },
        };

        /// <summary>
        /// Division B covers ranks 1 to 12, from 40 down to 21.
        /// </summary>
        public override Dictionary<int, int> TableB { get; } = new Dictionary<int, int>()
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

        public override string ToString()
        {
            return "ISU World Cup 2022/2023";
        }
    }
}
