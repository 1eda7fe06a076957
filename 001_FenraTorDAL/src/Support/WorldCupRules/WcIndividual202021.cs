/*
 * Keeps the parent's stage scoring, tie-breaks, Division A tables and TableB3. It lowers only the
 * first-place value of two Division B tables: TableB1 from 30 to 28 and TableB2 from 34 to 32,
 * with every other place unchanged.
 */
using System.Collections.Generic;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcIndividual202021 : WcIndividual201920
    {
        public override string ToString()
        {
            return "WorldCup Rule 2020/2021";
        }

        /// <summary>
        /// The parent's CalculateStage reads TableB1 through the virtual property, so it uses this
        /// table for every Division B short distance and for the mass start.
        /// </summary>
        public override Dictionary<int, int> TableB1 { get; } = new()
        {
            {1, 28},
            {2, 24},
            {3, 21},
            {4, 17},
            {5, 16},
            {6, 15},
            {7, 14},
            {8, 13},
            {9, 12},
            {10, 11},
            {11, 10},
            {12, 9},
            {13, 8},
            {14, 7},
            {15, 6},
            {16, 5},
            {17, 4},
            {18, 3},
            {19, 2},
            {20, 1}
        };

        public override Dictionary<int, int> TableB2 { get; } = new()
        {
            {1, 32},
            {2, 28},
            {3, 25},
            {4, 21},
            {5, 20},
            {6, 19},
            {7, 18},
            {8, 17},
            {9, 16},
            {10, 15},
            {11, 14},
            {12, 13},
            {13, 12},
            {14, 11},
            {15, 10},
            {16, 9},
            {17, 8},
            {18, 7},
            {19, 6},
            {20, 5},
            {21, 4},
            {22, 3},
            {23, 2},
            {24, 1},
        };

        /// <summary>
        /// Lists the same amounts as the parent's table for places 1 to 10.
        /// </summary>
        public override Dictionary<int, decimal> PrizeMoneyTable { get; } = new()
        {
            { 1, 15000m },
            { 2, 10000m },
            { 3, 7000m },
            { 4, 5000m },
            { 5, 4000m },
            { 6, 3500m },
            { 7, 3000m },
            { 8, 2500m },
            { 9, 2000m },
            { 10, 1500m },
        };
    }
}
