/*
 * Names an event's season: the latest-starting stored season covering the whole date span wins,
 * otherwise a July-to-June season is built from the start date.
 */
using FenraTor.DAL.Entities;

namespace FenraTor.ImportExport.Models;

public static class ApiEventSeason
{
	public static string GetName(DateTime start, DateTime end, IEnumerable<Season> seasons)
	{
		return seasons.AsQueryable()
			.Containing(start, end)
			.FirstOrDefault()?.Name
			   ?? CreateStandard(start).Name;
	}

	public static IQueryable<Season> Containing(this IQueryable<Season> seasons, DateTime start, DateTime end)
	{
		// Times are dropped from the event dates only, so an event ending late on a season's last
		// day still matches a season whose End is that day at midnight.
		start = start.Date;
		end = end.Date;
		return seasons
			.Where(x => x.Start <= start && x.End >= end)
			.OrderByDescending(x => x.Start).ThenBy(x => x.SeasonId);
	}

	public static Season CreateStandard(DateTime date)
	{
		int startYear = date.Month >= 7 ? date.Year : date.Year - 1;
		// A date before July in year 1 gives startYear 0, and startYear plus one must remain a
		// valid DateTime year.
		if (startYear is < 1 or >= 9999)
		{
			throw new ArgumentException("The event date is outside the supported season range.", nameof(date));
		}

		return new Season
		{
			Name = $"Season {startYear}-{startYear + 1}",
			Start = new DateTime(startYear, 7, 1),
			End = new DateTime(startYear + 1, 6, 30),
		};
	}	
}  
