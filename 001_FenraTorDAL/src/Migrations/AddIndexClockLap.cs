/*
 * Makes ClockLap unique per ClockResultId and Number by discarding duplicates before indexing,
 * then removes stored procedures; Down removes only the index.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class AddIndexClockLap : DbMigration
    {
        public override void Up()
        {
            // Clears Lap links first so none point at a row about to be deleted; e.g. if ids 5 and
            // 9 share a result and number, Laps on 5 become NULL and 9 stays.
            Sql(@"  UPDATE Lap
                    SET ClockLapId = NULL
                    WHERE ClockLapId NOT IN (
	                    SELECT MAX(ClockLapId)
	                    FROM ClockLap
	                    GROUP BY [ClockResultId], [Number])");
            Sql(@"  DELETE
                    FROM ClockLap
                    WHERE ClockLapId NOT IN (
	                    SELECT Max(ClockLapId)
	                    FROM ClockLap
	                    GROUP BY [ClockResultId], [Number])");
            CreateIndex("dbo.ClockLap", new[] { "ClockResultId", "Number" }, unique: true, name: "IX_ClockLap_ClockResultId_Number");
            SqlResource("FenraTor.DAL.Migrations.Sql.DropPrintStoredProcedures.sql");
            Sql(@"IF EXISTS (SELECT * FROM sys.objects WHERE type = 'P' AND name = 'spUpsertClockLap')
                  DROP PROCEDURE [spUpsertClockLap]");
        }
        
        public override void Down()
        {
            DropIndex("dbo.ClockLap", "IX_ClockLap_ClockResultId_Number");
        }
    }
}
