/*
 * A scheduled competition in an event, with results, transponder assignments, conditions, world
 * cup stages, officials, a distance and an optional elimination configuration. Category and
 * division are stored as one-letter codes in fixed-length columns. They are read and written
 * through enum properties that the mapping ignores. Display properties build resource keys from
 * the enum type name and value and look them up in a shared ResourceManager. Other display
 * properties compose names from the schedule and the distance.
 */
using System.Data.Entity.ModelConfiguration;
using System.Resources;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities;

public class Competition : TimeStampedEntity
{
    static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Resources.I18N.Strings));

    /// <summary>
    /// Going through the Category setter stores the code that DbEnum gives for Men. ScheduleTime
    /// starts at the local current time.
    /// </summary>
    public Competition()
    {
        Category = Categories.Men;
        ScheduleTime = DateTime.Now;
    }

    public int CompetitionId { get; set; }
    public int EventId { get; set; }
    public int ScheduleNumber { get; set; }
    public string Name { get; set; }
    public DateTime ScheduleTime { get; set; }
    public virtual ICollection<Result> Results { get; set; } = new List<Result>();

    public virtual ICollection<TransponderAssignment> AssignedTransponders { get; set; } = new List<TransponderAssignment>();

    /// <summary>
    /// Written only through the Category setter or when Entity Framework loads the row.
    /// </summary>
    public string CategoryDbValue { get; private set; }

    /// <summary>
    ///     This Value will be stored in the database.
    /// </summary>
    /// <value>The division db.</value>
    public string DivisionDbValue { get; private set; }

    public bool IsOfficial { get; set; }
    public int? DistanceNumber { get; set; }
    public virtual ICollection<Condition> Conditions { get; set; } = new List<Condition>();
    public virtual ICollection<WorldCupStage> WorldCupStages { get; set; } = new List<WorldCupStage>();


    public virtual Event Event { get; set; }
    public int? StarterId { get; set; }
    public int? RefereeId { get; set; }

    public virtual Distance Distance { get; set; }
    public virtual Official Starter { get; set; }
    public virtual Official Referee { get; set; }
    public virtual CompetitionEliminationConfiguration EliminationConfiguration { get; set; }

    public Categories Category
    {
        get
        {
            // Matching is case-sensitive, and an unknown code throws. This is unlike Division,
            // which falls back to null.
            return CategoryDbValue switch
            {
                "M" => Categories.Men,
                "F" => Categories.Women,
                "X" => Categories.Mixed,
                _ => throw new InvalidCastException("Invalid [Competition].[Category] value in database"),
            };
        }
        set
        {
            CategoryDbValue = DbEnum.GetDbValue(value);
        }
    }

    public Divisions? Division
    {
        get
        {
            // Any unrecognized code, including a null column, reads as no division.
            return DivisionDbValue switch
            {
                "A" => Divisions.Division_A,
                "B" => Divisions.Division_B,
                "J" => Divisions.Junior,
                "N" => Divisions.NeoSenior,
                _ => null,
            };
        }
        set
        {
            // Clearing Division stores a null column rather than a code.
            DivisionDbValue = value.HasValue ? DbEnum.GetDbValue(value.Value) : null;
        }
    }

    public string DivisionDisplayValue
    {
        get
        {
            if (Division.HasValue)
            {
                // Boxing a nullable that has a value yields the underlying enum type. Division_A
                // therefore looks up the key "Divisions_Division_A".
                return ResourceManager.GetString($"{Division.GetType().Name}_{Division}");
            }

            return "";
        }
    }

    public string NumberDisplayValue
    {
        get
        {
            // Only 1 and 2 have localized text. Null or any other number gives an empty string.
            if (DistanceNumber is 1)
            {
                return ResourceManager.GetString("DistanceNumber_First");
            }

            if (DistanceNumber is 2)
            {
                return ResourceManager.GetString("DistanceNumber_Second");
            }

            return "";
        }
    }

    /// <summary>
    /// For example, Women looks up the key "Categories_Women".
    /// </summary>
    public string CategoryDisplayValue => ResourceManager.GetString($"{Category.GetType().Name}_{Category}");

    public string ExtendedName
    {
        get
        {
            // The "g" format uses the current culture's short date and short time.
            return $"{ScheduleNumber}. - {Name} - {ScheduleTime:g}";
        }
    }

    public string DistanceCategoryDisplay
    {
        get
        {
            // A null Distance makes the switch value null, which falls to the empty-string arm.
            // For IndividualDistance with TotalDistance 500 and Women, the result is "500m"
            // followed by the localized women text. TeamRelay ignores the category.
            return Distance?.DistanceType switch
            {
                DistanceType.IndividualDistance => $"{Distance.TotalDistance}m {CategoryDisplayValue}",
                DistanceType.MassStart => $"Mass Start {CategoryDisplayValue}",
                DistanceType.TeamPursuit => $"Team Pursuit {CategoryDisplayValue}",
                DistanceType.TeamSprint => $"Team Sprint {CategoryDisplayValue}",
                DistanceType.TeamRelay => "Mixed Relay",
                _ => "",
            };
        }
    }

    public override string ToString()
    {
        return Name;
    }

    internal class Configuration : EntityTypeConfiguration<Competition>
    {
        public Configuration()
        {
            Property(c => c.Name)
                .IsRequired();

            Property(c => c.DivisionDbValue)
                .HasColumnName("Division")
                .HasMaxLength(1)
                .IsFixedLength();

            Property(c => c.CategoryDbValue)
                .HasColumnName("Category")
                .IsRequired()
                .HasMaxLength(1)
                .IsFixedLength();

            Property(c => c.DistanceNumber)
                .HasColumnName("DistanceNumber");

            // Only the code columns are mapped. The enum properties are computed from them.
            Ignore(c => c.Division);
            Ignore(c => c.Category);

            // Referee and Starter are optional and have no collection back on Official.
            HasOptional(c => c.Referee).WithMany().HasForeignKey(c => c.RefereeId);
            HasOptional(c => c.Starter).WithMany().HasForeignKey(c => c.StarterId);
        }
    }
}
