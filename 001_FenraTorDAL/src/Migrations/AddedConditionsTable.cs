/*
 * Moves weather readings off Competition into a new Condition table keyed to a competition, so one
 * competition can hold many timed readings. Down re-adds the old columns empty and then drops
 * Condition, so stored readings do not survive in either direction.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class AddedConditionsTable : DbMigration
    {
        public override void Up()
        {
            // Humidity can reach 999.9 with precision 4 and scale 1, while the two temperatures,
            // at precision 3, top out at 99.9. Deleting a Competition also deletes its Condition
            // rows through the cascading foreign key.
            CreateTable(
                "dbo.Condition",
                c => new
                    {
                        ConditionId = c.Int(nullable: false, identity: true),
                        CompetitionId = c.Int(nullable: false),
                        Occasion = c.String(maxLength: 12),
                        TimeStamp = c.DateTime(nullable: false),
                        Humidity = c.Decimal(precision: 4, scale: 1),
                        AirTemperature = c.Decimal(precision: 3, scale: 1),
                        IceTemperature = c.Decimal(precision: 3, scale: 1),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.ConditionId)
                .ForeignKey("dbo.Competition", t => t.CompetitionId, cascadeDelete: true)
                .Index(t => t.CompetitionId);
            
            // The check constraint refers to Start and End, and SQL Server will not drop a column
            // that a constraint still references, so the constraint has to go first.
            Sql(@"ALTER TABLE [dbo].[Competition]  DROP CONSTRAINT [CK_Competition_Start_before_End]");
            DropColumn("dbo.Competition", "Start");
            DropColumn("dbo.Competition", "End");
            DropColumn("dbo.Competition", "AirTemperature");
            DropColumn("dbo.Competition", "IceTemperature");
            DropColumn("dbo.Competition", "Humidity");
        }
        
        public override void Down()
        {
            AddColumn("dbo.Competition", "Humidity", c => c.Decimal(precision: 4, scale: 1));
            AddColumn("dbo.Competition", "IceTemperature", c => c.Decimal(precision: 4, scale: 1));
            AddColumn("dbo.Competition", "AirTemperature", c => c.Decimal(precision: 4, scale: 1));
            AddColumn("dbo.Competition", "End", c => c.DateTime());
            AddColumn("dbo.Competition", "Start", c => c.DateTime());
            DropForeignKey("dbo.Condition", "CompetitionId", "dbo.Competition");
            DropIndex("dbo.Condition", new[] { "CompetitionId" });
            DropTable("dbo.Condition");
        }
    }
}
