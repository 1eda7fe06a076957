namespace FenraTor.DAL.Migrations
{
    using System.CodeDom.Compiler;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;

    [GeneratedCode("EntityFramework.Migrations", "6.5.2")]
    public sealed class AddEliminationRaceFoundation : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(AddEliminationRaceFoundation));

        string IMigrationMetadata.Id
        {
            get { return "202609182154011_AddEliminationRaceFoundation"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }

        public override void Up()
        {
            CreateTable(
                "dbo.EliminationResultSourceSelection",
                c => new
                    {
                        ResultId = c.Int(nullable: false),
                        SelectedClockResultId = c.Int(),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.ResultId)
                .ForeignKey("dbo.Result", t => t.ResultId, cascadeDelete: true)
                .ForeignKey("dbo.ClockResult", t => t.SelectedClockResultId, cascadeDelete: false)
                .Index(t => t.ResultId)
                .Index(t => t.SelectedClockResultId);

            CreateTable(
                "dbo.CompetitionEliminationConfiguration",
                c => new
                    {
                        CompetitionId = c.Int(nullable: false),
                        SourceEliminationSetId = c.Int(),
                        SourceEliminationSetVariantId = c.Int(),
                        StartingSkaterCount = c.Int(nullable: false),
                        TotalLaps = c.Int(nullable: false),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                        FinalistCount = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.CompetitionId)
                .ForeignKey("dbo.Competition", t => t.CompetitionId, cascadeDelete: true)
                .Index(t => t.CompetitionId);

            CreateTable(
                "dbo.CompetitionEliminationRound",
                c => new
                    {
                        CompetitionEliminationRoundId = c.Int(nullable: false, identity: true),
                        CompetitionId = c.Int(nullable: false),
                        Sequence = c.Int(nullable: false),
                        EliminationLap = c.Int(nullable: false),
                        PlannedEliminationCount = c.Int(nullable: false),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.CompetitionEliminationRoundId)
                .ForeignKey("dbo.CompetitionEliminationConfiguration", t => t.CompetitionId, cascadeDelete: true)
                .Index(t => new { t.CompetitionId, t.Sequence }, unique: true, name: "IX_CompetitionEliminationRound_CompetitionId_Sequence")
                .Index(t => new { t.CompetitionId, t.EliminationLap }, unique: true, name: "IX_CompetitionEliminationRound_CompetitionId_EliminationLap");

            CreateTable(
                "dbo.EliminationSet",
                c => new
                    {
                        EliminationSetId = c.Int(nullable: false, identity: true),
                        Code = c.String(nullable: false, maxLength: 32),
                        Name = c.String(nullable: false, maxLength: 128),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.EliminationSetId)
                .Index(t => t.Code, unique: true, name: "IX_EliminationSet_Code");

            CreateTable(
                "dbo.EliminationSetVariant",
                c => new
                    {
                        EliminationSetVariantId = c.Int(nullable: false, identity: true),
                        EliminationSetId = c.Int(nullable: false),
                        StartingSkaterCount = c.Int(nullable: false),
                        TotalLaps = c.Int(nullable: false),
                        FinalistCount = c.Int(nullable: false),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.EliminationSetVariantId)
                .ForeignKey("dbo.EliminationSet", t => t.EliminationSetId, cascadeDelete: true)
                .Index(t => new { t.EliminationSetId, t.StartingSkaterCount }, unique: true, name: "IX_EliminationSetVariant_SetId_StartingSkaterCount");

            CreateTable(
                "dbo.EliminationSetRound",
                c => new
                    {
                        EliminationSetRoundId = c.Int(nullable: false, identity: true),
                        EliminationSetVariantId = c.Int(nullable: false),
                        Sequence = c.Int(nullable: false),
                        EliminationLap = c.Int(nullable: false),
                        PlannedEliminationCount = c.Int(nullable: false),
                        Created = c.DateTime(nullable: false),
                        Modified = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.EliminationSetRoundId)
                .ForeignKey("dbo.EliminationSetVariant", t => t.EliminationSetVariantId, cascadeDelete: true)
                .Index(t => new { t.EliminationSetVariantId, t.Sequence }, unique: true, name: "IX_EliminationSetRound_VariantId_Sequence")
                .Index(t => new { t.EliminationSetVariantId, t.EliminationLap }, unique: true, name: "IX_EliminationSetRound_VariantId_EliminationLap");

            AddColumn("dbo.Pulse", "Loop", c => c.String(maxLength: 3));

            Sql(@"
DECLARE @now datetime = GETDATE();

INSERT INTO dbo.EliminationSet (Code, Name, Created, Modified)
VALUES
    ('SENIOR', 'Senior', @now, @now),
    ('JUNIOR_NEO', 'Junior/Neo', @now, @now);

INSERT INTO dbo.EliminationSetVariant
    (EliminationSetId, StartingSkaterCount, TotalLaps, FinalistCount, Created, Modified)
SELECT eliminationSet.EliminationSetId, variant.StartingSkaterCount, variant.TotalLaps,
       variant.FinalistCount, @now, @now
FROM (VALUES
    ('SENIOR', 10, 10, 6),
    ('SENIOR', 12, 10, 6),
    ('SENIOR', 14, 10, 6),
    ('SENIOR', 16, 12, 6),
    ('SENIOR', 18, 14, 6),
    ('SENIOR', 20, 16, 6),
    ('SENIOR', 22, 16, 6),
    ('SENIOR', 24, 16, 6),
    ('JUNIOR_NEO', 10, 10, 8),
    ('JUNIOR_NEO', 12, 10, 8),
    ('JUNIOR_NEO', 14, 12, 8),
    ('JUNIOR_NEO', 16, 12, 6),
    ('JUNIOR_NEO', 18, 12, 8),
    ('JUNIOR_NEO', 20, 12, 8),
    ('JUNIOR_NEO', 22, 12, 8),
    ('JUNIOR_NEO', 24, 12, 9)
) variant(Code, StartingSkaterCount, TotalLaps, FinalistCount)
INNER JOIN dbo.EliminationSet eliminationSet ON eliminationSet.Code = variant.Code;

INSERT INTO dbo.EliminationSetRound
    (EliminationSetVariantId, [Sequence], EliminationLap, PlannedEliminationCount, Created, Modified)
SELECT variant.EliminationSetVariantId, roundDefinition.[Sequence], roundDefinition.EliminationLap,
       roundDefinition.PlannedEliminationCount, @now, @now
FROM (VALUES
    ('SENIOR', 10, 1, 6, 2),
    ('SENIOR', 10, 2, 8, 2),
    ('SENIOR', 12, 1, 4, 2),
    ('SENIOR', 12, 2, 6, 2),
    ('SENIOR', 12, 3, 8, 2),
    ('SENIOR', 14, 1, 2, 2),
    ('SENIOR', 14, 2, 4, 2),
    ('SENIOR', 14, 3, 6, 2),
    ('SENIOR', 14, 4, 8, 2),
    ('SENIOR', 16, 1, 2, 2),
    ('SENIOR', 16, 2, 4, 2),
    ('SENIOR', 16, 3, 6, 2),
    ('SENIOR', 16, 4, 8, 2),
    ('SENIOR', 16, 5, 10, 2),
    ('SENIOR', 18, 1, 2, 2),
    ('SENIOR', 18, 2, 4, 2),
    ('SENIOR', 18, 3, 6, 2),
    ('SENIOR', 18, 4, 8, 2),
    ('SENIOR', 18, 5, 10, 2),
    ('SENIOR', 18, 6, 12, 2),
    ('SENIOR', 20, 1, 2, 2),
    ('SENIOR', 20, 2, 4, 2),
    ('SENIOR', 20, 3, 6, 2),
    ('SENIOR', 20, 4, 8, 2),
    ('SENIOR', 20, 5, 10, 2),
    ('SENIOR', 20, 6, 12, 2),
    ('SENIOR', 20, 7, 14, 2),
    ('SENIOR', 22, 1, 2, 3),
    ('SENIOR', 22, 2, 4, 3),
    ('SENIOR', 22, 3, 6, 2),
    ('SENIOR', 22, 4, 8, 2),
    ('SENIOR', 22, 5, 10, 2),
    ('SENIOR', 22, 6, 12, 2),
    ('SENIOR', 22, 7, 14, 2),
    ('SENIOR', 24, 1, 2, 3),
    ('SENIOR', 24, 2, 4, 3),
    ('SENIOR', 24, 3, 6, 3),
    ('SENIOR', 24, 4, 8, 3),
    ('SENIOR', 24, 5, 10, 2),
    ('SENIOR', 24, 6, 12, 2),
    ('SENIOR', 24, 7, 14, 2),
    ('JUNIOR_NEO', 10, 1, 8, 2),
    ('JUNIOR_NEO', 12, 1, 6, 2),
    ('JUNIOR_NEO', 12, 2, 8, 2),
    ('JUNIOR_NEO', 14, 1, 2, 1),
    ('JUNIOR_NEO', 14, 2, 4, 1),
    ('JUNIOR_NEO', 14, 3, 6, 1),
    ('JUNIOR_NEO', 14, 4, 8, 1),
    ('JUNIOR_NEO', 14, 5, 10, 2),
    ('JUNIOR_NEO', 16, 1, 2, 2),
    ('JUNIOR_NEO', 16, 2, 4, 2),
    ('JUNIOR_NEO', 16, 3, 6, 2),
    ('JUNIOR_NEO', 16, 4, 8, 2),
    ('JUNIOR_NEO', 16, 5, 10, 2),
    ('JUNIOR_NEO', 18, 1, 2, 2),
    ('JUNIOR_NEO', 18, 2, 4, 2),
    ('JUNIOR_NEO', 18, 3, 6, 2),
    ('JUNIOR_NEO', 18, 4, 8, 2),
    ('JUNIOR_NEO', 18, 5, 10, 2),
    ('JUNIOR_NEO', 20, 1, 2, 3),
    ('JUNIOR_NEO', 20, 2, 4, 3),
    ('JUNIOR_NEO', 20, 3, 6, 2),
    ('JUNIOR_NEO', 20, 4, 8, 2),
    ('JUNIOR_NEO', 20, 5, 10, 2),
    ('JUNIOR_NEO', 22, 1, 2, 3),
    ('JUNIOR_NEO', 22, 2, 4, 3),
    ('JUNIOR_NEO', 22, 3, 6, 3),
    ('JUNIOR_NEO', 22, 4, 8, 3),
    ('JUNIOR_NEO', 22, 5, 10, 2),
    ('JUNIOR_NEO', 24, 1, 2, 3),
    ('JUNIOR_NEO', 24, 2, 4, 3),
    ('JUNIOR_NEO', 24, 3, 6, 3),
    ('JUNIOR_NEO', 24, 4, 8, 3),
    ('JUNIOR_NEO', 24, 5, 10, 3)
) roundDefinition(Code, StartingSkaterCount, [Sequence], EliminationLap, PlannedEliminationCount)
INNER JOIN dbo.EliminationSet eliminationSet ON eliminationSet.Code = roundDefinition.Code
INNER JOIN dbo.EliminationSetVariant variant
    ON variant.EliminationSetId = eliminationSet.EliminationSetId
    AND variant.StartingSkaterCount = roundDefinition.StartingSkaterCount;
");
        }

        public override void Down()
        {
            DropForeignKey("dbo.EliminationSetRound", "EliminationSetVariantId", "dbo.EliminationSetVariant");
            DropForeignKey("dbo.EliminationSetVariant", "EliminationSetId", "dbo.EliminationSet");
            DropForeignKey("dbo.CompetitionEliminationRound", "CompetitionId", "dbo.CompetitionEliminationConfiguration");
            DropForeignKey("dbo.CompetitionEliminationConfiguration", "CompetitionId", "dbo.Competition");
            DropForeignKey("dbo.EliminationResultSourceSelection", "SelectedClockResultId", "dbo.ClockResult");
            DropForeignKey("dbo.EliminationResultSourceSelection", "ResultId", "dbo.Result");
            DropIndex("dbo.EliminationSetRound", "IX_EliminationSetRound_VariantId_EliminationLap");
            DropIndex("dbo.EliminationSetRound", "IX_EliminationSetRound_VariantId_Sequence");
            DropIndex("dbo.EliminationSetVariant", "IX_EliminationSetVariant_SetId_StartingSkaterCount");
            DropIndex("dbo.EliminationSet", "IX_EliminationSet_Code");
            DropIndex("dbo.CompetitionEliminationRound", "IX_CompetitionEliminationRound_CompetitionId_EliminationLap");
            DropIndex("dbo.CompetitionEliminationRound", "IX_CompetitionEliminationRound_CompetitionId_Sequence");
            DropIndex("dbo.CompetitionEliminationConfiguration", new[] { "CompetitionId" });
            DropIndex("dbo.EliminationResultSourceSelection", new[] { "SelectedClockResultId" });
            DropIndex("dbo.EliminationResultSourceSelection", new[] { "ResultId" });
            DropColumn("dbo.Pulse", "Loop");
            DropTable("dbo.EliminationSetRound");
            DropTable("dbo.EliminationSetVariant");
            DropTable("dbo.EliminationSet");
            DropTable("dbo.CompetitionEliminationRound");
            DropTable("dbo.CompetitionEliminationConfiguration");
            DropTable("dbo.EliminationResultSourceSelection");
        }
    }
}
