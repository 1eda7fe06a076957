/*
 * Applies the base championship calculation unchanged, with time precision 2.
 */
namespace FenraTor.DAL.Support.ChampionshipRules;

public sealed class DefaultChampionshipRule : BaseChampionshipRule
{
}
