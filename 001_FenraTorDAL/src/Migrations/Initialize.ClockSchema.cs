/*
 * Builds the first schema, made of the Clock, ClockLap, Impulse and Pulse tables. ClockLap points
 * to Impulse and Pulse, and Pulse points to Clock, all through nullable foreign keys. Down takes
 * these apart in reverse: constraints first, then indexes, then tables.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Initialize : DbMigration
    {
        public override void Up()
        {
            // Name and Device each have a unique index, so no two clocks can share a name (up to 4
            // characters) or a device (up to 10 characters).
            CreateTable(
                "dbo.Clock",
                c => new
                    {
                        ClockId = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 4),
                        Device = c.String(nullable: false, maxLength: 10),
                    })
                .PrimaryKey(t => t.ClockId)
                .Index(t => t.Name, unique: true)
                .Index(t => t.Device, unique: true);
            
            // ClockId here is a plain required int with no foreign key. The Impulse_ImpulseId and
            // Pulse_PulseId links are nullable, so a lap can exist without either one.
            // RemovedPulseToClockLap later drops the Pulse link.
            CreateTable(
                "dbo.ClockLap",
                c => new
                    {
                        ClockLapId = c.Int(nullable: false, identity: true),
                        ClockId = c.Int(nullable: false),
                        Millisecond = c.Int(nullable: false),
                        Distance = c.Int(nullable: false),
                        Start = c.DateTime(nullable: false),
                        End = c.DateTime(nullable: false),
                        Impulse_ImpulseId = c.Int(),
                        Pulse_PulseId = c.Int(),
                    })
                .PrimaryKey(t => t.ClockLapId)
                .ForeignKey("dbo.Impulse", t => t.Impulse_ImpulseId)
                .ForeignKey("dbo.Pulse", t => t.Pulse_PulseId)
                .Index(t => t.Impulse_ImpulseId)
                .Index(t => t.Pulse_PulseId);
            
            CreateTable(
                "dbo.Impulse",
                c => new
                    {
                        ImpulseId = c.Int(nullable: false, identity: true),
                        Index = c.Int(nullable: false),
                        Millisecond = c.Int(nullable: false),
                        Created = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.ImpulseId);
            
            // ClockId starts out nullable and is made required later by PulseClockIdNotNullable;
            // Gate, Sender and Type are optional strings of at most 64 characters.
            CreateTable(
                "dbo.Pulse",
                c => new
                    {
                        PulseId = c.Int(nullable: false, identity: true),
                        ClockId = c.Int(),
                        Index = c.Int(nullable: false),
                        Millisecond = c.Int(nullable: false),
                        Running = c.Boolean(nullable: false),
                        Gate = c.String(maxLength: 64),
                        Sender = c.String(maxLength: 64),
                        Type = c.String(maxLength: 64),
                    })
                .PrimaryKey(t => t.PulseId)
                .ForeignKey("dbo.Clock", t => t.ClockId)
                .Index(t => t.ClockId);
            
        }
        
        /// <summary>
        /// The foreign keys have to go before the tables they join, because SQL Server refuses to
        /// drop a table that a constraint still references.
        /// </summary>
        public override void Down()
        {
            DropForeignKey("dbo.Pulse", "ClockId", "dbo.Clock");
            DropForeignKey("dbo.ClockLap", "Pulse_PulseId", "dbo.Pulse");
            DropForeignKey("dbo.ClockLap", "Impulse_ImpulseId", "dbo.Impulse");
            DropIndex("dbo.Pulse", new[] { "ClockId" });
            DropIndex("dbo.ClockLap", new[] { "Pulse_PulseId" });
            DropIndex("dbo.ClockLap", new[] { "Impulse_ImpulseId" });
            DropIndex("dbo.Clock", new[] { "Device" });
            DropIndex("dbo.Clock", new[] { "Name" });
            // Each table is dropped only after every key that points to it has been removed.
            DropTable("dbo.Pulse");
            DropTable("dbo.Impulse");
            DropTable("dbo.ClockLap");
            DropTable("dbo.Clock");
        }
    }
}
