namespace FenraTor.DAL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    [System.CodeDom.Compiler.GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public sealed partial class Initialize : DbMigration, System.Data.Entity.Migrations.Infrastructure.IMigrationMetadata
    {
        public override void Up()
        {
            CreateTable(
                "dbo.Athletes",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 100),
                        Age = c.Int(nullable: false),
                        Hobby = c.String(nullable: false, maxLength: 200),
                        TotalScore = c.Int(nullable: false),
                        TotalRank = c.Int(),
                        TotalEvents = c.Int(),
                        BeforePostTime = c.DateTime(nullable: false),
                        AfterPostTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.AthleteEventEntries",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        EventId = c.Int(nullable: false),
                        AthleteName = c.String(nullable: false, maxLength: 100),
                        Age = c.Int(),
                        Hobby = c.String(maxLength: 200),
                        SeedNumber = c.Int(nullable: false),
                        TotalScore = c.Int(nullable: false),
                        FinalRank = c.Int(),
                        PlayFormQual = c.Decimal(nullable: false, precision: 18, scale: 4),
                        PlayEventer = c.Decimal(nullable: false, precision: 18, scale: 4),
                        QualBestScore = c.Decimal(nullable: false, precision: 18, scale: 4),
                        PlayFormFinal = c.Decimal(nullable: false, precision: 18, scale: 4),
                        PlayPresence = c.Decimal(nullable: false, precision: 18, scale: 4),
                        SkillScore = c.Decimal(nullable: false, precision: 18, scale: 4),
                        FinalTotalScore = c.Decimal(nullable: false, precision: 18, scale: 4),
                        BeforePostTime = c.DateTime(nullable: false),
                        AfterPostTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.FigureEvents",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        TournamentId = c.Int(),
                        Title = c.String(nullable: false, maxLength: 100),
                        Qualified = c.Int(nullable: false),
                        Degree = c.Int(nullable: false),
                        Age = c.Int(nullable: false),
                        EventType = c.Int(nullable: false),
                        CompletedDate = c.DateTime(),
                        BeforePostTime = c.DateTime(nullable: false),
                        AfterPostTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.FigureMains",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        AthleteId = c.Int(nullable: false),
                        Age = c.Int(nullable: false),
                        Hobby = c.Int(),
                        TotalScore = c.Int(),
                        TotalRank = c.Int(nullable: false),
                        TotalEvents = c.Decimal(nullable: false, precision: 18, scale: 4),
                        Remarks = c.String(maxLength: 512),
                        BeforePostTime = c.DateTime(nullable: false),
                        AfterPostTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.Tournaments",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        TournamentNiche = c.Int(nullable: false),
                        TournamentName = c.Int(nullable: false),
                        Day2CourtsQty = c.Int(nullable: false),
                        FreeTimeLabel = c.DateTime(nullable: false),
                        EntryFrom = c.DateTime(),
                        EntryThru = c.DateTime(),
                        Gender = c.String(nullable: false, maxLength: 1, fixedLength: true),
                        Division = c.String(maxLength: 1, fixedLength: true),
                        IsPublished = c.Boolean(nullable: false),
                        RatioFree = c.Decimal(precision: 4, scale: 1),
                        RatioTech = c.Decimal(precision: 4, scale: 1),
                        RatioArtistic = c.Decimal(precision: 4, scale: 1),
                        PoolFree = c.Int(),
                        PoolTech = c.Int(),
                        PoolArtistic = c.Int(),
                        BeforePostTime = c.DateTime(nullable: false),
                        AfterPostTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "system.FormScores",
                c => new
                    {
                        EventId = c.Int(nullable: false),
                        AthleteId = c.Int(nullable: false),
                        Qualification = c.String(nullable: false, maxLength: 4, fixedLength: true),
                    })
                .PrimaryKey(t => new { t.EventId, t.AthleteId });
            
            CreateTable(
                "system.Tournaments",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Event = c.String(nullable: false, maxLength: 256),
                        StartDate = c.DateTime(nullable: false, storeType: "date"),
                        EndDate = c.DateTime(nullable: false, storeType: "date"),
                        HostedBy = c.String(nullable: false, maxLength: 16),
                        Accounts = c.Int(nullable: false),
                        CreatedId = c.Int(nullable: false),
                        CreatedName = c.String(nullable: false, maxLength: 64),
                        BeforePostTime = c.DateTime(nullable: false),
                        AfterPostTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "system.UserRoles",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Accounts = c.Int(nullable: false),
                        Role = c.Int(nullable: false),
                        EffectiveDate = c.DateTime(nullable: false),
                        ExpiredDate = c.DateTime(nullable: false),
                        CreatedId = c.Int(),
                        UpdatedId = c.Int(),
                        CreatedName = c.String(nullable: false, maxLength: 128),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "system.TournamentRoles",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        AccountName = c.String(nullable: false, maxLength: 50),
                        PositionRole = c.Int(),
                        RoleAssignments = c.Int(),
                        PayerName = c.String(nullable: false, maxLength: 25),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "system.TournamentSettings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Accounts = c.Int(),
                        EntryFee = c.Decimal(precision: 8, scale: 2),
                        TournamentNiche = c.Int(nullable: false),
                        Payer = c.Int(),
                        PayerAccounts = c.Int(),
                        PayerName = c.String(nullable: false, maxLength: 128),
                    })
                .PrimaryKey(t => t.Id);
            
        }
        
        public override void Down()
        {
            DropTable("system.TournamentSettings");
            DropTable("system.TournamentRoles");
            DropTable("system.UserRoles");
            DropTable("system.Tournaments");
            DropTable("system.FormScores");
            DropTable("dbo.Tournaments");
            DropTable("dbo.FigureMains");
            DropTable("dbo.FigureEvents");
            DropTable("dbo.AthleteEventEntries");
            DropTable("dbo.Athletes");
        }
    }
}
