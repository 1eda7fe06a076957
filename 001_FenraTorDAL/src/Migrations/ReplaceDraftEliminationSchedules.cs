using System.CodeDom.Compiler;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;
using System.Linq;
using System.Resources;

namespace FenraTor.DAL.Migrations
{
    /// <summary>
    /// Replaces the draft elimination schedule seeds with the official target tables and
    /// refreshes competition snapshots that still match the draft preset.
    /// </summary>
    [GeneratedCode("EntityFramework.Migrations", "6.5.2")]
    public sealed class ReplaceDraftEliminationSchedules : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(ReplaceDraftEliminationSchedules));

        private static readonly int[][] SeniorTargets =
        {
            new[] { 0, 0, 12, 14, 16, 18, 19, 21 },
            new[] { 9, 10, 11, 12, 14, 16, 16, 18 },
            new[] { 8, 8, 10, 10, 12, 14, 14, 15 },
            new[] { 7, 7, 9, 9, 10, 12, 12, 12 },
            new[] { 6, 6, 8, 8, 8, 10, 10, 10 },
            new[] { 5, 5, 7, 7, 7, 8, 8, 8 },
            new[] { 4, 4, 6, 6, 6, 6, 6, 6 }
        };

        private static readonly int[][] JuniorTargets =
        {
            new[] { 8, 10, 13, 14, 15, 17, 18, 20 },
            new[] { 7, 9, 12, 12, 12, 14, 15, 16 },
            new[] { 6, 8, 10, 10, 10, 11, 12, 12 },
            new[] { 5, 7, 8, 8, 8, 8, 9, 9 },
            new[] { 4, 6, 6, 6, 6, 6, 6, 6 }
        };

        string IMigrationMetadata.Id
        {
            get { return "202609260000000_ReplaceDraftEliminationSchedules"; }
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
            var targetRows = string.Join(",\n", OfficialTargets().Select(x =>
                $"('{x.Code}', {x.StartingCount}, {x.TotalLaps}, {x.EliminationLap}, {x.TargetAfter})"));

            Sql($@"
DECLARE @now datetime = GETDATE();
DECLARE @targets TABLE
(
    Code varchar(20) NOT NULL,
    StartingCount int NOT NULL,
    TotalLaps int NOT NULL,
    EliminationLap int NOT NULL,
    TargetAfter int NOT NULL,
    PRIMARY KEY (Code, StartingCount, EliminationLap)
);
INSERT INTO @targets (Code, StartingCount, TotalLaps, EliminationLap, TargetAfter)
VALUES {targetRows};

-- Capture only snapshots that still match the draft preset exactly and have no timing evidence.
DECLARE @eligible TABLE (CompetitionId int NOT NULL PRIMARY KEY);
INSERT INTO @eligible (CompetitionId)
SELECT configuration.CompetitionId
FROM dbo.CompetitionEliminationConfiguration AS configuration
INNER JOIN dbo.EliminationSetVariant AS variant
    ON variant.EliminationSetVariantId = configuration.SourceEliminationSetVariantId
INNER JOIN dbo.EliminationSet AS eliminationSet
    ON eliminationSet.EliminationSetId = variant.EliminationSetId
WHERE eliminationSet.Code IN ('SENIOR', 'JUNIOR_NEO')
    AND configuration.StartingSkaterCount = variant.StartingSkaterCount
    AND configuration.TotalLaps = variant.TotalLaps
    AND configuration.FinalistCount = variant.FinalistCount
    AND NOT EXISTS
    (
        SELECT [Sequence], EliminationLap, PlannedEliminationCount
        FROM dbo.CompetitionEliminationRound
        WHERE CompetitionId = configuration.CompetitionId
        EXCEPT
        SELECT [Sequence], EliminationLap, PlannedEliminationCount
        FROM dbo.EliminationSetRound
        WHERE EliminationSetVariantId = variant.EliminationSetVariantId
    )
    AND NOT EXISTS
    (
        SELECT [Sequence], EliminationLap, PlannedEliminationCount
        FROM dbo.EliminationSetRound
        WHERE EliminationSetVariantId = variant.EliminationSetVariantId
        EXCEPT
        SELECT [Sequence], EliminationLap, PlannedEliminationCount
        FROM dbo.CompetitionEliminationRound
        WHERE CompetitionId = configuration.CompetitionId
    )
    AND NOT EXISTS (SELECT 1 FROM dbo.Pulse WHERE CompetitionId = configuration.CompetitionId)
    AND NOT EXISTS
    (
        SELECT 1 FROM dbo.ClockResult AS clockResult
        INNER JOIN dbo.Result AS result ON result.ResultId = clockResult.ResultId
        WHERE result.CompetitionId = configuration.CompetitionId
    )
    AND NOT EXISTS
    (
        SELECT 1 FROM dbo.Lap AS lap
        INNER JOIN dbo.Result AS result ON result.ResultId = lap.ResultId
        WHERE result.CompetitionId = configuration.CompetitionId
    );

-- Add odd field sizes and update the existing even variants in place.
INSERT INTO dbo.EliminationSetVariant
    (EliminationSetId, StartingSkaterCount, TotalLaps, FinalistCount, Created, Modified)
SELECT eliminationSet.EliminationSetId, target.StartingCount,
       MAX(target.TotalLaps), MIN(target.TargetAfter), @now, @now
FROM @targets AS target
INNER JOIN dbo.EliminationSet AS eliminationSet ON eliminationSet.Code = target.Code
WHERE NOT EXISTS
(
    SELECT 1 FROM dbo.EliminationSetVariant AS existing
    WHERE existing.EliminationSetId = eliminationSet.EliminationSetId
        AND existing.StartingSkaterCount = target.StartingCount
)
GROUP BY eliminationSet.EliminationSetId, target.StartingCount;

UPDATE variant
SET variant.TotalLaps = official.TotalLaps,
    variant.FinalistCount = official.FinalistCount,
    variant.Modified = @now
FROM dbo.EliminationSetVariant AS variant
INNER JOIN dbo.EliminationSet AS eliminationSet
    ON eliminationSet.EliminationSetId = variant.EliminationSetId
INNER JOIN
(
    SELECT Code, StartingCount, MAX(TotalLaps) AS TotalLaps,
           MIN(TargetAfter) AS FinalistCount
    FROM @targets GROUP BY Code, StartingCount
) AS official ON official.Code = eliminationSet.Code
    AND official.StartingCount = variant.StartingSkaterCount;

DELETE roundDefinition
FROM dbo.EliminationSetRound AS roundDefinition
INNER JOIN dbo.EliminationSetVariant AS variant
    ON variant.EliminationSetVariantId = roundDefinition.EliminationSetVariantId
INNER JOIN dbo.EliminationSet AS eliminationSet
    ON eliminationSet.EliminationSetId = variant.EliminationSetId
WHERE eliminationSet.Code IN ('SENIOR', 'JUNIOR_NEO');

;WITH drops AS
(
    SELECT target.Code, target.StartingCount, target.EliminationLap,
           LAG(target.TargetAfter, 1, target.StartingCount) OVER
               (PARTITION BY target.Code, target.StartingCount ORDER BY target.EliminationLap)
               - target.TargetAfter AS PlannedEliminationCount
    FROM @targets AS target
), numbered AS
(
    SELECT Code, StartingCount, EliminationLap, PlannedEliminationCount,
           ROW_NUMBER() OVER
               (PARTITION BY Code, StartingCount ORDER BY EliminationLap) AS [Sequence]
    FROM drops WHERE PlannedEliminationCount > 0
)
INSERT INTO dbo.EliminationSetRound
    (EliminationSetVariantId, [Sequence], EliminationLap, PlannedEliminationCount, Created, Modified)
SELECT variant.EliminationSetVariantId, numbered.[Sequence],
       numbered.EliminationLap, numbered.PlannedEliminationCount, @now, @now
FROM numbered
INNER JOIN dbo.EliminationSet AS eliminationSet ON eliminationSet.Code = numbered.Code
INNER JOIN dbo.EliminationSetVariant AS variant
    ON variant.EliminationSetId = eliminationSet.EliminationSetId
    AND variant.StartingSkaterCount = numbered.StartingCount;

UPDATE configuration
SET configuration.TotalLaps = variant.TotalLaps,
    configuration.FinalistCount = variant.FinalistCount,
    configuration.Modified = @now
FROM dbo.CompetitionEliminationConfiguration AS configuration
INNER JOIN @eligible AS eligible ON eligible.CompetitionId = configuration.CompetitionId
INNER JOIN dbo.EliminationSetVariant AS variant
    ON variant.EliminationSetVariantId = configuration.SourceEliminationSetVariantId;

DELETE competitionRound
FROM dbo.CompetitionEliminationRound AS competitionRound
INNER JOIN @eligible AS eligible ON eligible.CompetitionId = competitionRound.CompetitionId;

INSERT INTO dbo.CompetitionEliminationRound
    (CompetitionId, [Sequence], EliminationLap, PlannedEliminationCount, Created, Modified)
SELECT eligible.CompetitionId, presetRound.[Sequence],
       presetRound.EliminationLap, presetRound.PlannedEliminationCount, @now, @now
FROM @eligible AS eligible
INNER JOIN dbo.CompetitionEliminationConfiguration AS configuration
    ON configuration.CompetitionId = eligible.CompetitionId
INNER JOIN dbo.EliminationSetRound AS presetRound
    ON presetRound.EliminationSetVariantId = configuration.SourceEliminationSetVariantId;
");
        }

        public override void Down()
        {
            throw new System.NotSupportedException(
                "The official schedule data update cannot be reversed without overwriting reviewed competition configurations.");
        }

        private static System.Collections.Generic.IEnumerable<TargetRow> OfficialTargets()
        {
            foreach (var eliminationSet in new[] { "SENIOR", "JUNIOR_NEO" })
            {
                var matrix = eliminationSet == "SENIOR" ? SeniorTargets : JuniorTargets;
                var totalLaps = eliminationSet == "SENIOR" ? 16 : 12;

                for (var startingCount = 9; startingCount <= 24; startingCount++)
                {
                    var column = (startingCount - 9) / 2;
                    for (var row = 0; row < matrix.Length; row++)
                    {
                        // Senior fields of 9 to 12 skaters keep everyone after the first elimination lap.
                        var targetAfter = eliminationSet == "SENIOR" && row == 0 && column < 2
                            ? startingCount
                            : matrix[row][column];
                        yield return new TargetRow(
                            eliminationSet, startingCount, totalLaps, (row + 1) * 2, targetAfter);
                    }
                }
            }
        }

        private sealed class TargetRow
        {
            public TargetRow(string code, int startingCount, int totalLaps,
                int eliminationLap, int targetAfter)
            {
                Code = code;
                StartingCount = startingCount;
                TotalLaps = totalLaps;
                EliminationLap = eliminationLap;
                TargetAfter = targetAfter;
            }

            public string Code { get; }
            public int StartingCount { get; }
            public int TotalLaps { get; }
            public int EliminationLap { get; }
            public int TargetAfter { get; }
        }
    }
}
