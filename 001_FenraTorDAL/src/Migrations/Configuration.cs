/*
 * Sets up Entity Framework migrations for the skating context with automatic migrations turned
 * off, and after migrating it seeds one season record if the Season table is empty.
 */
using System;
using System.Data.Entity.Migrations;
using System.Linq;
using FenraTor.DAL.Entities;

namespace FenraTor.DAL.Migrations
{
	using System;
	using System.Data.Entity;
	using System.Data.Entity.Migrations;
	using System.Linq;

	internal sealed class Configuration : DbMigrationsConfiguration<SkatingDbContext>
	{
		public Configuration()
		{
			AutomaticMigrationsEnabled = false;
		}

		protected override void Seed(SkatingDbContext context)
		{
			//  This method will be called after migrating to the latest version.
			Fixtures.InsertSeason(context);
		}
	}

	public static class Fixtures
	{
		public static void InsertSeason(SkatingDbContext context)
		{
			var year = DateTime.Now.Year;
			// After 1 July the year moves ahead, so a run in September of year N names Season
			// N-(N+1), spanning 1 July N to 30 June N+1.
			if (DateTime.Now > new DateTime(DateTime.Now.Year, 7, 1))
				year++;

			var seasonName = $"Season {year-1}-{year}";

			if (context.Set<Season>().Any())
				return;

			context.Set<Season>().AddOrUpdate(
				s => s.Name,
				new Season { Name = seasonName, Start = new DateTime(year-1,7,1), End = new DateTime(year,6,30)}
			);

		}
	}
}
