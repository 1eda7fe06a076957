/*
 * Applies the base championship calculation with result time precision 3.
 */
namespace FenraTor.DAL.Support.ChampionshipRules;

public sealed class SingleDistanceChampionshipRule : BaseChampionshipRule
{
    protected override int Precision => 3;
}
