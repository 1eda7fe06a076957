/*
 * Defines the initial database schema as an Entity Framework code-first migration. Up builds
 * thirty-three tables for athletes, competitions, skating skills, Elo recalculations and referee
 * statistics, plus thirteen foreign keys, each with an index on its column. Down removes the same
 * objects in the opposite direction: foreign keys first, then indexes, then tables. Neither method
 * touches the database itself. EF records each call as an operation and the provider turns the
 * list into SQL when the migration is applied or reverted. The other partial declaration of
 * Initialize marks the class as IMigrationMetadata.
 */
namespace FenraTor.DAL.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    
    public sealed partial class Initialize : DbMigration {
        /// <summary>
        /// Runs when the migration is applied. Columns default to nullable unless nullable: false
        /// is given, so c.Int() yields an optional column and c.Int(nullable: false) a required
        /// one. identity: true makes the database assign the key, so inserts leave Id unset. Every
        /// table here except Judges is keyed on such an identity Id.
        /// </summary>
        public override void Up() {
            // Athletes holds no foreign key, so AthleteId and CompetitionResult_Id are plain
            // integers the database does not check against any table. decimal(6,2) columns hold at
            // most 9999.99 with two places kept, and a value of 10000 makes the save fail.
            // decimal(12,3) columns go up to 999999999.999. AthleteName is optional, but
            // AthleteClub and Status are required and capped at 128 characters.
            CreateTable(
                "dbo.Athletes",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    AthleteId = c.Int(nullable: false),
                    Group = c.Int(nullable: false),
                    CompetitionResult_Id = c.Int(),
                    RefereeHighestELO_JumpsAverageMark = c.Decimal(nullable: false, precision: 6, scale: 2),
                    RefereeHighestELO_SpinsAverageMark = c.Decimal(nullable: false, precision: 6, scale: 2),
                    RefereeHighestELO_StepSequencesAverageMark = c.Decimal(nullable: false, precision: 6, scale: 2),
                    RefereeHighestELO_LiftsAverageMark = c.Decimal(nullable: false, precision: 6, scale: 2),
                    RefereeLowestELO_JumpsAverageMark = c.Decimal(nullable: false, precision: 12, scale: 3),
                    RefereeLowestELO_SpinsAverageMark = c.Decimal(nullable: false, precision: 12, scale: 3),
                    RefereeLowestELO_StepSequencesAverageMark = c.Decimal(nullable: false, precision: 12, scale: 3),
                    RefereeLowestELO_LiftsAverageMark = c.Decimal(nullable: false, precision: 12, scale: 3),
                    RefereeHighestELO_AverageMark = c.Decimal(nullable: false, precision: 12, scale: 3),
                    RefereeHighestELO_Placement = c.Decimal(nullable: false, precision: 12, scale: 3),
                    RefereeLowestELO_Placement = c.Int(nullable: false),
                    RefereeLowestELO_AverageMark = c.Int(nullable: false),
                    Created = c.Int(nullable: false),
                    CreatedBy = c.DateTime(nullable: false),
                    Modified = c.DateTime(nullable: false),
                    LastModifiedBy = c.DateTime(nullable: false),
                    Version = c.Int(nullable: false),
                    AthleteName = c.String(maxLength: 254),
                    AthleteClub = c.String(nullable: false, maxLength: 128),
                    Status = c.String(nullable: false, maxLength: 128),
                    TotalElement = c.Int(nullable: false),
                    TotalPresentation = c.Int(nullable: false),
                    ElementImportance = c.Int(nullable: false),
                    PresentationImportance = c.Int(nullable: false),
                    SkatingLevel = c.String(maxLength: 128),
                    Age = c.Int(nullable: false),
                    TotalScore = c.Decimal(nullable: false, precision: 12, scale: 3),
                    MentalResilience = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // CompetitionResults is the principal side of the required foreign key from
            // CompetitionCategories, declared further down. A result row therefore cannot be
            // deleted while categories still point at it. The mark columns mix decimal(6,2) with
            // required strings of up to 128 characters, and the remaining columns are required
            // date-times, so inserts must supply them all.
            CreateTable(
                "dbo.CompetitionResults",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Name = c.String(maxLength: 254),
                    JumpsAverageMark = c.Decimal(nullable: false, precision: 6, scale: 2),
                    SpinsAverageMark = c.Decimal(nullable: false, precision: 6, scale: 2),
                    StepSequencesAverageMark = c.String(nullable: false, maxLength: 128),
                    LiftsAverageMark = c.String(nullable: false, maxLength: 128),
                    AverageTSS = c.DateTime(nullable: false),
                    TotalScore = c.DateTime(nullable: false),
                    Placement = c.DateTime(nullable: false),
                    Version = c.DateTime(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // A String with unicode: false and no maxLength becomes an unbounded varchar column on
            // SQL Server, so TestCode and Result have no length limit but store only non-Unicode
            // characters. Name, capped at 254, and Description are nvarchar and optional. Date is
            // a required string of up to 128 characters.
            CreateTable(
                "dbo.PhysicalTests",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Name = c.String(maxLength: 254),
                    TestCode = c.String(unicode: false),
                    Result = c.String(unicode: false),
                    Score = c.Int(nullable: false),
                    Date = c.String(nullable: false, maxLength: 128),
                    Description = c.String(maxLength: 128),
                    Created = c.DateTime(nullable: false),
                    CreatedBy = c.DateTime(nullable: false),
                    Modified = c.DateTime(nullable: false),
                    LastModifiedBy = c.DateTime(nullable: false),
                    Version = c.Int(nullable: false),
                    AthleteId = c.Int(nullable: false),
                    TestDate = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // The maxLength values here are enforced by the column type. AverageGOE accepts at
            // most 2 characters and AverageTechnicalScore at most 3, so a 4-character value fails
            // on save. CompetitionResult_Id is the only optional integer. The GOE and age
            // coefficients are decimal(6,2), so 1.255 keeps just two decimal places and 10000 does
            // not fit.
            CreateTable(
                "dbo.SkatingSkills",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Name = c.String(maxLength: 254),
                    AverageMark = c.Int(nullable: false),
                    AverageGOE = c.String(nullable: false, maxLength: 2),
                    AverageTechnicalScore = c.String(nullable: false, maxLength: 3),
                    ElementsCode = c.String(nullable: false, maxLength: 128),
                    RefereeELO = c.String(maxLength: 128),
                    RefereeAverageMark = c.Int(nullable: false),
                    Placement = c.Int(nullable: false),
                    Created = c.DateTime(nullable: false),
                    CreatedBy = c.DateTime(nullable: false),
                    Modified = c.DateTime(nullable: false),
                    LastModifiedBy = c.DateTime(nullable: false),
                    Version = c.Int(nullable: false),
                    AthleteId = c.Int(nullable: false),
                    CompetitionResult_Id = c.Int(),
                    SkillType = c.Int(nullable: false),
                    CompetitionTypeCoefficient = c.String(nullable: false, maxLength: 128),
                    ImportanceCoefficient = c.Int(nullable: false),
                    GOECoefficient = c.Decimal(nullable: false, precision: 6, scale: 2),
                    AgeCoefficient = c.Decimal(nullable: false, precision: 6, scale: 2),
                    Score = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // SkatingSkillTestResults declares no foreign key, so AthleteId is not checked against
            // Athletes. Name is required and capped at 128 characters, while Description and
            // RefereeELO may be null.
            CreateTable(
                "dbo.SkatingSkillTestResults",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Category = c.Int(nullable: false),
                    Description = c.String(maxLength: 128),
                    Name = c.String(nullable: false, maxLength: 128),
                    RefereeELO = c.String(maxLength: 128),
                    Score = c.Int(nullable: false),
                    Created = c.DateTime(nullable: false),
                    CreatedBy = c.DateTime(nullable: false),
                    Modified = c.DateTime(nullable: false),
                    LastModifiedBy = c.DateTime(nullable: false),
                    Version = c.DateTime(nullable: false),
                    AthleteId = c.DateTime(nullable: false),
                    IsPassed = c.DateTime(nullable: false),
                    RefereeAverageMark = c.Int(nullable: false),
                    Placement = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // Score is a string of at most one character and ImportanceCoefficient one of at most
            // three. The Lifts columns are decimals: LiftsAverageMark is (6,2), while LiftsCode,
            // LiftDifficultyCoefficient and AgeCoefficient are (12,3).
            CreateTable(
                "dbo.SpecialSkatingSkills",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Modified = c.Int(nullable: false),
                    LastModifiedBy = c.Int(nullable: false),
                    Version = c.Int(nullable: false),
                    AthleteId = c.Int(nullable: false),
                    LiftsAverageMark = c.Decimal(nullable: false, precision: 6, scale: 2),
                    LiftsCode = c.Decimal(nullable: false, precision: 12, scale: 3),
                    LiftDifficultyCoefficient = c.Decimal(nullable: false, precision: 12, scale: 3),
                    ImportanceCoefficient = c.String(nullable: false, maxLength: 3),
                    GOECoefficient = c.String(nullable: false, maxLength: 128),
                    AgeCoefficient = c.Decimal(nullable: false, precision: 12, scale: 3),
                    Score = c.String(maxLength: 1),
                    CreatedBy = c.Int(nullable: false),
                    Created = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // TeamMembers has no unique constraint, so the same TeamMemberId may appear in several
            // rows, each with its own identity Id.
            CreateTable(
                "dbo.TeamMembers",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    TeamMemberId = c.Int(nullable: false),
                    MemberPosition = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // TeamResults requires a Name of up to 254 characters. TeamId is an unchecked integer.
            CreateTable(
                "dbo.TeamResults",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    TeamId = c.Int(nullable: false),
                    Placement = c.Int(nullable: false),
                    Name = c.String(nullable: false, maxLength: 254),
                })
                .PrimaryKey(t => t.Id);
            
            // AthleteId is required and CoachId optional. Neither is a foreign key, so a training
            // row can name an athlete or coach id that exists in no table.
            CreateTable(
                "dbo.Trainings",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    TotalMark = c.Decimal(nullable: false, precision: 6, scale: 2),
                    AthleteId = c.Int(nullable: false),
                    CoachId = c.Int(),
                })
                .PrimaryKey(t => t.Id);
            
            // The Discriminator column is what EF's table-per-hierarchy mapping uses to record
            // which entity type each row holds. Several related types can therefore share this
            // table. Placement, PreviousPlacement, EloBefore and EloAfter are nullable, so a row
            // can exist before a recalculation has produced values. Gender is nchar(1) and
            // Category holds up to 8 characters.
            CreateTable(
                "dbo.AthleteEloRecalculations",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    AthleteId = c.Int(nullable: false),
                    CompetitionId = c.Int(nullable: false),
                    Version = c.Int(nullable: false),
                    Placement = c.Int(),
                    EloBefore = c.Decimal(precision: 12, scale: 3),
                    EloAfter = c.Decimal(precision: 12, scale: 3),
                    PreviousPlacement = c.Int(),
                    StartDate = c.DateTime(nullable: false),
                    EndDate = c.DateTime(nullable: false),
                    Gender = c.String(maxLength: 1, fixedLength: true),
                    Category = c.String(maxLength: 8),
                    Discriminator = c.String(nullable: false, maxLength: 128),
                })
                .PrimaryKey(t => t.Id);
            
            // AthleteEloRecalculation_Id is required and indexed, and its foreign key is created
            // without cascade delete. Each item result must point at an existing recalculation
            // row, and a recalculation cannot be deleted while item results still reference it.
            CreateTable(
                "dbo.AthleteEloRecalculationElo_ItemResults",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    ActualMark = c.Int(nullable: false),
                    ExpectedMark = c.Int(nullable: false),
                    AthleteEloRecalculation_Id = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.AthleteEloRecalculations", t => t.AthleteEloRecalculation_Id)
                .Index(t => t.AthleteEloRecalculation_Id);
            
            // Gender and Country are fixed-length nchar columns of 1 and 3 characters. SQL Server
            // pads shorter values with spaces, so a stored two-letter country comes back as three
            // characters with a trailing space.
            CreateTable(
                "dbo.AthleteHistories",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Name = c.String(nullable: false, maxLength: 64),
                    Gender = c.String(nullable: false, maxLength: 1, fixedLength: true),
                    Country = c.String(nullable: false, maxLength: 3, fixedLength: true),
                })
                .PrimaryKey(t => t.Id);
            
            // The Discriminator column again marks this as a table-per-hierarchy table. storeType
            // "date" keeps only the calendar day of Date and drops the time. SkatingLevel is a
            // required nchar(2), padded like the fixed-length columns above. AwardId is optional,
            // but when it is set it must name an existing Awards row, and without cascade delete
            // an award in use cannot be removed.
            CreateTable(
                "dbo.CompetitionAthletes",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    SkatingLevel = c.String(nullable: false, maxLength: 2, fixedLength: true),
                    TotalScore = c.Decimal(nullable: false, precision: 12, scale: 3),
                    Remarks = c.String(maxLength: 128),
                    Date = c.DateTime(nullable: false, storeType: "date"),
                    CompetitionAthleteId = c.Int(nullable: false),
                    Placement = c.Int(nullable: false),
                    AwardId = c.Int(),
                    SegmentId = c.Int(),
                    Discriminator = c.String(nullable: false, maxLength: 128),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Awards", t => t.AwardId)
                .Index(t => t.AwardId);
            
            // Awards is created after CompetitionAthletes even though CompetitionAthletes
            // references it. Name has no maxLength, so it becomes an unbounded nvarchar column,
            // and Placement is optional.
            CreateTable(
                "dbo.Awards",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Name = c.String(),
                    Placement = c.Int(),
                    CompetitionId = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // CompetitionResult_Id is required, so every category row needs an existing
            // CompetitionResults row, and the index serves lookups of categories by result.
            // Coefficient is decimal(6,2) and Score is decimal(12,3).
            CreateTable(
                "dbo.CompetitionCategories",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    CompetitionId = c.Int(nullable: false),
                    Coefficient = c.Decimal(nullable: false, precision: 6, scale: 2),
                    Score = c.Decimal(nullable: false, precision: 12, scale: 3),
                    CompetitionResult_Id = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.CompetitionResults", t => t.CompetitionResult_Id)
                .Index(t => t.CompetitionResult_Id);
            
            // IsFinal maps to a required bit column. Placement is the only optional value, and
            // Country is a fixed nchar(3).
            CreateTable(
                "dbo.CompetitionSummaries",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Category = c.String(nullable: false, maxLength: 128),
                    Name = c.String(nullable: false, maxLength: 64),
                    IsFinal = c.Boolean(nullable: false),
                    Placement = c.Int(),
                    Country = c.String(nullable: false, maxLength: 3, fixedLength: true),
                    Created = c.DateTime(nullable: false),
                    Modified = c.DateTime(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // StartDate and EndDate are optional date-only columns, so a competition can be stored
            // before its dates are known. Name, City, Gender and Country are required, and Code is
            // optional with a cap of 20 characters.
            CreateTable(
                "dbo.Competitions",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Code = c.String(maxLength: 20),
                    Name = c.String(nullable: false, maxLength: 64),
                    City = c.String(nullable: false, maxLength: 64),
                    Gender = c.String(nullable: false, maxLength: 1, fixedLength: true),
                    StartDate = c.DateTime(storeType: "date"),
                    EndDate = c.DateTime(storeType: "date"),
                    Country = c.String(nullable: false, maxLength: 3, fixedLength: true),
                    Created = c.DateTime(nullable: false),
                    Modified = c.DateTime(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // CompetitionSegmentResults holds only its key and a required Category of up to 128
            // characters.
            CreateTable(
                "dbo.CompetitionSegmentResults",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Category = c.String(nullable: false, maxLength: 128),
                })
                .PrimaryKey(t => t.Id);
            
            // SegmentId is a separate required integer from the identity Id. No unique constraint
            // or foreign key applies to it.
            CreateTable(
                "dbo.Segments",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    SegmentId = c.Int(nullable: false),
                    Category = c.String(nullable: false, maxLength: 128),
                })
                .PrimaryKey(t => t.Id);
            
            // HighlyQualifiedReferees is the principal table for Judges.RefereeHighestELO_Id. Its
            // long underscore-joined column names store values inline in one row rather than in
            // related tables. All of these columns are required, so an insert must supply each of
            // them.
            CreateTable(
                "dbo.HighlyQualifiedReferees",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Placement = c.Int(nullable: false),
                    Created = c.Int(nullable: false),
                    Modified = c.Int(nullable: false),
                    Version = c.Int(nullable: false),
                    RefereeHighestELO_ItemResult_JumpsCount = c.Int(nullable: false),
                    RefereeHighestELO_ItemResult_SpinsCount = c.Int(nullable: false),
                    RefereeHighestELO_ItemResult_StepSequencesCount = c.Int(nullable: false),
                    RefereeHighestELO_ItemResult_LiftsCount = c.Int(nullable: false),
                    KPIsRefereeHighestELOs_KPI_RefereeHighestELO_Mark = c.DateTime(nullable: false),
                    KPIsRefereeHighestELOs_KPI_RefereeHighestELO_Latitude = c.DateTime(nullable: false),
                    KPIsRefereeHighestELOs_KPI_RefereeHighestELO_Ratio = c.DateTime(nullable: false),
                    KPIsRefereeHighestELOs_KPI_RefereeHighestELO_CountrySweep = c.DateTime(nullable: false),
                    KPIsRefereeHighestELOs_KPI_RefereeHighestELO_Sanity = c.DateTime(nullable: false),
                    KPIsRefereeHighestELOs_KPI_RefereeHighestELO_ELO = c.DateTime(nullable: false),
                    KPIsRefereeHighestELOs_KPI_RefereeHighestELO_CountryDensity = c.DateTime(nullable: false),
                    KPIsRefereeHighestELOs_KPI_RefereeHighestELO_VoteWeight = c.DateTime(nullable: false),
                    SuspicionsSkating_Judges_RefereeHighestELO_TotalMusic = c.DateTime(nullable: false),
                    SuspicionsSkating_Judges_RefereeHighestELO_GOEDispersion = c.DateTime(nullable: false),
                    SuspicionsSkating_Judges_RefereeHighestELO_Ratio = c.DateTime(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // KPIsRefereeHighestELOs is the principal table for the four Item_Results* tables
            // below. Every KPI column except Mark is a nullable int, so a KPI row can exist with
            // those values unset.
            CreateTable(
                "dbo.KPIsRefereeHighestELOs",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Item_ResultId = c.Int(nullable: false),
                    Mark = c.DateTime(nullable: false),
                    Latitude = c.Int(),
                    Ratio = c.Int(),
                    CountrySweep = c.Int(),
                    Sanity = c.Int(),
                    ELO = c.Int(),
                    CountryDensity = c.Int(),
                    VoteWeight = c.Int(),
                })
                .PrimaryKey(t => t.Id);
            
            // KPI_RefereeHighestELO_Id is optional, so a jumps row may have no KPI parent. When it
            // is set, the value must match an existing KPIsRefereeHighestELOs row. Judges is a
            // required string of up to 128 characters.
            CreateTable(
                "dbo.Item_ResultsJumps",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    MarkCount = c.Int(nullable: false),
                    Judges = c.String(nullable: false, maxLength: 128),
                    KPI_RefereeHighestELO_Id = c.Int(),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.KPIsRefereeHighestELOs", t => t.KPI_RefereeHighestELO_Id)
                .Index(t => t.KPI_RefereeHighestELO_Id);
            
            // Has the same shape and constraint as Item_ResultsJumps, for lifts.
            CreateTable(
                "dbo.Item_ResultsLifts",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    MarkCount = c.Int(nullable: false),
                    Judges = c.String(nullable: false, maxLength: 128),
                    KPI_RefereeHighestELO_Id = c.Int(),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.KPIsRefereeHighestELOs", t => t.KPI_RefereeHighestELO_Id)
                .Index(t => t.KPI_RefereeHighestELO_Id);
            
            // Has the same shape and constraint as Item_ResultsJumps, for spins.
            CreateTable(
                "dbo.Item_ResultsSpins",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    MarkCount = c.Int(nullable: false),
                    Judges = c.String(nullable: false, maxLength: 128),
                    KPI_RefereeHighestELO_Id = c.Int(),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.KPIsRefereeHighestELOs", t => t.KPI_RefereeHighestELO_Id)
                .Index(t => t.KPI_RefereeHighestELO_Id);
            
            // Has the same shape and constraint as Item_ResultsJumps, for step sequences.
            CreateTable(
                "dbo.Item_ResultsStepSequences",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    MarkCount = c.Int(nullable: false),
                    Judges = c.String(nullable: false, maxLength: 128),
                    KPI_RefereeHighestELO_Id = c.Int(),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.KPIsRefereeHighestELOs", t => t.KPI_RefereeHighestELO_Id)
                .Index(t => t.KPI_RefereeHighestELO_Id);
            
            // Judges is keyed on Name, not an identity column. Inserts must supply a unique name
            // of up to 128 characters, and a second judge with the same name is rejected. A judge
            // can point at one highly qualified referee row, one lowly qualified referee row, both
            // or neither, since both columns are optional. Each foreign key column has its own
            // index.
            CreateTable(
                "dbo.Judges",
                c => new {
                    Name = c.String(nullable: false, maxLength: 128),
                    Country = c.String(nullable: false, maxLength: 128),
                    Latitude = c.Int(),
                    RefereeHighestELO_Id = c.Int(),
                    RefereeLowestELO_Id = c.Int(),
                })
                .PrimaryKey(t => t.Name)
                .ForeignKey("dbo.HighlyQualifiedReferees", t => t.RefereeHighestELO_Id)
                .ForeignKey("dbo.LowlyQualifiedReferees", t => t.RefereeLowestELO_Id)
                .Index(t => t.RefereeHighestELO_Id)
                .Index(t => t.RefereeLowestELO_Id);
            
            // LowlyQualifiedReferees mirrors HighlyQualifiedReferees and is the principal table
            // for Judges.RefereeLowestELO_Id. Its first count column carries an extra "Id" in its
            // name, so code mapping these columns must use the names exactly as written here.
            CreateTable(
                "dbo.LowlyQualifiedReferees",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Placement = c.Int(nullable: false),
                    Created = c.Int(nullable: false),
                    Modified = c.Int(nullable: false),
                    Version = c.Int(nullable: false),
                    RefereeLowestELO_ItemResult_IdJumpsCount = c.Int(nullable: false),
                    RefereeLowestELO_ItemResult_SpinsCount = c.Int(nullable: false),
                    RefereeLowestELO_ItemResult_StepSequencesCount = c.Int(nullable: false),
                    RefereeLowestELO_ItemResult_LiftsCount = c.Int(nullable: false),
                    KPIsRefereeLowestELOs_KPI_RefereeLowestELO_Mark = c.DateTime(nullable: false),
                    KPIsRefereeLowestELOs_KPI_RefereeLowestELO_Latitude = c.DateTime(nullable: false),
                    KPIsRefereeLowestELOs_KPI_RefereeLowestELO_Ratio = c.DateTime(nullable: false),
                    KPIsRefereeLowestELOs_KPI_RefereeLowestELO_CountrySweep = c.DateTime(nullable: false),
                    KPIsRefereeLowestELOs_KPI_RefereeLowestELO_Sanity = c.DateTime(nullable: false),
                    KPIsRefereeLowestELOs_KPI_RefereeLowestELO_ELO = c.DateTime(nullable: false),
                    KPIsRefereeLowestELOs_KPI_RefereeLowestELO_CountryDensity = c.DateTime(nullable: false),
                    KPIsRefereeLowestELOs_KPI_RefereeLowestELO_VoteWeight = c.DateTime(nullable: false),
                    SuspicionsSkating_Judges_RefereeLowestELO_TotalMusic = c.DateTime(nullable: false),
                    SuspicionsSkating_Judges_RefereeLowestELO_GOEDispersion = c.DateTime(nullable: false),
                    SuspicionsSkating_Judges_RefereeLowestELO_Ratio = c.DateTime(nullable: false),
                })
                .PrimaryKey(t => t.Id);
            
            // KPIsRefereeLowestELOs mirrors the highest-ELO KPI table and is the principal table
            // for the four Item_Result* tables below. Those names lack the "s" after Item_Result,
            // which is the only thing telling them apart from the Item_Results* tables.
            CreateTable(
                "dbo.KPIsRefereeLowestELOs",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Item_ResultId = c.Int(nullable: false),
                    Mark = c.DateTime(nullable: false),
                    Latitude = c.Int(),
                    Ratio = c.Int(),
                    CountrySweep = c.Int(),
                    Sanity = c.Int(),
                    ELO = c.Int(),
                    CountryDensity = c.Int(),
                    VoteWeight = c.Int(),
                })
                .PrimaryKey(t => t.Id);
            
            // KPI_RefereeLowestELO_Id is optional and indexed. When it is set, it must match a
            // KPIsRefereeLowestELOs row.
            CreateTable(
                "dbo.Item_ResultJumps",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    MarkCount = c.Int(nullable: false),
                    Judges = c.String(nullable: false, maxLength: 128),
                    KPI_RefereeLowestELO_Id = c.Int(),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.KPIsRefereeLowestELOs", t => t.KPI_RefereeLowestELO_Id)
                .Index(t => t.KPI_RefereeLowestELO_Id);
            
            // Has the same shape as Item_ResultJumps, for lifts.
            CreateTable(
                "dbo.Item_ResultLifts",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    MarkCount = c.Int(nullable: false),
                    Judges = c.String(nullable: false, maxLength: 128),
                    KPI_RefereeLowestELO_Id = c.Int(),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.KPIsRefereeLowestELOs", t => t.KPI_RefereeLowestELO_Id)
                .Index(t => t.KPI_RefereeLowestELO_Id);
            
            // Has the same shape as Item_ResultJumps, for spins.
            CreateTable(
                "dbo.Item_ResultSpins",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    MarkCount = c.Int(nullable: false),
                    Judges = c.String(nullable: false, maxLength: 128),
                    KPI_RefereeLowestELO_Id = c.Int(),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.KPIsRefereeLowestELOs", t => t.KPI_RefereeLowestELO_Id)
                .Index(t => t.KPI_RefereeLowestELO_Id);
            
            // Has the same shape as Item_ResultJumps, for step sequences.
            CreateTable(
                "dbo.Item_ResultStepSequences",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    MarkCount = c.Int(nullable: false),
                    Judges = c.String(nullable: false, maxLength: 128),
                    KPI_RefereeLowestELO_Id = c.Int(),
                })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.KPIsRefereeLowestELOs", t => t.KPI_RefereeLowestELO_Id)
                .Index(t => t.KPI_RefereeLowestELO_Id);
            
            // SuspicionsSkating_Judges has no foreign keys, and every column apart from Id is
            // required.
            CreateTable(
                "dbo.SuspicionsSkating_Judges",
                c => new {
                    Id = c.Int(nullable: false, identity: true),
                    Suspicion_TotalMusic = c.DateTime(nullable: false),
                    Suspicion_GOEDispersion = c.DateTime(nullable: false),
                    Suspicion_Ratio = c.DateTime(nullable: false),
                    CompetitionResultFulls_FullResults_Counts = c.DateTime(nullable: false),
                    CompetitionResultFulls_FullResults_Countries = c.DateTime(nullable: false),
                    JudgeReports_TSS = c.Int(nullable: false),
                    JudgeReports_Avg = c.Int(nullable: false),
                })
                .PrimaryKey(t => t.Id);

        }
        
        /// <summary>
        /// Runs when the migration is reverted and removes everything Up created. The order
        /// matters: SQL Server refuses to drop a table that another table's foreign key still
        /// references, so constraints go first.
        /// </summary>
        public override void Down() {
            // All thirteen foreign keys from Up are dropped here. EF rebuilds each constraint name
            // from the dependent table, dependent column and principal table, so these three
            // values must match the ForeignKey calls in Up exactly.
            DropForeignKey("dbo.Judges", "RefereeLowestELO_Id", "dbo.LowlyQualifiedReferees");
            DropForeignKey("dbo.Item_ResultStepSequences", "KPI_RefereeLowestELO_Id", "dbo.KPIsRefereeLowestELOs");
            DropForeignKey("dbo.Item_ResultSpins", "KPI_RefereeLowestELO_Id", "dbo.KPIsRefereeLowestELOs");
            DropForeignKey("dbo.Item_ResultLifts", "KPI_RefereeLowestELO_Id", "dbo.KPIsRefereeLowestELOs");
            DropForeignKey("dbo.Item_ResultJumps", "KPI_RefereeLowestELO_Id", "dbo.KPIsRefereeLowestELOs");
            DropForeignKey("dbo.Judges", "RefereeHighestELO_Id", "dbo.HighlyQualifiedReferees");
            DropForeignKey("dbo.Item_ResultsStepSequences", "KPI_RefereeHighestELO_Id", "dbo.KPIsRefereeHighestELOs");
            DropForeignKey("dbo.Item_ResultsSpins", "KPI_RefereeHighestELO_Id", "dbo.KPIsRefereeHighestELOs");
            DropForeignKey("dbo.Item_ResultsLifts", "KPI_RefereeHighestELO_Id", "dbo.KPIsRefereeHighestELOs");
            DropForeignKey("dbo.Item_ResultsJumps", "KPI_RefereeHighestELO_Id", "dbo.KPIsRefereeHighestELOs");
            DropForeignKey("dbo.CompetitionCategories", "CompetitionResult_Id", "dbo.CompetitionResults");
            DropForeignKey("dbo.CompetitionAthletes", "AwardId", "dbo.Awards");
            DropForeignKey("dbo.AthleteEloRecalculationElo_ItemResults", "AthleteEloRecalculation_Id", "dbo.AthleteEloRecalculations");
            // Indexes are dropped by table and column list. EF derives each index name from the
            // column names the same way it did when Up created them.
            DropIndex("dbo.Item_ResultStepSequences", new[] { "KPI_RefereeLowestELO_Id" });
            DropIndex("dbo.Item_ResultSpins", new[] { "KPI_RefereeLowestELO_Id" });
            DropIndex("dbo.Item_ResultLifts", new[] { "KPI_RefereeLowestELO_Id" });
            DropIndex("dbo.Item_ResultJumps", new[] { "KPI_RefereeLowestELO_Id" });
            DropIndex("dbo.Item_ResultsStepSequences", new[] { "KPI_RefereeHighestELO_Id" });
            DropIndex("dbo.Item_ResultsSpins", new[] { "KPI_RefereeHighestELO_Id" });
            DropIndex("dbo.Item_ResultsLifts", new[] { "KPI_RefereeHighestELO_Id" });
            DropIndex("dbo.Item_ResultsJumps", new[] { "KPI_RefereeHighestELO_Id" });
            DropIndex("dbo.CompetitionCategories", new[] { "CompetitionResult_Id" });
            DropIndex("dbo.CompetitionAthletes", new[] { "AwardId" });
            DropIndex("dbo.AthleteEloRecalculationElo_ItemResults", new[] { "AthleteEloRecalculation_Id" });
            // With the constraints gone, tables can be dropped in any order. For example,
            // LowlyQualifiedReferees goes before Judges and Awards before CompetitionAthletes,
            // even though Judges and CompetitionAthletes held the references.
            DropTable("dbo.SuspicionsSkating_Judges");
            DropTable("dbo.Item_ResultStepSequences");
            DropTable("dbo.Item_ResultSpins");
            DropTable("dbo.Item_ResultLifts");
            DropTable("dbo.Item_ResultJumps");
            DropTable("dbo.KPIsRefereeLowestELOs");
            DropTable("dbo.LowlyQualifiedReferees");
            DropTable("dbo.Judges");
            DropTable("dbo.Item_ResultsStepSequences");
            DropTable("dbo.Item_ResultsSpins");
            DropTable("dbo.Item_ResultsLifts");
            DropTable("dbo.Item_ResultsJumps");
            DropTable("dbo.KPIsRefereeHighestELOs");
            DropTable("dbo.HighlyQualifiedReferees");
            DropTable("dbo.Segments");
            DropTable("dbo.CompetitionSegmentResults");
            DropTable("dbo.Competitions");
            DropTable("dbo.CompetitionSummaries");
            DropTable("dbo.CompetitionCategories");
            DropTable("dbo.Awards");
            DropTable("dbo.CompetitionAthletes");
            DropTable("dbo.AthleteHistories");
            DropTable("dbo.AthleteEloRecalculationElo_ItemResults");
            DropTable("dbo.AthleteEloRecalculations");
            DropTable("dbo.Trainings");
            DropTable("dbo.TeamResults");
            DropTable("dbo.TeamMembers");
            DropTable("dbo.SpecialSkatingSkills");
            DropTable("dbo.SkatingSkillTestResults");
            DropTable("dbo.SkatingSkills");
            DropTable("dbo.PhysicalTests");
            DropTable("dbo.CompetitionResults");
            // Athletes was the first table created in Up and is the last one dropped. No
            // constraint in this migration references it.
            DropTable("dbo.Athletes");
        }
    }
}
