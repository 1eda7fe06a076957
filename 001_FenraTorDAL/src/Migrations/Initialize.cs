namespace FenraTor.DAL.Migrations
{
    using System;
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class Initialize : DbMigration, IMigrationMetadata
    {
        public override void Up()
        {
            CreateTable(
                "dbo.Clock",
                c => new
                    {
                        ClockId = c.Int(nullable: false, identity: true),
                        SerialNumber = c.Int(nullable: false),
                        Model = c.String(nullable: false, maxLength: 1),
                        Revision = c.Int(nullable: false),
                        Description = c.String(nullable: false, maxLength: 64),
                        Place = c.String(),
                        Pos = c.Int(nullable: false),
                        UpdateDate = c.DateTime(nullable: false),
                        EditDate = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.ClockId);
            
            CreateTable(
                "dbo.ClockLap",
                c => new
                    {
                        ClockLapId = c.Int(nullable: false, identity: true),
                        ClockId = c.Int(nullable: false),
                        PulseId = c.Int(nullable: false),
                        ResultId = c.Int(),
                        Timestamp = c.Int(nullable: false),
                        Latitude = c.Decimal(nullable: false, precision: 9, scale: 7),
                        Longitude = c.Decimal(nullable: false, precision: 9, scale: 7),
                        Signal = c.Decimal(nullable: false, precision: 12, scale: 3),
                        Status = c.Int(),
                        Clock_ClockId = c.Int(),
                        Pulse_PulseId = c.Int(),
                    })
                .PrimaryKey(t => t.ClockLapId)
                .ForeignKey("dbo.Clock", t => t.Clock_ClockId)
                .ForeignKey("dbo.Pulse", t => t.Pulse_PulseId)
                .ForeignKey("dbo.Pulse", t => t.PulseId)
                .ForeignKey("dbo.Result", t => t.ResultId)
                .Index(t => t.PulseId)
                .Index(t => t.ResultId)
                .Index(t => t.Clock_ClockId)
                .Index(t => t.Pulse_PulseId);
            
            CreateTable(
                "dbo.Pulse",
                c => new
                    {
                        PulseId = c.Int(nullable: false, identity: true),
                        ClockId = c.Int(nullable: false),
                        CompetitionId = c.Int(),
                        CompetitorId = c.Int(),
                        CorrectionTime = c.Time(precision: 2),
                        Timestamp = c.Int(nullable: false),
                        Latitude = c.Decimal(nullable: false, precision: 10, scale: 7),
                        Longitude = c.Decimal(nullable: false, precision: 10, scale: 7),
                        Code = c.String(nullable: false, maxLength: 512),
                        Notes = c.String(),
                        UpdateDate = c.DateTime(nullable: false),
                        EditDate = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.PulseId)
                .ForeignKey("dbo.Clock", t => t.ClockId)
                .ForeignKey("dbo.Competition", t => t.CompetitionId)
                .ForeignKey("dbo.Competitor", t => t.CompetitorId)
                .Index(t => t.CompetitionId)
                .Index(t => t.CompetitorId)
                .Index(t => t.ClockId);
            
            CreateTable(
                "dbo.Competition",
                c => new
                    {
                        CompetitionId = c.Int(nullable: false, identity: true),
                        EventId = c.Int(),
                        DistanceId = c.Int(),
                        StarterId = c.Int(),
                        RefereeId = c.Int(),
                        Status = c.Int(nullable: false),
                        Priority = c.Int(nullable: false),
                        Elite = c.Boolean(nullable: false),
                        Gender = c.String(nullable: false, maxLength: 1, fixedLength: true),
                        Amount = c.Decimal(nullable: false, precision: 4, scale: 1),
                        Bonus = c.Decimal(nullable: false, precision: 4, scale: 1),
                        Relay = c.Boolean(nullable: false),
                        Heat = c.Int(),
                        ParentCompetitionId = c.Int(),
                        TeamSource = c.Int(),
                        TrackStart = c.Decimal(nullable: false, precision: 18, scale: 4),
                        NumberStart = c.Int(),
                        Laps = c.Int(nullable: false),
                        Privacy = c.Int(),
                        StatusLap = c.Int(),
                        Place = c.Int(),
                        UpdateDate = c.DateTime(nullable: false),
                        ModifyDate = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.CompetitionId)
                .ForeignKey("dbo.Event", t => t.EventId)
                .ForeignKey("dbo.Distance", t => t.DistanceId)
                .ForeignKey("dbo.Official", t => t.RefereeId)
                .ForeignKey("dbo.Official", t => t.StarterId)
                .Index(t => t.EventId)
                .Index(t => t.DistanceId)
                .Index(t => t.StarterId)
                .Index(t => t.RefereeId);
            
            CreateTable(
                "dbo.TransponderAssignment",
                c => new
                    {
                        CompetitorId = c.Int(nullable: false),
                        CompetitionId = c.Int(nullable: false),
                        TransponderId = c.String(nullable: false, maxLength: 4, fixedLength: true),
                    })
                .PrimaryKey(t => new { t.CompetitorId, t.CompetitionId, t.TransponderId })
                .ForeignKey("dbo.Competition", t => t.CompetitionId)
                .ForeignKey("dbo.Competitor", t => t.CompetitorId)
                .ForeignKey("dbo.Transponder", t => t.TransponderId)
                .Index(t => t.CompetitorId)
                .Index(t => t.CompetitionId)
                .Index(t => t.TransponderId);
            
            CreateTable(
                "dbo.Competitor",
                c => new
                    {
                        CompetitorId = c.Int(nullable: false, identity: true),
                        EventId = c.Int(nullable: false),
                        TeamId = c.Int(nullable: false),
                        SkaterId = c.Int(nullable: false),
                        UpdateDate = c.DateTime(nullable: false),
                        EditDate = c.DateTime(nullable: false),
                        EditorId = c.Int(),
                        CreatorId = c.Int(),
                        Bib = c.String(nullable: false, maxLength: 128),
                    })
                .PrimaryKey(t => t.CompetitorId)
                .ForeignKey("dbo.Event", t => t.EventId)
                .ForeignKey("dbo.Team", t => t.TeamId)
                .ForeignKey("dbo.Skater", t => t.SkaterId)
                .Index(t => t.EventId)
                .Index(t => t.SkaterId)
                .Index(t => t.TeamId);
            
            CreateTable(
                "dbo.Event",
                c => new
                    {
                        EventId = c.Int(nullable: false, identity: true),
                        SeasonId = c.Int(nullable: false),
                        TrackId = c.Int(nullable: false),
                        Name = c.String(nullable: false, maxLength: 256),
                        Date = c.DateTime(nullable: false, storeType: "date"),
                        EndDate = c.DateTime(nullable: false, storeType: "date"),
                        Code = c.String(nullable: false, maxLength: 16),
                        Type = c.Int(nullable: false),
                        Status = c.Int(nullable: false),
                        Note = c.String(nullable: false, maxLength: 64),
                        UpdateDate = c.DateTime(nullable: false),
                        EditDate = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.EventId)
                .ForeignKey("dbo.Season", t => t.SeasonId)
                .ForeignKey("dbo.Track", t => t.TrackId)
                .Index(t => t.SeasonId)
                .Index(t => t.TrackId);
            
            CreateTable(
                "dbo.Championship",
                c => new
                    {
                        ChampionshipId = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 50),
                        EventId = c.Int(),
                        SeasonId = c.Int(),
                        Laps = c.Int(nullable: false),
                        Status = c.String(nullable: false, maxLength: 25),
                    })
                .PrimaryKey(t => t.ChampionshipId)
                .ForeignKey("dbo.Event", t => t.EventId)
                .ForeignKey("dbo.Season", t => t.SeasonId)
                .Index(t => t.EventId)
                .Index(t => t.SeasonId);
            
            CreateTable(
                "dbo.Standing",
                c => new
                    {
                        StandingId = c.Int(nullable: false, identity: true),
                        Points = c.Decimal(nullable: false, precision: 8, scale: 2),
                        LeagueId = c.Int(),
                        SkaterId = c.Int(),
                        Rank = c.Int(nullable: false),
                        TeamId = c.Int(),
                        Nbc = c.Int(),
                    })
                .PrimaryKey(t => t.StandingId)
                .ForeignKey("dbo.Championship", t => t.LeagueId)
                .ForeignKey("dbo.Skater", t => t.SkaterId)
                .ForeignKey("dbo.Team", t => t.TeamId)
                .Index(t => t.LeagueId)
                .Index(t => t.SkaterId)
                .Index(t => t.TeamId);
            
            CreateTable(
                "dbo.Point",
                c => new
                    {
                        PointId = c.Int(nullable: false, identity: true),
                        Points = c.Decimal(nullable: false, precision: 6, scale: 2),
                        ResultId = c.Int(nullable: false),
                        RankingId = c.Int(nullable: false),
                        Status = c.Int(),
                    })
                .PrimaryKey(t => t.PointId)
                .ForeignKey("dbo.Result", t => t.ResultId)
                .ForeignKey("dbo.Standing", t => t.RankingId)
                .Index(t => t.RankingId)
                .Index(t => t.ResultId);
            
            CreateTable(
                "dbo.Result",
                c => new
                    {
                        ResultId = c.Int(nullable: false, identity: true),
                        CompetitionId = c.Int(nullable: false),
                        CompetitorId = c.Int(nullable: false),
                        StandingPre = c.Int(),
                        Place = c.Int(nullable: false),
                        Value = c.Decimal(nullable: false, precision: 12, scale: 3),
                        ValueRel = c.Decimal(nullable: false, precision: 12, scale: 3),
                        Heat = c.Int(),
                        CreateDate = c.DateTime(nullable: false),
                        UpdateDate = c.DateTime(nullable: false),
                        CreatorId = c.Int(),
                        EditorId = c.Int(),
                        Code = c.String(nullable: false, maxLength: 128),
                    })
                .PrimaryKey(t => t.ResultId)
                .ForeignKey("dbo.Competition", t => t.CompetitionId)
                .ForeignKey("dbo.Competitor", t => t.CompetitorId)
                .Index(t => t.CompetitionId)
                .Index(t => t.CompetitorId);
            
            CreateTable(
                "dbo.TeamMember",
                c => new
                    {
                        TeamMemberId = c.Int(nullable: false, identity: true),
                        CompetitorId = c.Int(nullable: false),
                        TeamCompetitorId = c.Int(nullable: false),
                        IsCoach = c.Int(nullable: false),
                        IsServer = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.TeamMemberId)
                .ForeignKey("dbo.Competitor", t => t.CompetitorId)
                .ForeignKey("dbo.Competitor", t => t.TeamCompetitorId)
                .Index(t => t.TeamCompetitorId)
                .Index(t => t.CompetitorId);
            
            CreateTable(
                "dbo.Team",
                c => new
                    {
                        TeamId = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 64),
                        Code = c.String(nullable: false, maxLength: 1, fixedLength: true),
                        Color = c.String(nullable: false, maxLength: 3, fixedLength: true),
                    })
                .PrimaryKey(t => t.TeamId);
            
            CreateTable(
                "dbo.Record",
                c => new
                    {
                        RecordId = c.Int(nullable: false, identity: true),
                        DistanceId = c.Int(nullable: false),
                        TrackId = c.Int(nullable: false),
                        SkaterId = c.Int(nullable: false),
                        TeamId = c.Int(),
                        Discipline = c.String(nullable: false, maxLength: 2, fixedLength: true),
                        Time = c.DateTime(nullable: false, storeType: "date"),
                        EditorId = c.Int(),
                        CreatorId = c.Int(),
                        UpdateTime = c.Decimal(nullable: false, precision: 12, scale: 3),
                        EditDate = c.DateTime(nullable: false),
                        CreateDate = c.DateTime(nullable: false),
                        Year = c.Int(nullable: false),
                        Status = c.Int(),
                        Month = c.Int(nullable: false),
                        IceType = c.String(nullable: false, maxLength: 128),
                    })
                .PrimaryKey(t => t.RecordId)
                .ForeignKey("dbo.Distance", t => t.DistanceId)
                .ForeignKey("dbo.Track", t => t.TrackId)
                .ForeignKey("dbo.Skater", t => t.SkaterId)
                .ForeignKey("dbo.Team", t => t.TeamId)
                .Index(t => t.DistanceId)
                .Index(t => t.TrackId)
                .Index(t => t.SkaterId)
                .Index(t => t.TeamId);
            
            CreateTable(
                "dbo.Distance",
                c => new
                    {
                        DistanceId = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        Discipline = c.Int(),
                        Length = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.DistanceId);
            
            CreateTable(
                "dbo.RecordLap",
                c => new
                    {
                        RecordLapId = c.Int(nullable: false, identity: true),
                        RecordId = c.Int(nullable: false),
                        Position = c.Int(nullable: false),
                        LapTime = c.Decimal(nullable: false, precision: 6, scale: 2),
                        TotalTime = c.Decimal(nullable: false, precision: 12, scale: 3),
                        Mode = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.RecordLapId)
                .ForeignKey("dbo.Record", t => t.RecordId)
                .Index(t => t.RecordId);
            
            CreateTable(
                "dbo.Track",
                c => new
                    {
                        TrackId = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 128),
                        City = c.String(nullable: false, maxLength: 64),
                        Indoor = c.Boolean(nullable: false),
                        Status = c.Int(),
                        Country = c.String(nullable: false, maxLength: 3, fixedLength: true),
                        UpdateDate = c.DateTime(nullable: false),
                        EditDate = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.TrackId);
            
            CreateTable(
                "dbo.Person",
                c => new
                    {
                        PersonId = c.Int(nullable: false, identity: true),
                        UserId = c.String(maxLength: 20),
                        FirstName = c.String(nullable: false, maxLength: 64),
                        LastName = c.String(nullable: false, maxLength: 64),
                        Gender = c.String(nullable: false, maxLength: 1, fixedLength: true),
                        Birthdate = c.DateTime(storeType: "date"),
                        Deletedate = c.DateTime(storeType: "date"),
                        Country = c.String(nullable: false, maxLength: 3, fixedLength: true),
                        UpdateDate = c.DateTime(nullable: false),
                        EditDate = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.PersonId);
            
            CreateTable(
                "dbo.TeamRecordMember",
                c => new
                    {
                        TeamRecordMemberId = c.Int(nullable: false, identity: true),
                        SkaterId = c.Int(nullable: false),
                        TeamRecordId = c.Int(nullable: false),
                        ClubRecordMemberDistance = c.Int(nullable: false),
                        ClubRecordMemberTime = c.Int(nullable: false),
                        ClubRecordMemberScore = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.TeamRecordMemberId)
                .ForeignKey("dbo.Skater", t => t.SkaterId)
                .ForeignKey("dbo.Record", t => t.TeamRecordId)
                .Index(t => t.TeamRecordId)
                .Index(t => t.SkaterId);
            
            CreateTable(
                "dbo.Lap",
                c => new
                    {
                        LapId = c.Int(nullable: false, identity: true),
                        PulseId = c.Int(nullable: false),
                        ResultId = c.Int(),
                        LapTime = c.Decimal(nullable: false, precision: 6, scale: 2),
                        TotalTime = c.Decimal(nullable: false, precision: 12, scale: 3),
                        Status = c.Int(nullable: false),
                        Mode = c.Int(),
                        CreateDate = c.DateTime(nullable: false),
                        UpdateDate = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.LapId)
                .ForeignKey("dbo.Pulse", t => t.PulseId)
                .ForeignKey("dbo.Result", t => t.ResultId)
                .Index(t => t.ResultId)
                .Index(t => t.PulseId);
            
            CreateTable(
                "dbo.Season",
                c => new
                    {
                        SeasonId = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 32),
                        StartDate = c.DateTime(nullable: false, storeType: "date"),
                        EndDate = c.DateTime(nullable: false, storeType: "date"),
                        DateStarted = c.DateTime(nullable: false),
                        DateEnded = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.SeasonId);
            
            CreateTable(
                "dbo.Transponder",
                c => new
                    {
                        TransponderId = c.String(nullable: false, maxLength: 4, fixedLength: true),
                        Code = c.String(nullable: false, maxLength: 10),
                    })
                .PrimaryKey(t => t.TransponderId)
                .Index(t => t.Code, unique: true);
            
            CreateTable(
                "dbo.ChampionshipCompetition",
                c => new
                    {
                        Championship_ChampionshipId = c.Int(nullable: false),
                        Competition_CompetitionId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => new { t.Championship_ChampionshipId, t.Competition_CompetitionId })
                .ForeignKey("dbo.Championship", t => t.Championship_ChampionshipId, cascadeDelete: true)
                .ForeignKey("dbo.Competition", t => t.Competition_CompetitionId, cascadeDelete: true)
                .Index(t => t.Championship_ChampionshipId)
                .Index(t => t.Competition_CompetitionId);
            
            CreateTable(
                "dbo.Official",
                c => new
                    {
                        PersonId = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.PersonId)
                .ForeignKey("dbo.Person", t => t.PersonId)
                .Index(t => t.PersonId);
            
            CreateTable(
                "dbo.Skater",
                c => new
                    {
                        PersonId = c.Int(nullable: false),
                        HideResult = c.Boolean(nullable: false),
                        Email = c.String(maxLength: 64),
                        Phone = c.String(maxLength: 64),
                        Nationality = c.String(maxLength: 64),
                        Nbc = c.String(maxLength: 64),
                    })
                .PrimaryKey(t => t.PersonId)
                .ForeignKey("dbo.Person", t => t.PersonId)
                .Index(t => t.PersonId);
            
        }
    }
}
