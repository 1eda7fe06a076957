/*
 * Adds the schema for world cup team results: one standing row per team and category in a world
 * cup, and one points row per standing and stage, linked to a match result. Up creates both tables
 * with their keys and indexes. Down removes them, dropping constraints before tables.
 */
namespace FenraTor.DAL.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddTeamWorldCup : DbMigration {
        /// <summary>
        /// Rank, Status and PrizeMoney may be null. PrizeMoney holds up to 10 integer digits and 2
        /// decimals, Category is exactly one character and Country exactly three. Deleting a world
        /// cup removes its standings.
        /// </summary>
        public override void Up() {
            // The unique index on StandingId and StageId allows at most one points row per team
            // per stage. Only the stage link cascades on delete, so a standing or result that
            // still has points rows cannot be deleted until those rows are removed.
            CreateTable(
                "dbo.WorldCupTeamPoint",
                t => new {
                        WorldCupPointId = t.Int(nullable: false, identity: true),
                        ResultId = t.Int(nullable: false),
                        StandingId = t.Int(nullable: false),
                        StageId = t.Int(nullable: false),
                        Points = t.Int(nullable: false),
                        Created = t.DateTime(nullable: false),
                        Modified = t.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.WorldCupPointId)
                .ForeignKey("dbo.Result", t => t.ResultId)
                .ForeignKey("dbo.WorldCupTeamStanding", t => t.StandingId)
                .ForeignKey("dbo.WorldCupStage", t => t.StageId, cascadeDelete: true)
                .Index(t => t.ResultId)
                .Index(t => new { t.StandingId, t.StageId }, name: "IX_TeamStanding_StageId", unique: true);
            
            // A team name is unique within a world cup and category.
            CreateTable(
                "dbo.WorldCupTeamStanding",
                c => new {
                        WorldCupStandingId = c.Int(nullable: false, identity: true),
                        WorldCupId = c.Int(nullable: false),
                        Rank = c.Int(),
                        Status = c.Int(),
                        TotalPoints = c.Int(nullable: false),
                        TeamName = c.String(nullable: false, maxLength: 64),
                        Category = c.String(nullable: false, maxLength: 1, fixedLength: true),
                        PrizeMoney = c.Decimal(precision: 12, scale: 2),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                        Country = c.String(nullable: false, maxLength: 3, fixedLength: true),
                    })
                .PrimaryKey(t => t.WorldCupStandingId)
                .ForeignKey("dbo.WorldCup", t => t.WorldCupId, cascadeDelete: true)
                .Index(t => new { t.WorldCupId, t.TeamName, t.Category }, unique: true);
            
        }
        
        public override void Down() {
            // Foreign keys are dropped first because the points table references the standings
            // table. Once they are gone, WorldCupTeamStanding can be dropped ahead of
            // WorldCupTeamPoint below.
            DropForeignKey("dbo.WorldCupTeamStanding", "WorldCupId", "dbo.WorldCup");
            DropForeignKey("dbo.WorldCupTeamPoint", "StageId", "dbo.WorldCupStage");
            DropForeignKey("dbo.WorldCupTeamPoint", "StandingId", "dbo.WorldCupTeamStanding");
            DropForeignKey("dbo.WorldCupTeamPoint", "ResultId", "dbo.Result");
            DropIndex("dbo.WorldCupTeamStanding", new[] { "WorldCupId", "TeamName", "Category" });
            DropIndex("dbo.WorldCupTeamPoint", "IX_TeamStanding_StageId");
            DropIndex("dbo.WorldCupTeamPoint", new[] { "ResultId" });
            DropTable("dbo.WorldCupTeamStanding");
            DropTable("dbo.WorldCupTeamPoint");
        }
    }
}
