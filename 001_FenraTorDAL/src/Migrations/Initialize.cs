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
                        Type = c.String(nullable: false, maxLength: 1),
                        Priority = c.Int(nullable: false),
                        Name = c.String(nullable: false, maxLength: 64),
                        TimingDevice = c.String(),
                        ClockType = c.Int(nullable: false),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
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
                        Number = c.Decimal(nullable: false, precision: 9, scale: 7),
                        Time = c.Decimal(nullable: false, precision: 6, scale: 2),
                        PassageTime = c.Decimal(nullable: false, precision: 12, scale: 3),
                        Pulse_PulseId = c.Int(),
                    })
                .PrimaryKey(t => t.ClockLapId)
                .ForeignKey("dbo.Clock", t => t.ClockId)
                .ForeignKey("dbo.Pulse", t => t.Pulse_PulseId)
                .ForeignKey("dbo.Pulse", t => t.PulseId)
                .ForeignKey("dbo.Result", t => t.ResultId)
                .Index(t => t.PulseId)
                .Index(t => t.ResultId)
                .Index(t => t.ClockId)
                .Index(t => t.Pulse_PulseId);
            
            CreateTable(
                "dbo.Pulse",
                c => new
                    {
                        PulseId = c.Int(nullable: false, identity: true),
                        ClockId = c.Int(nullable: false),
                        CompetitionId = c.Int(nullable: false),
                        CompetitorId = c.Int(),
                        RaceNumber = c.Int(nullable: false),
                        Type = c.Int(nullable: false),
                        RawTime = c.Decimal(nullable: false, precision: 18, scale: 4),
                        RawData = c.String(maxLength: 512),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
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
                        EventId = c.Int(nullable: false),
                        DistanceId = c.Int(),
                        StarterId = c.Int(),
                        RefereeId = c.Int(),
                        ScheduleNumber = c.Int(nullable: false),
                        Humidity = c.Decimal(precision: 4, scale: 1),
                        ScheduleTime = c.DateTime(nullable: false),
                        Category = c.String(nullable: false, maxLength: 1, fixedLength: true),
                        Division = c.String(maxLength: 1, fixedLength: true),
                        IsOfficial = c.Boolean(nullable: false),
                        DistanceNumber = c.Int(),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                        IceTemperature = c.Decimal(precision: 4, scale: 1),
                        AirTemperature = c.Decimal(precision: 4, scale: 1),
                        End = c.DateTime(),
                        Start = c.DateTime(),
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
                        SkaterId = c.Int(),
                        CNR = c.Int(nullable: false),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                        Discriminator = c.String(nullable: false, maxLength: 128),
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
                        Start = c.DateTime(nullable: false, storeType: "date"),
                        End = c.DateTime(nullable: false, storeType: "date"),
                        FolderName = c.String(nullable: false, maxLength: 64),
                        Type = c.String(nullable: false, maxLength: 16),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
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
                        ChampionshipRule = c.String(nullable: false, maxLength: 25),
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
                        TotalPoints = c.Decimal(precision: 8, scale: 2),
                        LeagueId = c.Int(nullable: false),
                        SkaterId = c.Int(),
                        Rank = c.Int(),
                        TeamId = c.Int(),
                        Discriminator = c.String(nullable: false, maxLength: 128),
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
                        ResultId = c.Int(),
                        RankingId = c.Int(nullable: false),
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
                        StartNumber = c.Int(nullable: false),
                        StartLane = c.String(maxLength: 1, unicode: false),
                        StartLocation = c.String(maxLength: 8),
                        Rank = c.Int(),
                        Time = c.Decimal(precision: 12, scale: 3),
                        TimeBehind = c.Decimal(precision: 12, scale: 3),
                        Status = c.Int(),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                        Discriminator = c.String(nullable: false, maxLength: 128),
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
                        Number = c.Int(nullable: false),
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
                        Category = c.String(nullable: false, maxLength: 1, fixedLength: true, unicode: false),
                        Country = c.String(nullable: false, maxLength: 3, fixedLength: true, unicode: false),
                    })
                .PrimaryKey(t => t.TeamId);
            
            CreateTable(
                "dbo.Record",
                c => new
                    {
                        RecordId = c.Int(nullable: false, identity: true),
                        DistanceId = c.Int(nullable: false),
                        TrackId = c.Int(nullable: false),
                        SkaterId = c.Int(),
                        TeamId = c.Int(),
                        Type = c.String(nullable: false, maxLength: 2, fixedLength: true),
                        Time = c.Decimal(nullable: false, precision: 12, scale: 3),
                        EventName = c.String(maxLength: 128),
                        Date = c.DateTime(nullable: false, storeType: "date"),
                        Discriminator = c.String(nullable: false, maxLength: 128),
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
                        Number = c.Int(nullable: false),
                        Time = c.Decimal(nullable: false, precision: 6, scale: 2),
                        PassageTime = c.Decimal(nullable: false, precision: 12, scale: 3),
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
                        Place = c.String(nullable: false, maxLength: 64),
                        IsOutdoor = c.Boolean(nullable: false),
                        Altitude = c.Int(),
                        Country = c.String(nullable: false, maxLength: 3, fixedLength: true),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.TrackId);
            
            CreateTable(
                "dbo.Person",
                c => new
                    {
                        PersonId = c.Int(nullable: false, identity: true),
                        ISUID = c.String(maxLength: 20),
                        FirstName = c.String(nullable: false, maxLength: 64),
                        LastName = c.String(nullable: false, maxLength: 64),
                        Gender = c.String(nullable: false, maxLength: 1, fixedLength: true),
                        BirthDate = c.DateTime(storeType: "date"),
                        DeathDate = c.DateTime(storeType: "date"),
                        Country = c.String(nullable: false, maxLength: 3, fixedLength: true),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.PersonId);
            
            CreateTable(
                "dbo.TeamRecordMember",
                c => new
                    {
                        TeamRecordMemberId = c.Int(nullable: false, identity: true),
                        SkaterId = c.Int(nullable: false),
                        TeamRecordId = c.Int(nullable: false),
                        Number = c.Int(nullable: false),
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
                        ResultId = c.Int(nullable: false),
                        Number = c.Int(nullable: false),
                        Time = c.Decimal(nullable: false, precision: 6, scale: 2),
                        PassageTime = c.Decimal(nullable: false, precision: 12, scale: 3),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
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
                        Start = c.DateTime(nullable: false, storeType: "date"),
                        End = c.DateTime(nullable: false, storeType: "date"),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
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
                        IsActive = c.Boolean(nullable: false),
                        Club = c.String(maxLength: 64),
                        TeamSponsor = c.String(maxLength: 64),
                        City = c.String(maxLength: 64),
                    })
                .PrimaryKey(t => t.PersonId)
                .ForeignKey("dbo.Person", t => t.PersonId)
                .Index(t => t.PersonId);
            
        }
    }
}
