/*
 * Derives directly from WcIndividual201920 and repeats WcIndividual202021's lowered TableB1 and
 * TableB2, so its Division B points differ from that class only in TableB3. TableB3 drops first
 * place from 38 to 36 and keeps places 2 to 28 as before. Prize money, the Division A tables and
 * the tie-breaks are inherited unchanged.
 */
using System.Collections.Generic;

namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcIndividual202122 : WcIndividual201920
    {
        public override string ToString()
        {
            return "ISU World Cup 2021/2022";
        }

        /// <summary>
        /// Same values as WcIndividual202021's TableB1: 28 for first place, then the parent's
        /// values.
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
        /// Used for Division B ID_10000 and for ID_5000 outside the women's category.
        /// </summary>
        public override Dictionary<int, int> TableB3 { get; } = new()
        {
            {1, 36},
            {2, 32},
            {3, 29},
            {4, 25},
            {5, 24},
            {6, 23},
            {7, 22},
            {8, 21},
            {9, 20},
            {10, 19},
            {11, 18},
            {12, 17},
            {13, 16},
            {14, 15},
            {15, 14},
            {16, 13},
            {17, 12},
            {18, 11},
            {19, 10},
            {20, 9},
            {21, 8},
            {22, 7},
            {23, 6},
            {24, 5},
            {25, 4},
            {26, 3},
            {27, 2},
            {28, 1},
        };
    }
}
