/*
 * Shared base for individual world cup rules: it builds a season's world cups and stages, records
 * per-stage points and ranks skaters, while subclasses score stages and resolve ties. Calculate
 * works on the stages already attached to the world cup, as InitializeWorldCup creates them; it
 * runs CalculateStage for each stage, saves, then recomputes standings with CalculateStanding and
 * saves again. CalculatePoints serves CalculateStage implementations, and PromoteTie and DemoteTie
 * let SolveTie implementations adjust the ranks of two tied standings.
 */
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Entities;
using System.Data.Entity;

namespace FenraTor.DAL.Support.WorldCupRules
{
	public abstract class WorldCupIndividualBase : IWorldCupRule
	{
		/// <summary>
		/// Key is rank, value is prize money.
		/// </summary>
		public abstract Dictionary<int, decimal> PrizeMoneyTable { get; }
		/// <summary>
		/// Five categories; a new array and new category objects are built on each access.
		/// </summary>
		public WorldCupEventCategory[] EventCategories => [WorldCupEventCategory.Wc500(), WorldCupEventCategory.Wc1000(), WorldCupEventCategory.Wc1500(), WorldCupEventCategory.WcLong(), WorldCupEventCategory.WcMassStart()];
		public void Calculate(IDbContext dbContext, WorldCup worldCup, bool assignPrizeMoney = false)
		{
			foreach (var stage in worldCup.Stages.OrderBy(x => x.Number))
			{
				CalculateStage(dbContext, worldCup, stage);
			}
			dbContext.SaveChanges();
			CalculateStanding(worldCup, assignPrizeMoney);
			dbContext.SaveChanges();
		}
		/// <summary>
		/// Only one stage is rescored, but the standings are still rebuilt from the points of every
		/// stage.
		/// </summary>
		public void Calculate(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage, bool assignPrizeMoney = false)
		{
			CalculateStage(dbContext, worldCup, stage);
			dbContext.SaveChanges();
			CalculateStanding(worldCup, assignPrizeMoney);
			dbContext.SaveChanges();
		}
		protected abstract void CalculateStage(IDbContext dbContext, WorldCup worldCup, WorldCupStage stage);
		public virtual List<WorldCup> InitializeWorldCup(IDbContext dbContext, Season season)
		{
			var worldCupType = DbEnum.GetDbValue(EventTypes.WorldCup);
			var juniorRulePrefix = RuleChoice.JuniorRuleTypePrefix;
			var worldCups = new List<WorldCup>();
			foreach (var eventCategory in EventCategories)
			{
				foreach (var category in new[] { Categories.Men, Categories.Women })
				{
					var categoryDbValue = DbEnum.GetDbValue(category);
					// Finds this season's world cup for the category and gender, skipping ones
					// whose Rule starts with the junior prefix, and loads stages with their
					// competitions so that existing stages can be matched below.
					var worldCup = dbContext.Set<WorldCup>().Include(x => x.Stages.Select(y => y.Competitions)).FirstOrDefault(x => x.EventCategory.EventCategoryId == eventCategory.EventCategoryId && x.CategoryDbValue == categoryDbValue && x.SeasonId == season.SeasonId && (x.Rule == null || !x.Rule.StartsWith(juniorRulePrefix)));
					if (worldCup == null)
					{
						worldCup = new WorldCup { SeasonId = season.SeasonId, EventCategory = eventCategory, Category = category };
						dbContext.Set<WorldCup>().Add(worldCup);
					}
					worldCups.Add(worldCup);
					// Name and Rule are overwritten on existing world cups too, so the world cup
					// records this rule class.
					worldCup.Name = $"{this} {eventCategory.Name} {(category == Categories.Men ? "Men" : "Women")}";
					worldCup.Rule = this.GetType().FullName;
					var wcDistances = Array.Empty<string>();
					// An unknown category id leaves wcDistances empty, so no competitions are
					// attached.
					switch (eventCategory.EventCategoryId)
					{
						case "WC_500":
							wcDistances = new[] { "ID_500" };
							break;
						case "WC_1000":
							wcDistances = new[] { "ID_1000" };
							break;
						case "WC_1500":
							wcDistances = new[] { "ID_1500" };
							break;
						case "WC_LONG":
							wcDistances = new[] { "ID_3000", "ID_5000", "ID_10000" };
							break;
						case "WC_MS":
							wcDistances = new[] { "MS_16LAPS" };
							break;
					}
					foreach (var competition in dbContext.Set<Competition>().Where(x => x.Event.SeasonId == season.SeasonId && x.Event.TypeDbValue == worldCupType && x.CategoryDbValue == categoryDbValue && wcDistances.Contains(x.Distance.DistanceId)).OrderBy(x => x.ScheduleTime).ToList())
					{
						// A competition joins the stage that already holds a competition with the
						// same event and distance number; otherwise a new stage is numbered one
						// past the current count, following schedule-time order.
						var stage = worldCup.Stages.FirstOrDefault(x => x.Competitions.Any(c => c.EventId == competition.EventId && c.DistanceNumber == competition.DistanceNumber));
						if (stage == null)
						{
							stage = new WorldCupStage { Name = $"Stage {worldCup.Stages.Count + 1}", Number = worldCup.Stages.Count + 1 };
							worldCup.Stages.Add(stage);
						}
						stage.Competitions.Add(competition);
					}
				}
			}
			dbContext.SaveChanges();
			return worldCups;
		}
		protected virtual void CalculatePoints(WorldCup worldCup, WorldCupStage stage, Competition competition, Dictionary<int, int> pointTable)
		{
			foreach (var result in competition.Results)
			{
				// Only finished and did-not-finish results get a point record.
				if (result.Status != ResultStatus.Finished && result.Status != ResultStatus.DidNotFinish)
				{
					continue;
				}
				var skater = ((IndividualCompetitor)result.Competitor!).Skater!;
				var standing = worldCup.IndividualStandings.FirstOrDefault(x => x.SkaterId == skater.PersonId);
				if (standing == null)
				{
					standing = new WorldCupIndividualStanding { WorldCupId = worldCup.WorldCupId, SkaterId = skater.PersonId };
					worldCup.IndividualStandings.Add(standing);
				}
				// One point record per skater per stage: an existing record keeps its Result, and
				// only its Points are rewritten.
				var point = standing.Points.FirstOrDefault(x => x.StageId == stage.WorldCupStageId);
				if (point == null)
				{
					point = new WorldCupIndividualPoint { StageId = stage.WorldCupStageId, Stage = stage, Result = result };
					standing.Points.Add(point);
				}
				// A null rank is looked up as 0, and ranks missing from the table score 0.
				point.Points = pointTable.ContainsKey(result.Rank.GetValueOrDefault()) ? pointTable[result.Rank.GetValueOrDefault()] : 0;
			}
		}
		protected virtual void CalculateStanding(WorldCup worldCup, bool assignPrizeMoney)
		{
			foreach (var standing in worldCup.IndividualStandings)
			{
				standing.Rank = null;
				standing.PrizeMoney = null;
				standing.Status = standing.Status == null ? ResultStatus.Finished : standing.Status;
				standing.TotalPoints = standing.Points.Sum(x => x.Points);
			}
			var orderedStandings = worldCup.IndividualStandings.OrderByDescending(x => x.TotalPoints).ToList();
			for (var index = 0; index < orderedStandings.Count; index++)
			{
				var standing = orderedStandings[index];
				// A standing tied on total with the previous one gets no rank here; that is left
				// to SolveTie, which receives both indexes.
				if (index > 0 && orderedStandings[index - 1].TotalPoints == standing.TotalPoints)
				{
					SolveTie(orderedStandings, index, index - 1);
					continue;
				}
				standing.Rank = index + 1;
			}
			if (assignPrizeMoney)
			{
				// Standings ranked beyond the table's highest key, or unranked, are skipped; with
				// an empty table the limit is 0 and no one is paid.
				foreach (var standing in orderedStandings.Where(x => x.Rank <= PrizeMoneyTable.Keys.DefaultIfEmpty().Max()))
				{
					standing.PrizeMoney = PrizeMoneyTable.ContainsKey(standing.Rank!.Value) ? PrizeMoneyTable[standing.Rank!.Value] : (decimal?)null;
				}
			}
		}
		protected void PromoteTie(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
		{
			// Example: other at rank 3 and tie unranked gives tie 3 and other 4; a tie already
			// ranked better than other keeps its rank.
			if (tieStanding.Rank == null || tieStanding.Rank > otherStanding.Rank)
			{
				tieStanding.Rank = otherStanding.Rank;
			}
			otherStanding!.Rank = otherStanding.Rank == null ? null : (otherStanding.Rank.Value + 1);
		}
		protected void DemoteTie(WorldCupIndividualStanding tieStanding, WorldCupIndividualStanding otherStanding)
		{
			// Example: other at rank 3 and tie unranked or ranked 3 or better puts tie at 4; a tie
			// already ranked worse is unchanged.
			if (tieStanding.Rank == null || tieStanding.Rank <= otherStanding.Rank)
			{
				tieStanding!.Rank = otherStanding.Rank == null ? null : (otherStanding.Rank.Value + 1);
			}
		}
		protected abstract void SolveTie(List<WorldCupIndividualStanding> standings, int tieIndex, int otherIndex);
	}
}
