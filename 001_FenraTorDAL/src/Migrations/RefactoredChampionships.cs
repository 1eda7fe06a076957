/*
 * Moves championships from a plain championship-to-competition link table to numbered, named
 * stages, and ties standings to competitors instead of to skaters or teams. Up drops the keys and
 * indexes that would block its changes, renames columns so their data is kept, and adds the stage
 * table and new columns. It then empties the point and standing tables, adds the new foreign keys,
 * drops the replaced columns and the link table, and runs an embedded SQL script last. Down
 * reverses these steps in roughly the opposite order and runs its own script first. Down brings
 * back neither the rows Up deleted nor the old championship-competition links.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class RefactoredChampionships : DbMigration
    {
        /// <summary>
        /// Up works in four phases: release the old constraints, reshape the columns, add the new
        /// constraints, then drop the old columns and the link table. Each drop or alter depends on
        /// an earlier phase having released it.
        /// </summary>
        public override void Up()
        {
            DropForeignKey("dbo.ChampionshipCompetition", "Championship_ChampionshipId", "dbo.Championship");
            DropForeignKey("dbo.ChampionshipCompetition", "Competition_CompetitionId", "dbo.Competition");
            DropForeignKey("dbo.Standing", "SkaterId", "dbo.Skater");
            DropForeignKey("dbo.Standing", "TeamId", "dbo.Team");
            // The EventId index is dropped only so that EventId can be altered at 89; it is
            // recreated at 91.
            DropIndex("dbo.Championship", new[] { "EventId" });
            DropIndex("dbo.Standing", new[] { "SkaterId" });
            DropIndex("dbo.Standing", new[] { "TeamId" });
            DropIndex("dbo.ChampionshipCompetition", new[] { "Championship_ChampionshipId" });
            DropIndex("dbo.ChampionshipCompetition", new[] { "Competition_CompetitionId" });
            // A rename keeps each column's values. The index renames at 52-54 keep the index names
            // matching the new column names.
            RenameColumn(table: "dbo.Standing", name: "LeagueId", newName: "ChampionshipId");
            RenameColumn(table: "dbo.Point", name: "RankingId", newName: "StandingId");
            RenameColumn(table: "dbo.Championship", name: "SeasonId", newName: "Season_SeasonId");
            RenameIndex(table: "dbo.Championship", name: "IX_SeasonId", newName: "IX_Season_SeasonId");
            RenameIndex(table: "dbo.Point", name: "IX_RankingId", newName: "IX_StandingId");
            RenameIndex(table: "dbo.Standing", name: "IX_LeagueId", newName: "IX_ChampionshipId");
            // Deleting a championship removes its stages. Deleting a competition is refused while
            // a stage still points to it.
            CreateTable(
                "dbo.ChampionshipStage",
                c => new
                    {
                        ChampionshipStageId = c.Int(nullable: false, identity: true),
                        ChampionshipId = c.Int(nullable: false),
                        Number = c.Int(nullable: false),
                        CompetitionId = c.Int(nullable: false),
                        Name = c.String(nullable: false, maxLength: 16),
                    })
                .PrimaryKey(t => t.ChampionshipStageId)
                .ForeignKey("dbo.Championship", t => t.ChampionshipId, cascadeDelete: true)
                .ForeignKey("dbo.Competition", t => t.CompetitionId)
                .Index(t => t.ChampionshipId)
                .Index(t => t.CompetitionId);
            
            // Existing championship rows get only a filler value in Rule. The text in the old
            // ChampionshipRule column (25 characters max) is not copied here before that column is
            // dropped at 96.
            AddColumn("dbo.Championship", "Rule", c => c.String(nullable: false, maxLength: 100));
            AddColumn("dbo.Championship", "Created", c => c.DateTime(nullable: false));
            AddColumn("dbo.Championship", "Modified", c => c.DateTime(nullable: false));
            // Old points belong to no stage and the stage table starts empty, so they would keep
            // StageId 0, which the foreign key below refuses. The championship rule rebuilds points
            // from the results once stages are set, so the old ones are removed.
            Sql("DELETE FROM dbo.Point");
            AddColumn("dbo.Point", "StageId", c => c.Int(nullable: false));
            AddColumn("dbo.Standing", "PointsBehind", c => c.Decimal(nullable: false, precision: 8, scale: 2));
            AddColumn("dbo.Standing", "LastStage", c => c.Int(nullable: false));
            AddColumn("dbo.Standing", "Status", c => c.Int());
            // Old standings name a skater or team, not a competitor, so they would keep
            // CompetitorId 0, which the foreign key below refuses. The rule rebuilds them with
            // the points, so they go too; their points were removed above.
            Sql("DELETE FROM dbo.Standing");
            AddColumn("dbo.Standing", "CompetitorId", c => c.Int(nullable: false));
            AddColumn("dbo.Standing", "Created", c => c.DateTime(nullable: false));
            AddColumn("dbo.Standing", "Modified", c => c.DateTime(nullable: false));
            // This change succeeds only while no championship row has a null EventId.
            AlterColumn("dbo.Championship", "EventId", c => c.Int(nullable: false));
            // The scale grows from 2 to 3 decimal places. Down turns it back to 2, which rounds
            // any third decimal.
            AlterColumn("dbo.Standing", "TotalPoints", c => c.Decimal(precision: 8, scale: 3));
            CreateIndex("dbo.Championship", "EventId");
            CreateIndex("dbo.Point", "StageId");
            CreateIndex("dbo.Standing", "CompetitorId");
            // These keys can be added only because the deletes above left no rows holding 0 in
            // StageId or CompetitorId.
            AddForeignKey("dbo.Point", "StageId", "dbo.ChampionshipStage", "ChampionshipStageId");
            AddForeignKey("dbo.Standing", "CompetitorId", "dbo.Competitor", "CompetitorId");
            // The columns and the table are dropped only after their foreign keys and indexes were
            // removed at the top of Up.
            DropColumn("dbo.Championship", "ChampionshipRule");
            // With SkaterId, TeamId and Discriminator gone, each standing points only to a
            // competitor.
            DropColumn("dbo.Standing", "SkaterId");
            DropColumn("dbo.Standing", "TeamId");
            DropColumn("dbo.Standing", "Discriminator");
            // The link rows are not copied into ChampionshipStage, which also needs a Number and a
            // Name for each row.
            DropTable("dbo.ChampionshipCompetition");
            
            // The script is read from an embedded resource of this assembly. It runs after every
            // table and column it could refer to exists.
            SqlResource("FenraTor.DAL.Migrations.Sql.CreateChampionshipConstrains.sql");
        }
        
        /// <summary>
        /// Down follows Up in reverse, but it cannot rebuild deleted points or standings, the old
        /// rule text, or the link rows.
        /// </summary>
        public override void Down()
        {
            // This script runs first so that nothing it covers remains while the tables below
            // change.
            SqlResource("FenraTor.DAL.Migrations.Sql.DropChampionshipConstrains.sql");

            // The link table comes back empty. Its indexes and foreign keys are added at 150-158,
            // once the Championship and Competition columns are settled.
            CreateTable(
                "dbo.ChampionshipCompetition",
                c => new
                    {
                        Championship_ChampionshipId = c.Int(nullable: false),
                        Competition_CompetitionId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => new { t.Championship_ChampionshipId, t.Competition_CompetitionId });
            
            // Standing rows kept by the rollback get a filler Discriminator and no skater or team.
            AddColumn("dbo.Standing", "Discriminator", c => c.String(nullable: false, maxLength: 128));
            AddColumn("dbo.Standing", "TeamId", c => c.Int());
            AddColumn("dbo.Standing", "SkaterId", c => c.Int());
            AddColumn("dbo.Championship", "ChampionshipRule", c => c.String(nullable: false, maxLength: 25));
            // All four keys on the stage table are removed before the stage table and the StageId
            // column are dropped at 139 and 143.
            DropForeignKey("dbo.ChampionshipStage", "CompetitionId", "dbo.Competition");
            DropForeignKey("dbo.ChampionshipStage", "ChampionshipId", "dbo.Championship");
            DropForeignKey("dbo.Standing", "CompetitorId", "dbo.Competitor");
            DropForeignKey("dbo.Point", "StageId", "dbo.ChampionshipStage");
            DropIndex("dbo.Standing", new[] { "CompetitorId" });
            DropIndex("dbo.Point", new[] { "StageId" });
            // As in Up, the EventId index is dropped before the alter at 132 and recreated at 154.
            DropIndex("dbo.Championship", new[] { "EventId" });
            DropIndex("dbo.ChampionshipStage", new[] { "CompetitionId" });
            DropIndex("dbo.ChampionshipStage", new[] { "ChampionshipId" });
            AlterColumn("dbo.Standing", "TotalPoints", c => c.Decimal(precision: 8, scale: 2));
            AlterColumn("dbo.Championship", "EventId", c => c.Int());
            DropColumn("dbo.Standing", "Modified");
            DropColumn("dbo.Standing", "Created");
            DropColumn("dbo.Standing", "CompetitorId");
            DropColumn("dbo.Standing", "Status");
            DropColumn("dbo.Standing", "LastStage");
            DropColumn("dbo.Standing", "PointsBehind");
            DropColumn("dbo.Point", "StageId");
            DropColumn("dbo.Championship", "Modified");
            DropColumn("dbo.Championship", "Created");
            DropColumn("dbo.Championship", "Rule");
            DropTable("dbo.ChampionshipStage");
            // The renames run in the opposite order to Up, so each index and column gets its old
            // name back.
            RenameIndex(table: "dbo.Standing", name: "IX_ChampionshipId", newName: "IX_LeagueId");
            RenameIndex(table: "dbo.Point", name: "IX_StandingId", newName: "IX_RankingId");
            RenameIndex(table: "dbo.Championship", name: "IX_Season_SeasonId", newName: "IX_SeasonId");
            RenameColumn(table: "dbo.Championship", name: "Season_SeasonId", newName: "SeasonId");
            RenameColumn(table: "dbo.Point", name: "StandingId", newName: "RankingId");
            RenameColumn(table: "dbo.Standing", name: "ChampionshipId", newName: "LeagueId");
            CreateIndex("dbo.ChampionshipCompetition", "Competition_CompetitionId");
            CreateIndex("dbo.ChampionshipCompetition", "Championship_ChampionshipId");
            CreateIndex("dbo.Standing", "TeamId");
            CreateIndex("dbo.Standing", "SkaterId");
            CreateIndex("dbo.Championship", "EventId");
            // These restore the original delete rules: deleting a team removes its standings,
            // while skaters, competitions and championships follow the settings given here.
            AddForeignKey("dbo.Standing", "TeamId", "dbo.Team", "TeamId", cascadeDelete: true);
            AddForeignKey("dbo.Standing", "SkaterId", "dbo.Skater", "PersonId");
            AddForeignKey("dbo.ChampionshipCompetition", "Competition_CompetitionId", "dbo.Competition", "CompetitionId", cascadeDelete: true);
            AddForeignKey("dbo.ChampionshipCompetition", "Championship_ChampionshipId", "dbo.Championship", "ChampionshipId", cascadeDelete: true);
        }
    }
}
