/*
 * Records the weather and ice readings taken at one moment of a competition and maps them to the
 * database through Entity Framework. The occasion is stored only as the string in OccasionDbValue,
 * which the Occasion setter writes and ParseOccasion reads back. Wind direction is never stored;
 * it is derived from WindDegrees in both directions. The nested Configuration sets column
 * precision, leaves the derived properties unmapped and allows one row per competition and
 * timestamp.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.ModelConfiguration;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Resources.I18N;

namespace FenraTor.DAL.Entities
{
  public class Condition : TimeStampedEntity
  {
    /// <summary>
    /// Shared by the display properties, which build keys from the enum type name and member name,
    /// for example Occasions_IceRepair.
    /// </summary>
    private static readonly System.Resources.ResourceManager ResourceManager = new System.Resources.ResourceManager(typeof(Strings));

    public int ConditionId { get; set; }
    public int CompetitionId { get; set; }
    /// <summary>
    /// Has no public setter, so other code changes it through the Occasion property.
    /// </summary>
    public string OccasionDbValue { get; private set; }
    public DateTime TimeStamp { get; set; }
    public decimal? AirTemperature { get; set; }
    public decimal? IceTemperature { get; set; }
    public decimal? Humidity { get; set; }
    public decimal? WindSpeed { get; set; }
    public int? WindDegrees { get; set; }

    public virtual Competition Competition { get; set; }

    public Occasions Occasion
    {
      get
      {
        // ParseOccasion throws on a null column, which a new entity has until Occasion is set, and
        // on unknown text. Both cases read as Start, so a missing value looks the same as a real
        // start.
        try
        {
          return ParseOccasion(OccasionDbValue);
        }
        catch (Exception e) when (e is ArgumentNullException || e is ArgumentOutOfRangeException)
        {
          return Occasions.Start;
        }
      }
      set
      {
        OccasionDbValue=DbEnum.GetDbValue(value);
      }
    }

    /// <summary>
    /// Case-insensitive, so "REPAIR" gives IceRepair. The two exception types thrown here are
    /// exactly the ones the Occasion getter catches.
    /// </summary>
    public Occasions ParseOccasion(string value)
    {
      if (value == null)
      {
        throw new ArgumentNullException(nameof(value));
      }

      switch (value.ToLowerInvariant())
      {
        case "start": return Occasions.Start;
        case "repair": return Occasions.IceRepair;
        case "cleaning": return Occasions.IceCleaning;
        case "interval": return Occasions.Interval;
        case "end": return Occasions.End;
        default: throw new ArgumentOutOfRangeException(nameof(value));
      }
    }

    public string OccasionDisplayValue => ResourceManager.GetString($"{Occasion.GetType().Name}_{Occasion}");

    public WindDirections WindDirection
    {
      get
      {
        // Arms are tried in order and neighbouring ranges share end points, so a boundary goes to
        // the earlier arm: 12 is N and 34 is NNE. Values of 348 and above, even past 360, are N.
        // Null and negative degrees fall through to NULL.
        return WindDegrees switch
        {
          >= 348 or (>= 0 and <= 12) => WindDirections.N,
          >= 12 and <= 34 => WindDirections.NNE,
          >= 34 and <= 56 => WindDirections.NE,
          >= 56 and <= 78 => WindDirections.ENE,
          >= 78 and <= 102 => WindDirections.E,
          >= 102 and <= 124 => WindDirections.ESE,
          >= 124 and <= 146 => WindDirections.SE,
          >= 146 and <= 168 => WindDirections.SSE,
          >= 168 and <= 192 => WindDirections.S,
          >= 192 and <= 214 => WindDirections.SSW,
          >= 214 and <= 236 => WindDirections.SW,
          >= 236 and <= 258 => WindDirections.WSW,
          >= 258 and <= 282 => WindDirections.W,
          >= 282 and <= 304 => WindDirections.WNW,
          >= 304 and <= 326 => WindDirections.NW,
          >= 326 and <= 348 => WindDirections.NNW,
          _ => WindDirections.NULL
        };
      }
      set
      {
        // Stores each sector's centre as whole degrees, for example NNE as 23, near 22.5. Every
        // stored value reads back as the same direction.
        switch (value)
        {
          case WindDirections.N:
            WindDegrees = 0;
            break;
          case WindDirections.NNE:
            WindDegrees = 23;
            break;
          case WindDirections.NE:
            WindDegrees = 45;
            break;
          case WindDirections.ENE:
            WindDegrees = 68;
            break;
          case WindDirections.E:
            WindDegrees = 90;
            break;
          case WindDirections.ESE:
            WindDegrees = 113;
            break;
          case WindDirections.SE:
            WindDegrees = 135;
            break;
          case WindDirections.SSE:
            WindDegrees = 158;
            break;
          case WindDirections.S:
            WindDegrees = 180;
            break;
          case WindDirections.SSW:
            WindDegrees = 203;
            break;
          case WindDirections.SW:
            WindDegrees = 225;
            break;
          case WindDirections.WSW:
            WindDegrees = 248;
            break;
          case WindDirections.W:
            WindDegrees = 270;
            break;
          case WindDirections.WNW:
            WindDegrees = 293;
            break;
          case WindDirections.NW:
            WindDegrees = 315;
            break;
          case WindDirections.NNW:
            WindDegrees = 338;
            break;
          case WindDirections.NULL:
            WindDegrees = null;
            break;
          default:
            // Reached only by integers cast to WindDirections that no case names.
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    public string WindDirectionDisplayValue => ResourceManager.GetString($"{WindDirection.GetType().Name}_{WindDirection}");

    public override string ToString() => $"{TimeStamp.ToShortTimeString()} : {Occasion}";

    internal class Configuration : EntityTypeConfiguration<Condition>
    {
      public Configuration()
      {
        // Precision 3 with scale 1 holds magnitudes up to 99.9, such as -12.5. Humidity and wind
        // speed get 4,1, up to 999.9.
        Property(x => x.AirTemperature).HasPrecision(3,1);
        Property(x => x.IceTemperature).HasPrecision(3,1);
        Property(x => x.Humidity).HasPrecision(4,1);
        Property(x => x.WindSpeed).HasPrecision(4, 1);
        Property(x => x.OccasionDbValue).HasColumnName("Occasion").HasMaxLength(12);
        // Both derived properties stay unmapped because their data already lives in WindDegrees
        // and OccasionDbValue.
        Ignore(x => x.WindDirection);
        Ignore(x => x.Occasion);

        // Each condition needs a competition, and deleting the competition deletes its conditions.
        HasRequired(x => x.Competition)
          .WithMany(x => x.Conditions)
          .HasForeignKey(x => x.CompetitionId)
          .WillCascadeOnDelete();
        
        // One index name with orders 1 and 2 forms a single unique index over CompetitionId then
        // TimeStamp. A second condition with the same timestamp in the same competition is
        // rejected by the database.
        Property(x => x.CompetitionId)
          .HasColumnAnnotation(
            IndexAnnotation.AnnotationName,
            new IndexAnnotation(
              new IndexAttribute("IX_CompetitionId_TimeStamp", 1) { IsUnique = true }));

        Property(x => x.TimeStamp)
          .HasColumnAnnotation(
            IndexAnnotation.AnnotationName,
            new IndexAnnotation(
              new IndexAttribute("IX_CompetitionId_TimeStamp", 2) { IsUnique = true }));
        
      }
    }
  }
}
