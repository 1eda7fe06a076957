using System.Collections.Generic;

namespace FenraTor.DAL.Support.WorldCupRules
{
    /// <summary>
    /// Junior World Cup rules of 2022/2023: the 2021/22 rules with one points table for ranks,
    /// which later junior rules read as JuniorPointsByRank.
    /// </summary>
    public class WcJuniorIndividual202223 : WcJuniorIndividual202122
    {
        public static IReadOnlyDictionary<int, int> JuniorPointsByRank { get; } = new WcJuniorIndividual202122().TableA1;

        public override string ToString()
        {
            return "Junior WorldCup Rule 2022/2023";
        }
    }
}
