/*
 * Folds the Team table into the rows that referenced it. Up copies each team's name, category and
 * country onto the Competitor and Record rows that point at it, then removes the TeamId links and
 * the Team table. The constraint, foreign keys and indexes tied to TeamId are dropped first, and
 * the columns and table are dropped last, so that the copies can still join through TeamId. Down
 * rebuilds the old schema in reverse order but copies no data back.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class RefactorTeamCompetitor : DbMigration
    {
        public override void Up()
        {
            Sql(@"ALTER TABLE [dbo].[Team] DROP CONSTRAINT [CK_Team_Category]");
            // The old unique index on (CNR, EventId) is replaced at the end by one that also
            // includes Discriminator. With it, two rows with the same CNR and event may coexist if
            // their Discriminator differs.
            Sql(@"DROP INDEX [UIX_Event(CNR_EventId)] ON [dbo].[Competitor]");
            // Both foreign keys and their indexes must go before the TeamId columns and the Team
            // table can be dropped.
            DropForeignKey("dbo.Record", "TeamId", "dbo.Team");
            DropForeignKey("dbo.Competitor", "TeamId", "dbo.Team");
            DropIndex("dbo.Competitor", new[] { "TeamId" });
            DropIndex("dbo.Record", new[] { "TeamId" });
            AddColumn("dbo.Competitor", "Name", c => c.String(maxLength: 64));
            AddColumn("dbo.Competitor", "Category", c => c.String(maxLength: 1, fixedLength: true));
            AddColumn("dbo.Competitor", "Country", c => c.String(maxLength: 3, fixedLength: true, unicode: false));
            // A Competitor with TeamId 7 takes team 7's values. The inner join leaves rows with no
            // matching team untouched, so their new columns stay null.
            Sql(@"UPDATE c SET c.[Name] = t.[Name], c.[Category] = t.[Category], c.[Country] = t.[Country]
					FROM [dbo].[Competitor] c
					INNER JOIN [dbo].[Team] t ON c.[TeamId] = t.[TeamId]");
            AddColumn("dbo.Record", "Name", c => c.String());
            AddColumn("dbo.Record", "CategoryDbValue", c => c.String());
            AddColumn("dbo.Record", "Country", c => c.String());
            // Team.Category lands in CategoryDbValue, because Record.Category is added below as an
            // int.
            Sql(@"UPDATE r SET r.[Name] = t.[Name], r.[CategoryDbValue] = t.[Category], r.[Country] = t.[Country]
					FROM [dbo].[Record] r
					INNER JOIN [dbo].[Team] t ON r.[TeamId] = t.[TeamId]");
            AddColumn("dbo.Record", "Category", c => c.Int(nullable: false));
            // TeamId is dropped only after both updates above have read it.
            DropColumn("dbo.Competitor", "TeamId");
            DropColumn("dbo.Record", "TeamId");
            DropTable("dbo.Team");
            Sql(@"CREATE UNIQUE NONCLUSTERED INDEX [UIX_Event(CNR_Discriminator_EventId)] ON [dbo].[Competitor]
					(
						[CNR]			ASC,
						[Discriminator] ASC,
						[EventId]		ASC
					)");
        }
        
        public override void Down()
        {
            CreateTable(
                "dbo.Team",
                c => new
                    {
                        TeamId = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 64),
                        Category = c.String(nullable: false, maxLength: 1, fixedLength: true, unicode: false),
                        Country = c.String(nullable: false, maxLength: 3, fixedLength: true, unicode: false),
                    })
                .PrimaryKey(t => t.TeamId);
            // The category check is applied again, limiting Category to 'F' or 'M'.
            Sql(@"ALTER TABLE [dbo].[Team]  WITH CHECK ADD  CONSTRAINT [CK_Team_Category] CHECK  (([Category]='F' OR [Category]='M'))");
            Sql(@"DROP INDEX [UIX_Event(CNR_Discriminator_EventId)] ON [dbo].[Competitor]");

            // The recreated Team table is empty, so existing rows get no team and TeamId comes back
            // nullable.
            AddColumn("dbo.Record", "TeamId", c => c.Int());
            // Indexes and foreign keys are added only after these columns exist.
            AddColumn("dbo.Competitor", "TeamId", c => c.Int());
            DropColumn("dbo.Record", "Category");
            DropColumn("dbo.Record", "Country");
            DropColumn("dbo.Record", "CategoryDbValue");
            DropColumn("dbo.Record", "Name");
            DropColumn("dbo.Competitor", "Country");
            DropColumn("dbo.Competitor", "Category");
            DropColumn("dbo.Competitor", "Name");
            CreateIndex("dbo.Record", "TeamId");
            CreateIndex("dbo.Competitor", "TeamId");
            AddForeignKey("dbo.Competitor", "TeamId", "dbo.Team", "TeamId");
            AddForeignKey("dbo.Record", "TeamId", "dbo.Team", "TeamId");
            // Restoring this index succeeds only if no two Competitor rows share both CNR and
            // EventId.
            Sql(@"CREATE UNIQUE NONCLUSTERED INDEX [UIX_Event(CNR_EventId)]  ON [dbo].[Competitor]
					(
						[CNR]		ASC,
						[EventId]	ASC
					)");
        }
    }
}
