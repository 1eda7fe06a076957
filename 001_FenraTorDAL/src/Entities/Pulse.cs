using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Linq;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities;

/// <summary>
/// Raw signal from a timing device that indicates a start, a lap or a finish of a competitor. 
/// </summary>
public class Pulse : TimeStampedEntity
{

    /// <summary>
    /// The unique identifier of this instance
    /// </summary>
    public int PulseId { get; set; }

    /// <summary>
    /// The start bib or cap number of the competitor measured by this instance
    /// </summary>
    public int RaceNumber { get; set; }

    /// <summary>
    /// The unique identifier of the associated competition event against which the result will go
    /// </summary>
    public int CompetitionId { get; set; }

    /// <summary>
    /// The unique identifier of the associated competitor measured by this instance.
    /// </summary>
    public int? CompetitorId { get; set; }

    /// <summary>
    /// The unique identifier of the associated timing device that measured this instance
    /// </summary>
    public int ClockId { get; set; }

    /// <summary>
    /// Start, lap, or finish
    /// </summary>
    public PulseTypes Type { get; set; }

    /// <summary>
    /// The time provided by the timing device
    /// </summary>
    public decimal RawTime { get; set; }

    /// <summary>
    /// The string representation of the signal sent by the timing device
    /// </summary>
    public string? RawData { get; set; }

    /// <summary>
    /// Reference loop index
    /// </summary>
    public string? Loop { get; set; }

    // Navigation properties

    /// <summary>
    /// The associated competition event against which the result will go
    /// </summary>
    public virtual Competition? Competition { get; set; }

    /// <summary>
    /// The associated competitor measured by this instance. May be null. 
    /// </summary>
    public virtual Competitor? Competitor { get; set; }

    /// <summary>
    /// The associated timing device that measured this instance
    /// </summary>
    public virtual Clock? Clock { get; set; }

    /// <summary>
    /// Holds runtime state only and is never persisted.
    /// </summary>
    [NotMapped]
    public object? Container { get; set; }

    internal class Configuration : EntityTypeConfiguration<Pulse>
    {
        public Configuration()
        {
            // A pulse needs a clock; the clock has no collection of its pulses.
            this.HasRequired(p => p.Clock).WithMany().HasForeignKey(p => p.ClockId);
            // The raw clock time is kept with four decimals, more precise than the lap times
            // derived from it.
            this.Property(p => p.RawTime).HasPrecision(18, 4);
            // Raw signal text longer than 512 characters is rejected when saved.
            this.Property(p => p.RawData).HasMaxLength(512);
            // The loop reference is at most 3 characters.
            this.Property(p => p.Loop).HasMaxLength(3);
            // Excluded from the mapping as well as marked NotMapped, so no column is created for
            // the object.
            this.Ignore(x => x.Container);
        }
    }
}
