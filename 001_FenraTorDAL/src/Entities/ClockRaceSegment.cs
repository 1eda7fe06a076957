/*
 * One segment of a clock's race state, recording the lap at which it restarts, a time offset and
 * an optional starting pulse. Deleting the race state removes its segments. Deleting the start
 * pulse does not cascade here.
 */
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities;

public class ClockRaceSegment : TimeStampedEntity
{
    public int ClockRaceSegmentId { get; set; }

    public int ClockRaceStateId { get; set; }
    public int RestartLap { get; set; }
    public decimal Offset { get; set; }
    public int? StartPulseId { get; set; }

    public virtual ClockRaceState RaceState { get; set; }
    public virtual Pulse StartPulse { get; set; }

    internal class Configuration : EntityTypeConfiguration<ClockRaceSegment>
    {
        public Configuration()
        {
            // Offset keeps three decimal places, the same precision as ClockLap.PassageTime.
            Property(x => x.Offset)
                .HasPrecision(12, 3);

            HasRequired(x => x.RaceState)
                .WithMany()
                .HasForeignKey(x => x.ClockRaceStateId)
                .WillCascadeOnDelete();

            HasOptional(x => x.StartPulse)
                .WithMany()
                .HasForeignKey(x => x.StartPulseId)
                .WillCascadeOnDelete(false);
        }
    }
}
