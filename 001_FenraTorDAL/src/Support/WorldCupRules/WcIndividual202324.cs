/*
 * Keeps every rule of WcIndividual202223 and changes only the display name.
 */
namespace FenraTor.DAL.Support.WorldCupRules
{
    public class WcIndividual202324 : WcIndividual202223
    {
        public override string ToString()
        {
            return "ISU World Cup 2023/2024";
        }
    }
}
