/*
 * Moves lap timing under a new ClockResult table that pairs a clock with a result, and adds world
 * cup tables (cups per season, numbered stages linked to competitions, per-skater standings and
 * per-stage points) plus TV captions keyed per event. Up drops the old ClockLap, Lap and Record
 * keys and indexes, then creates the new tables. It then adds the new link columns and fills
 * ClockLap.ClockResultId from existing rows with raw SQL, and only afterwards adds indexes and
 * foreign keys and drops the replaced columns. Down runs these steps in reverse: it drops
 * constraints and indexes before the columns and tables they cover, then restores the old indexes
 * and keys.
 */
namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class Add_WorldCup_and_ClockResult : DbMigration
    {
        public override void Up()
        {
            // The old keys and indexes go first because SQL Server will not drop or alter a column
            // that a constraint or index still uses; ClockLap.ClockId, ClockLap.ResultId and
            // Lap.PulseId are dropped at the end, and Record.TrackId is altered.
            DropForeignKey("dbo.ClockLap", "ClockId", "dbo.Clock");
            DropForeignKey("dbo.ClockLap", "ResultId", "dbo.Result");
            DropForeignKey("dbo.Lap", "PulseId", "dbo.Pulse");
            DropForeignKey("dbo.Record", "TrackId", "dbo.Track");
            DropIndex("dbo.ClockLap", new[] { "PulseId" });
            DropIndex("dbo.ClockLap", new[] { "ClockId" });
            DropIndex("dbo.ClockLap", new[] { "ResultId" });
            DropIndex("dbo.Record", new[] { "TrackId" });
            DropIndex("dbo.Lap", new[] { "PulseId" });
            //ClockResult Table
            var clockResultTable = CreateTable("dbo.ClockResult", c => new { ClockResultId = c.Int(false, true), ClockId = c.Int(false), ResultId = c.Int(false), Rank = c.Int(), Time = c.Decimal(precision: 12, scale: 3), TimeBehind = c.Decimal(precision: 12, scale: 3), Status = c.Int(), Created = c.DateTime(false), Modified = c.DateTime(false) }).PrimaryKey(t => t.ClockResultId).ForeignKey("dbo.Clock", t => t.ClockId, true).ForeignKey("dbo.Result", t => t.ResultId, true);
            // Named explicitly because Down drops it by this name rather than by its columns.
            var clockResultIndexedTable = clockResultTable.Index(t => new {t.ClockResultId, t.ResultId}, name: "IX_ClockResult_ClockId_ResultId", unique:true);

            clockResultIndexedTable.Index(t => t.ClockId);
            //WorldCupStage Table
            var worldCupStageTable = CreateTable("dbo.WorldCupStage", c => new { WorldCupStageId = c.Int(false, true), WorldCupId = c.Int(false), Name = c.String(maxLength: 25), Number = c.Int(false), IsFinal = c.Boolean(false), Created = c.DateTime(false), Modified = c.DateTime(false) }).PrimaryKey(t => t.WorldCupStageId).ForeignKey("dbo.WorldCup", t => t.WorldCupId, true);
            // A world cup cannot hold two stages with the same Number, and deleting a world cup
            // cascades to its stages.
            worldCupStageTable.Index(t => new { t.WorldCupId, t.Number}, unique: true);

            //WorldCup Table
            var worldCupTable = CreateTable("dbo.WorldCup", c => new { WorldCupId = c.Int(false, true), SeasonId = c.Int(false), Name = c.String(nullable: false, maxLength: 50), Category = c.String(nullable: false, maxLength: 1, fixedLength: true), Sponsor = c.String(maxLength: 50), Rule = c.String(nullable: false, maxLength: 100), Type = c.String(nullable: false, maxLength: 1), Created = c.DateTime(false), Modified = c.DateTime(false) }).PrimaryKey(t => t.WorldCupId).ForeignKey("dbo.Season", t => t.SeasonId);
            // Season is referenced without cascade delete, so a season that still has world cups
            // cannot be deleted.
            worldCupTable.Index(t => t.SeasonId);

            //TvCaption Table
            var tvCaptionTable = CreateTable("dbo.TvCaption", c => new { TvCaptionId = c.Int(false, true), EventId = c.Int(), Key = c.String(nullable: false, maxLength: 50), Value = c.String(maxLength: 250) }).PrimaryKey(t => t.TvCaptionId).ForeignKey("dbo.Event", t => t.EventId);
            // At most one caption per Key within an event; EventId is nullable, and SQL Server
            // treats NULLs as equal in a unique index, so captions without an event also share a
            // single set of keys.
            tvCaptionTable.Index(t => new {t.EventId, t.Key}, name: "IX_TvCaption_EventId_Key", unique:true);

            //WorldCupStageCompetition Table
            CreateTable("dbo.WorldCupStageCompetition", c => new { WorldCupStage_WorldCupStageId = c.Int(false), Competition_CompetitionId = c.Int(false) }).PrimaryKey(t => new {t.WorldCupStage_WorldCupStageId, t.Competition_CompetitionId}).ForeignKey("dbo.WorldCupStage", t => t.WorldCupStage_WorldCupStageId, true).ForeignKey("dbo.Competition", t => t.Competition_CompetitionId, true).Index(t => t.WorldCupStage_WorldCupStageId).Index(t => t.Competition_CompetitionId);

            //WorldCupIndividualPoint Table
            var worldCupPointTable = CreateTable("dbo.WorldCupIndividualPoint", c => new { WorldCupPointId = c.Int(false, true), Points = c.Int(false), Created = c.DateTime(false), Modified = c.DateTime(false), ResultId = c.Int(false), StandingId = c.Int(false), StageId = c.Int(false) }).PrimaryKey(t => t.WorldCupPointId).ForeignKey("dbo.Result", t => t.ResultId).ForeignKey("dbo.WorldCupIndividualStanding", t => t.StandingId).ForeignKey("dbo.WorldCupStage", t => t.StageId).Index(t => t.ResultId);
            // One points row per standing per stage; none of this table's three foreign keys
            // cascade, so a result, standing or stage that still has points rows cannot be
            // deleted.
            worldCupPointTable.Index(t => new {t.StandingId, t.StageId}, unique: true);

            //WorldCupIndividualStanding Table
            var worldCupStandingTable = CreateTable("dbo.WorldCupIndividualStanding", c => new { WorldCupStandingId = c.Int(false, true), WorldCupId = c.Int(false), SkaterId = c.Int(false), Rank = c.Int(), PrizeMoney = c.Decimal(precision: 12, scale: 2), Created = c.DateTime(false), Modified = c.DateTime(false), TotalPoints = c.Int(false), Status = c.Int() }).PrimaryKey(t => t.WorldCupStandingId).ForeignKey("dbo.Skater", t => t.SkaterId).ForeignKey("dbo.WorldCup", t => t.WorldCupId, true);
            // One standing per skater per world cup.
            worldCupStandingTable.Index(t => new {t.WorldCupId, t.SkaterId}, unique:true);

            // Result gets a nullable link back to ClockResult, while ClockResult also holds a
            // ResultId, so the two tables reference each other.
            AddColumn("dbo.Result", "ClockResultId", c => c.Int());
            AddColumn("dbo.ClockLap", "ClockResultId", c => c.Int(false));
            AddColumn("dbo.ClockLap", "IsLap", c => c.Boolean(false));
            // Created and Modified are required, so existing laps are given a default value by the
            // column add, not their real times.
            AddColumn("dbo.ClockLap", "Created", c => c.DateTime(false));
            AddColumn("dbo.ClockLap", "Modified", c => c.DateTime(false));
            // Existing laps would keep ClockResultId 0, which the foreign key below refuses: each
            // old clock and result pair becomes a clock result that its laps point at. A lap with
            // no result has no clock result to belong to and is removed.
            Sql(@"INSERT INTO dbo.ClockResult (ClockId, ResultId, Created, Modified)
                  SELECT DISTINCT ClockId, ResultId, GETDATE(), GETDATE() FROM dbo.ClockLap WHERE ResultId IS NOT NULL");
            // Matches each lap to the clock result just inserted for its pair; a lap whose
            // ResultId is NULL fails the equality join, keeps 0, and is removed by the next
            // statement before the foreign key is added.
            Sql(@"UPDATE l SET l.ClockResultId = cr.ClockResultId
                  FROM dbo.ClockLap l
                  INNER JOIN dbo.ClockResult cr ON cr.ClockId = l.ClockId AND cr.ResultId = l.ResultId");
            Sql("DELETE FROM dbo.ClockLap WHERE ResultId IS NULL");

            // Nullable because nothing fills it here, so every existing lap starts with no
            // ClockLap.
            AddColumn("dbo.Lap", "ClockLapId", c => c.Int());
            // Record.TrackId becomes optional; its foreign key is re-added below without cascade
            // delete.
            AlterColumn("dbo.Record", "TrackId", c => c.Int());

            CreateIndex("dbo.Result", "ClockResultId");
            // Creating this index fails if two existing laps share a pulse within the same clock
            // and result pair, since after the copy they share a ClockResultId.
            CreateIndex("dbo.ClockLap", new[] { "PulseId", "ClockResultId" }, unique: true, name: "IX_ClockLap_PulseId_ClockResultId");
            CreateIndex("dbo.Record", "TrackId");
            CreateIndex("dbo.Lap", "ClockLapId");

            // Cascade delete: removing a clock result removes its laps.
            AddForeignKey("dbo.ClockLap", "ClockResultId", "dbo.ClockResult", "ClockResultId", true);
            // This key, the Result one and the Record one have no cascade, so a referenced lap,
            // clock result or track cannot be deleted while rows still point at it.
            AddForeignKey("dbo.Lap", "ClockLapId", "dbo.ClockLap", "ClockLapId");
            AddForeignKey("dbo.Result", "ClockResultId", "dbo.ClockResult", "ClockResultId");
            AddForeignKey("dbo.Record", "TrackId", "dbo.Track", "TrackId");
            // The old link columns go last, once nothing references them. ClockLap's were copied
            // into ClockResultId above; Lap.PulseId is not copied into ClockLapId.
            DropColumn("dbo.ClockLap", "ClockId");
            DropColumn("dbo.ClockLap", "ResultId");
            DropColumn("dbo.Lap", "PulseId");
        }
        
        public override void Down()
        {
            AddColumn("dbo.Lap", "PulseId", c => c.Int());
            // ClockLap's ClockId and ResultId come back but are not refilled from ClockResult, and
            // clock result, world cup and caption rows are lost with their tables.
            AddColumn("dbo.ClockLap", "ResultId", c => c.Int(false));
            AddColumn("dbo.ClockLap", "ClockId", c => c.Int(false));
            // Every foreign key on the new tables and columns is dropped before their indexes,
            // columns and tables, because SQL Server will not drop a table or column that a key
            // still uses.
            DropForeignKey("dbo.Record", "TrackId", "dbo.Track");
            DropForeignKey("dbo.WorldCupIndividualStanding", "WorldCupId", "dbo.WorldCup");
            DropForeignKey("dbo.WorldCupIndividualStanding", "SkaterId", "dbo.Skater");
            DropForeignKey("dbo.WorldCupIndividualPoint", "StageId", "dbo.WorldCupStage");
            DropForeignKey("dbo.WorldCupIndividualPoint", "StandingId", "dbo.WorldCupIndividualStanding");
            DropForeignKey("dbo.WorldCupIndividualPoint", "ResultId", "dbo.Result");
            DropForeignKey("dbo.TvCaption", "EventId", "dbo.Event");
            DropForeignKey("dbo.Result", "ClockResultId", "dbo.ClockResult");
            DropForeignKey("dbo.ClockResult", "ResultId", "dbo.Result");
            DropForeignKey("dbo.WorldCupStage", "WorldCupId", "dbo.WorldCup");
            DropForeignKey("dbo.WorldCup", "SeasonId", "dbo.Season");
            DropForeignKey("dbo.WorldCupStageCompetition", "Competition_CompetitionId", "dbo.Competition");
            DropForeignKey("dbo.WorldCupStageCompetition", "WorldCupStage_WorldCupStageId", "dbo.WorldCupStage");
            DropForeignKey("dbo.Lap", "ClockLapId", "dbo.ClockLap");
            DropForeignKey("dbo.ClockLap", "ClockResultId", "dbo.ClockResult");
            DropForeignKey("dbo.ClockResult", "ClockId", "dbo.Clock");
            DropIndex("dbo.WorldCupIndividualStanding", new[] { "WorldCupId", "SkaterId" });
            DropIndex("dbo.WorldCupIndividualPoint", new[] { "StandingId", "StageId" });
            DropIndex("dbo.WorldCupIndividualPoint", new[] { "ResultId" });
            DropIndex("dbo.WorldCupStageCompetition", new[] { "Competition_CompetitionId" });
            DropIndex("dbo.WorldCupStageCompetition", new[] { "WorldCupStage_WorldCupStageId" });
            // Dropped by name because Up gave this index an explicit name; the column-list drops
            // rely on the generated default names.
            DropIndex("dbo.TvCaption", "IX_TvCaption_EventId_Key");
            DropIndex("dbo.WorldCup", new[] { "SeasonId" });
            DropIndex("dbo.WorldCupStage", new[] { "WorldCupId", "Number" });
            DropIndex("dbo.Lap", new[] { "ClockLapId" });
            DropIndex("dbo.Record", new[] { "TrackId" });
            // This index covers ClockResultId, so it has to go before that column is dropped
            // below.
            DropIndex("dbo.ClockLap", "IX_ClockLap_PulseId_ClockResultId");
            DropIndex("dbo.ClockResult", new[] { "ClockId" });
            DropIndex("dbo.ClockResult", "IX_ClockResult_ClockId_ResultId");
            DropIndex("dbo.Result", new[] { "ClockResultId" });
            // Makes TrackId NOT NULL again, which fails if any record has a null TrackId at this
            // point.
            AlterColumn("dbo.Record", "TrackId", c => c.Int(false));
            DropColumn("dbo.Lap", "ClockLapId");
            DropColumn("dbo.ClockLap", "Modified");
            DropColumn("dbo.ClockLap", "Created");
            DropColumn("dbo.ClockLap", "IsLap");
            DropColumn("dbo.ClockLap", "ClockResultId");
            DropColumn("dbo.Result", "ClockResultId");
            // Table order is free here because all foreign keys between these tables were dropped
            // above.
            DropTable("dbo.WorldCupIndividualStanding");
            DropTable("dbo.WorldCupIndividualPoint");
            DropTable("dbo.WorldCupStageCompetition");
            DropTable("dbo.TvCaption");
            DropTable("dbo.WorldCup");
            DropTable("dbo.WorldCupStage");
            DropTable("dbo.ClockResult");
            // Restores the indexes and keys Up removed; the Record key comes back with cascade
            // delete, which Up did not keep.
            CreateIndex("dbo.Lap", "PulseId");
            CreateIndex("dbo.Record", "TrackId");
            CreateIndex("dbo.ClockLap", "ResultId");
            CreateIndex("dbo.ClockLap", "ClockId");
            CreateIndex("dbo.ClockLap", "PulseId");
            AddForeignKey("dbo.Record", "TrackId", "dbo.Track", "TrackId", true);
            AddForeignKey("dbo.Lap", "PulseId", "dbo.Pulse", "PulseId");
            AddForeignKey("dbo.ClockLap", "ResultId", "dbo.Result", "ResultId", true);
            AddForeignKey("dbo.ClockLap", "ClockId", "dbo.Clock", "ClockId", true);
        }
    }
}
