/*
 * Reuses every 2023/2024 junior rule calculation, changing only the displayed label.
 */
namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcJuniorIndividual202425 : WcJuniorIndividual202324
    {
        public override string ToString()
        {
            return "Junior WorldCup Rule 2024/2025";
        }
    }
}
