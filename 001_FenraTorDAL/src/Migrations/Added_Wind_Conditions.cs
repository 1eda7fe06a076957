/*
 * Adds wind speed and direction to Condition and swaps its CompetitionId index for a unique index
 * on CompetitionId plus TimeStamp.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Added_Wind_Conditions : DbMigration
    {
        public override void Up()
        {
            DropIndex("dbo.Condition", new[] { "CompetitionId" });
            AddColumn("dbo.Condition", "WindSpeed", c => c.Decimal(precision: 4, scale: 1));
            AddColumn("dbo.Condition", "WindDegrees", c => c.Int());
            // With this index, a competition can hold only one reading per timestamp, and
            // inserting a second one fails.
            CreateIndex("dbo.Condition", new[] { "CompetitionId", "TimeStamp" }, unique: true);
        }
        
        public override void Down()
        {
            DropIndex("dbo.Condition", new[] { "CompetitionId", "TimeStamp" });
            DropColumn("dbo.Condition", "WindDegrees");
            DropColumn("dbo.Condition", "WindSpeed");
            CreateIndex("dbo.Condition", "CompetitionId");
        }
    }
}
