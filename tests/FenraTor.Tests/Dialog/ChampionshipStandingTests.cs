/*
 * For each rule offered in the championship editor, stores the rule's full type name as the editor
 * does. It runs Championship.Calculate on one 500 m stage with two finishers and expects the
 * faster skater ranked first.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using FenraTor.Dialog.Modules.EventModule.ViewModels;
using FenraTor.Tests.DAL;

namespace FenraTor.Tests.Dialog;

public class ChampionshipStandingTests
{
    // The standing dialog runs Championship.Calculate, which finds the rule by the name the editor stored.
    [Fact]
    public void EveryRuleTheEditorOffersIsTheOneTheStandingCalculates()
    {
        foreach (var choice in ChampionshipRuleChoice.Rules)
        {
            // Rule holds the type's full name; Calculate resolves the rule from this string.
            var championship = new Championship { Rule = choice.ChampionshipRule.FullName };
            championship.Stages.Add(new ChampionshipStage { ChampionshipStageId = 1, Number = 1, CompetitionId = 1, Competition = new Competition { CompetitionId = 1, Distance = new Distance(Distance.ID_500) } });
            var context = new MemoryDbContext().With(
                new IndividualResult { ResultId = 1, CompetitionId = 1, CompetitorId = 1, Status = ResultStatus.Finished, Time = 38.5m },
                new IndividualResult { ResultId = 2, CompetitionId = 1, CompetitorId = 2, Status = ResultStatus.Finished, Time = 37.9m });

            championship.Calculate(context);

            // 37.9 beats 38.5, so competitor 2 must rank first under every offered rule.
            Assert.Equal(new[] { 2, 1 }, championship.Standings.OrderBy(x => x.Rank).Select(x => x.CompetitorId));
        }
    }
}
