/*
 * Makes Pulse.ClockId required and turns its foreign key into one that cascades deletes from
 * Clock; Down brings back the nullable column and a plain key.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class PulseClockIdNotNullable : DbMigration
    {
        public override void Up()
        {
            // The key and index come off before AlterColumn, since SQL Server will not alter a
            // column that they depend on.
            DropForeignKey("dbo.Pulse", "ClockId", "dbo.Clock");
            DropIndex("dbo.Pulse", new[] { "ClockId" });
            // This fails if any existing Pulse row still holds a null ClockId.
            AlterColumn("dbo.Pulse", "ClockId", c => c.Int(nullable: false));
            CreateIndex("dbo.Pulse", "ClockId");
            AddForeignKey("dbo.Pulse", "ClockId", "dbo.Clock", "ClockId", cascadeDelete: true);
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.Pulse", "ClockId", "dbo.Clock");
            DropIndex("dbo.Pulse", new[] { "ClockId" });
            AlterColumn("dbo.Pulse", "ClockId", c => c.Int());
            CreateIndex("dbo.Pulse", "ClockId");
            AddForeignKey("dbo.Pulse", "ClockId", "dbo.Clock", "ClockId");
        }
    }
}
