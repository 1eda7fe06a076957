using FenraTor.DAL.Abstract;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

/// <summary>
/// Data representing a skater's lap in a given <see cref="Result" />
/// </summary>
public class Lap : TimeStampedEntity
{
    /// <summary>
    /// The unique identifier of the newly created instance
    /// </summary>
    public int LapId { get; set; }

    /// <summary>
    /// The lap in the competion event 
    /// </summary>
    public decimal Number { get; set; }

    /// <summary>
    /// Lap time in seconds
    /// </summary>
    /// <example>
    /// For example 14.61
    /// </example>
    public decimal Time { get; set; }

    /// <summary>
    /// The passage time at the end of this lap
    /// </summary>
    public decimal PassageTime { get; set; }

    /// <summary>
    /// Points scored on this lap in a mass start event. Only for points classification. 
    /// </summary>
    public int? SprintPoints { get; set; }

    // Navigation properties

    /// <summary>
    /// The unique identifier of the corresponding <see cref="Result" />
    /// </summary>
    public int ResultId { get; set; }

    /// <summary>
    /// The <see cref="Result" /> corresponding to this lap
    /// </summary>
    public virtual Result? Result { get; set; }

    /// <summary>
    /// Optional link to the raw clock lap this lap was derived from.
    /// </summary>
    public int? ClockLapId { get; set; }
    public virtual ClockLap? ClockLap { get; set; }

    internal class Configuration : EntityTypeConfiguration<Lap>
    {
        public Configuration()
        {
            // Number allows one decimal place, so fractional laps such as 0.5 can be stored.
            this.Property(l => l.Number).HasPrecision(4, 1);
            // Lap time allows up to 9999.99 seconds at two decimal places.
            this.Property(l => l.Time).HasPrecision(6, 2);
            // Passage time keeps three decimal places, one more than the lap time.
            this.Property(l => l.PassageTime).HasPrecision(12, 3);
            // Laps belong to one result and are deleted together with it.
            this.HasRequired(l => l.Result).WithMany(r => r.Laps).HasForeignKey(l => l.ResultId).WillCascadeOnDelete();
            // Deleting a clock lap does not cascade here, so a lap that still refers to it blocks
            // the delete.
            this.HasOptional(l => l.ClockLap).WithMany().HasForeignKey(l => l.ClockLapId).WillCascadeOnDelete(false);
        }
    }
}
