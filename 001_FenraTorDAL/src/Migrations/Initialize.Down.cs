/*
 * Removes the whole database schema that this migration creates, as the reverse step Entity
 * Framework runs when the database is moved back to a state before this migration. The work runs
 * in three phases in a fixed order: foreign key constraints first, then the indexes on the key
 * columns, then the 25 tables themselves. Running the phases in a different order would make SQL
 * Server refuse a drop, because a table cannot be removed while another table's constraint still
 * points at it.
 */
namespace FenraTor.DAL.Migrations
{
    using System.Data.Entity.Migrations;
    
    public partial class Initialize : DbMigration
    {
        /// <summary>
        /// Each call only queues a schema operation; Entity Framework turns the queued operations
        /// into SQL and runs them after this method returns. So the order of the calls here is the
        /// order the statements reach the database.
        /// </summary>
        public override void Down()
        {
            // Every relationship between these tables is cut before any table is dropped. A
            // constraint left in place would block the DropTable calls below for whichever table
            // it references.
            DropForeignKey("dbo.Skater", "PersonId", "dbo.Person");
            DropForeignKey("dbo.Official", "PersonId", "dbo.Person");
            DropForeignKey("dbo.ClockLap", "ResultId", "dbo.Result");
            DropForeignKey("dbo.ClockLap", "PulseId", "dbo.Pulse");
            // ClockLap has two separate links to Pulse, through PulseId and through Pulse_PulseId.
            // Both constraints have to go, and each has its own index dropped below.
            DropForeignKey("dbo.ClockLap", "Pulse_PulseId", "dbo.Pulse");
            DropForeignKey("dbo.Pulse", "CompetitorId", "dbo.Competitor");
            DropForeignKey("dbo.Pulse", "CompetitionId", "dbo.Competition");
            DropForeignKey("dbo.Competition", "StarterId", "dbo.Official");
            DropForeignKey("dbo.Competition", "RefereeId", "dbo.Official");
            DropForeignKey("dbo.Competition", "DistanceId", "dbo.Distance");
            DropForeignKey("dbo.TransponderAssignment", "TransponderId", "dbo.Transponder");
            DropForeignKey("dbo.TransponderAssignment", "CompetitorId", "dbo.Competitor");
            DropForeignKey("dbo.Competitor", "SkaterId", "dbo.Skater");
            DropForeignKey("dbo.Event", "TrackId", "dbo.Track");
            DropForeignKey("dbo.Competition", "EventId", "dbo.Event");
            DropForeignKey("dbo.Championship", "SeasonId", "dbo.Season");
            DropForeignKey("dbo.Event", "SeasonId", "dbo.Season");
            DropForeignKey("dbo.Standing", "TeamId", "dbo.Team");
            DropForeignKey("dbo.Standing", "SkaterId", "dbo.Skater");
            // The RankingId column on Point points at the Standing table, not at a table of its
            // own name, so the referenced table given here must stay Standing.
            DropForeignKey("dbo.Point", "RankingId", "dbo.Standing");
            DropForeignKey("dbo.Point", "ResultId", "dbo.Result");
            DropForeignKey("dbo.Lap", "ResultId", "dbo.Result");
            DropForeignKey("dbo.Lap", "PulseId", "dbo.Pulse");
            DropForeignKey("dbo.Result", "CompetitorId", "dbo.Competitor");
            DropForeignKey("dbo.Competitor", "TeamId", "dbo.Team");
            DropForeignKey("dbo.Record", "TeamId", "dbo.Team");
            DropForeignKey("dbo.TeamRecordMember", "TeamRecordId", "dbo.Record");
            DropForeignKey("dbo.TeamRecordMember", "SkaterId", "dbo.Skater");
            DropForeignKey("dbo.Record", "SkaterId", "dbo.Skater");
            DropForeignKey("dbo.Record", "TrackId", "dbo.Track");
            DropForeignKey("dbo.RecordLap", "RecordId", "dbo.Record");
            DropForeignKey("dbo.Record", "DistanceId", "dbo.Distance");
            // TeamMember refers to Competitor twice, once through TeamCompetitorId and once
            // through CompetitorId. A single row therefore ties two Competitor rows together, and
            // each link is a separate constraint.
            DropForeignKey("dbo.TeamMember", "TeamCompetitorId", "dbo.Competitor");
            DropForeignKey("dbo.TeamMember", "CompetitorId", "dbo.Competitor");
            DropForeignKey("dbo.Competitor", "EventId", "dbo.Event");
            DropForeignKey("dbo.Result", "CompetitionId", "dbo.Competition");
            DropForeignKey("dbo.Standing", "LeagueId", "dbo.Championship");
            DropForeignKey("dbo.Championship", "EventId", "dbo.Event");
            // ChampionshipCompetition holds only the pair of keys linking a Championship row to a
            // Competition row. Both of its constraints are dropped here along with the others.
            DropForeignKey("dbo.ChampionshipCompetition", "Competition_CompetitionId", "dbo.Competition");
            DropForeignKey("dbo.ChampionshipCompetition", "Championship_ChampionshipId", "dbo.Championship");
            DropForeignKey("dbo.TransponderAssignment", "CompetitionId", "dbo.Competition");
            DropForeignKey("dbo.Pulse", "ClockId", "dbo.Clock");
            DropForeignKey("dbo.ClockLap", "ClockId", "dbo.Clock");
            // Indexes are dropped by table name and column list, and each list has to match the
            // index exactly as it exists in the database. A column list that differs, even in its
            // order, names an index that is not there.
            DropIndex("dbo.Skater", new[] { "PersonId" });
            DropIndex("dbo.Official", new[] { "PersonId" });
            DropIndex("dbo.ChampionshipCompetition", new[] { "Competition_CompetitionId" });
            DropIndex("dbo.ChampionshipCompetition", new[] { "Championship_ChampionshipId" });
            // Transponder.Code is the only index in this list on a column that no dropped foreign
            // key uses. Its drop keeps the same pattern as the others.
            DropIndex("dbo.Transponder", new[] { "Code" });
            DropIndex("dbo.Lap", new[] { "PulseId" });
            DropIndex("dbo.Lap", new[] { "ResultId" });
            DropIndex("dbo.TeamRecordMember", new[] { "SkaterId" });
            DropIndex("dbo.TeamRecordMember", new[] { "TeamRecordId" });
            DropIndex("dbo.RecordLap", new[] { "RecordId" });
            DropIndex("dbo.Record", new[] { "SkaterId" });
            DropIndex("dbo.Record", new[] { "TeamId" });
            DropIndex("dbo.Record", new[] { "TrackId" });
            DropIndex("dbo.Record", new[] { "DistanceId" });
            DropIndex("dbo.TeamMember", new[] { "CompetitorId" });
            DropIndex("dbo.TeamMember", new[] { "TeamCompetitorId" });
            DropIndex("dbo.Result", new[] { "CompetitionId" });
            DropIndex("dbo.Result", new[] { "CompetitorId" });
            DropIndex("dbo.Point", new[] { "ResultId" });
            DropIndex("dbo.Point", new[] { "RankingId" });
            DropIndex("dbo.Standing", new[] { "TeamId" });
            DropIndex("dbo.Standing", new[] { "SkaterId" });
            DropIndex("dbo.Standing", new[] { "LeagueId" });
            DropIndex("dbo.Championship", new[] { "SeasonId" });
            DropIndex("dbo.Championship", new[] { "EventId" });
            DropIndex("dbo.Event", new[] { "TrackId" });
            DropIndex("dbo.Event", new[] { "SeasonId" });
            DropIndex("dbo.Competitor", new[] { "TeamId" });
            DropIndex("dbo.Competitor", new[] { "SkaterId" });
            DropIndex("dbo.Competitor", new[] { "EventId" });
            DropIndex("dbo.TransponderAssignment", new[] { "TransponderId" });
            DropIndex("dbo.TransponderAssignment", new[] { "CompetitionId" });
            DropIndex("dbo.TransponderAssignment", new[] { "CompetitorId" });
            DropIndex("dbo.Competition", new[] { "RefereeId" });
            DropIndex("dbo.Competition", new[] { "StarterId" });
            DropIndex("dbo.Competition", new[] { "DistanceId" });
            DropIndex("dbo.Competition", new[] { "EventId" });
            DropIndex("dbo.Pulse", new[] { "ClockId" });
            DropIndex("dbo.Pulse", new[] { "CompetitorId" });
            DropIndex("dbo.Pulse", new[] { "CompetitionId" });
            DropIndex("dbo.ClockLap", new[] { "Pulse_PulseId" });
            DropIndex("dbo.ClockLap", new[] { "ResultId" });
            DropIndex("dbo.ClockLap", new[] { "ClockId" });
            DropIndex("dbo.ClockLap", new[] { "PulseId" });
            // By this point every constraint dropped above is gone, and each of them ran between
            // two tables in this list. With them gone, the order of the table drops no longer
            // decides whether a drop succeeds. A constraint that references these tables but is
            // not dropped above would still make the matching DropTable fail.
            DropTable("dbo.Skater");
            DropTable("dbo.Official");
            DropTable("dbo.ChampionshipCompetition");
            DropTable("dbo.Transponder");
            DropTable("dbo.Season");
            DropTable("dbo.Lap");
            DropTable("dbo.TeamRecordMember");
            DropTable("dbo.Person");
            DropTable("dbo.Track");
            DropTable("dbo.RecordLap");
            DropTable("dbo.Distance");
            DropTable("dbo.Record");
            DropTable("dbo.Team");
            DropTable("dbo.TeamMember");
            DropTable("dbo.Result");
            DropTable("dbo.Point");
            DropTable("dbo.Standing");
            DropTable("dbo.Championship");
            DropTable("dbo.Event");
            DropTable("dbo.Competitor");
            DropTable("dbo.TransponderAssignment");
            DropTable("dbo.Competition");
            DropTable("dbo.Pulse");
            DropTable("dbo.ClockLap");
            DropTable("dbo.Clock");
        }
    }
}
