using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Resources;

namespace FenraTor.DAL.Migrations
{
	[GeneratedCode("EntityFramework.Migrations", "6.5.2")]
	public sealed class AddIndependentClockRaceRestarts : DbMigration, IMigrationMetadata
	{
		private readonly ResourceManager Resources = new ResourceManager(typeof(AddIndependentClockRaceRestarts));

		string IMigrationMetadata.Id
		{
			get { return "202611141201080_AddIndependentClockRaceRestarts"; }
		}

		string IMigrationMetadata.Source
		{
			get { return null; }
		}

		string IMigrationMetadata.Target
		{
			get { return Resources.GetString("Target"); }
		}

		public override void Up()
		{
			CreateTable(
				"dbo.ClockRaceSegment",
				c => new
					{
						ClockRaceSegmentId = c.Int(nullable: false, identity: true),
						ClockRaceStateId = c.Int(nullable: false),
						StartPulseId = c.Int(),
						RestartLap = c.Int(nullable: false),
						Offset = c.Decimal(nullable: false, precision: 12, scale: 3),
						Created = c.DateTime(nullable: false),
						Modified = c.DateTime(nullable: false),
					})
				.PrimaryKey(t => t.ClockRaceSegmentId)
				.ForeignKey("dbo.ClockRaceState", t => t.ClockRaceStateId, cascadeDelete: true)
				.ForeignKey("dbo.Pulse", t => t.StartPulseId)
				.Index(t => t.ClockRaceStateId)
				.Index(t => t.StartPulseId);

			CreateTable(
				"dbo.ClockRaceState",
				c => new
					{
						ClockRaceStateId = c.Int(nullable: false, identity: true),
						CompetitionId = c.Int(nullable: false),
						ClockId = c.Int(nullable: false),
						State = c.Int(nullable: false),
						Revision = c.Long(nullable: false),
						Created = c.DateTime(nullable: false),
						Modified = c.DateTime(nullable: false),
					})
				.PrimaryKey(t => t.ClockRaceStateId)
				.ForeignKey("dbo.Clock", t => t.ClockId, cascadeDelete: true)
				.ForeignKey("dbo.Competition", t => t.CompetitionId, cascadeDelete: true)
				.Index(t => new { t.CompetitionId, t.ClockId }, name: "IX_ClockRaceState_CompetitionId_ClockId", unique: true);

			AddColumn("dbo.ClockResult", "OperatorStatus", c => c.Int());

			Sql(@"UPDATE cr SET OperatorStatus = cr.Status
FROM dbo.ClockResult cr
INNER JOIN dbo.Result r ON r.ResultId = cr.ResultId
INNER JOIN dbo.Competition c ON c.CompetitionId = r.CompetitionId
WHERE c.Distance = 'MS_ELIM' AND cr.Status IN (1, 2, 3, 4, 5)");

			AddColumn("dbo.ClockLap", "ClockRaceSegmentId", c => c.Int());
			CreateIndex("dbo.ClockLap", "ClockRaceSegmentId");
			AddForeignKey("dbo.ClockLap", "ClockRaceSegmentId", "dbo.ClockRaceSegment", "ClockRaceSegmentId");
		}

		public override void Down()
		{
			DropForeignKey("dbo.ClockLap", "ClockRaceSegmentId", "dbo.ClockRaceSegment");
			DropForeignKey("dbo.ClockRaceSegment", "StartPulseId", "dbo.Pulse");
			DropForeignKey("dbo.ClockRaceSegment", "ClockRaceStateId", "dbo.ClockRaceState");
			DropForeignKey("dbo.ClockRaceState", "CompetitionId", "dbo.Competition");
			DropForeignKey("dbo.ClockRaceState", "ClockId", "dbo.Clock");
			DropIndex("dbo.ClockRaceState", "IX_ClockRaceState_CompetitionId_ClockId");
			DropIndex("dbo.ClockRaceSegment", new[] { "StartPulseId" });
			DropIndex("dbo.ClockRaceSegment", new[] { "ClockRaceStateId" });
			DropIndex("dbo.ClockLap", new[] { "ClockRaceSegmentId" });
			DropColumn("dbo.ClockLap", "ClockRaceSegmentId");
			DropColumn("dbo.ClockResult", "OperatorStatus");
			DropTable("dbo.ClockRaceState");
			DropTable("dbo.ClockRaceSegment");
		}
	}
}
