// World cup / world ranking series (worldcups route) and one row of its standings.
namespace FenraTor.API.Model;

public class ApiWorldRank
{
	public string Identifier { get; set; }
	public string Category { get; set; }
	public string Level { get; set; }
	public bool IsWorldRanking { get; set; }
}

public class ApiWorldRankStanding
{
	public int Rank { get; set; }
	public decimal Points { get; set; }
	public ApiSkater Skater { get; set; }
}
