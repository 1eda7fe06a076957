/*
 * Cuts the link from ClockLap to Pulse, removing the key, then the index, then the column, each in
 * that order.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class RemovedPulseToClockLap : DbMigration
    {
        public override void Up()
        {
            DropForeignKey("dbo.ClockLap", "Pulse_PulseId", "dbo.Pulse");
            DropIndex("dbo.ClockLap", new[] { "Pulse_PulseId" });
            DropColumn("dbo.ClockLap", "Pulse_PulseId");
        }
        
        public override void Down()
        {
            // The column comes back nullable and empty, so laps that are rolled back lose the
            // pulse they used to reference.
            AddColumn("dbo.ClockLap", "Pulse_PulseId", c => c.Int());
            CreateIndex("dbo.ClockLap", "Pulse_PulseId");
            AddForeignKey("dbo.ClockLap", "Pulse_PulseId", "dbo.Pulse", "PulseId");
        }
    }
}
