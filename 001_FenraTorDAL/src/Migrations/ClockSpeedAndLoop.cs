/*
 * Adds two columns to the ClockLap table on upgrade and drops them again on downgrade.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class ClockSpeedAndLoop : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.ClockLap", "Loop", c => c.String(maxLength: 3));
            // Speed is required, so existing rows get 0; precision 9 with scale 7 leaves two
            // integer digits, as in 12.3456789.
            AddColumn("dbo.ClockLap", "Speed", c => c.Decimal(nullable: false, precision: 9, scale: 7, defaultValue: 0m));
        }
        
        public override void Down()
        {
            DropColumn("dbo.ClockLap", "Speed");
            DropColumn("dbo.ClockLap", "Loop");
        }
    }
}
