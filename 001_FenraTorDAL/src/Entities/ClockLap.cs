/*
 * Records one lap passage for a clock result. Each passage is tied to the pulse that produced it
 * and optionally to a race segment, and carries a lap number, lap time, passage time, loop and
 * speed. CalculateDelta compares this passage with another one, given as raw values. The
 * configuration sets decimal precisions and two unique indexes: a pulse can be used only once per
 * clock result, and a lap number only once per clock result.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.ModelConfiguration;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities;

public class ClockLap : TimeStampedEntity
{
    public int ClockLapId { get; set; }

    public int PulseId { get; set; }
    public int ClockResultId { get; set; }
    public int? ClockRaceSegmentId { get; set; }

    public decimal Number { get; set; }
    public decimal Time { get; set; }
    public decimal PassageTime { get; set; }
    public string Loop { get; set; }
    public decimal Speed { get; set; }

    /// <summary>
    ///     To be counted as an actual lap, this needs to be = true.
    /// </summary>
    public bool IsLap { get; set; } = true;

    /// <summary>
    /// Returns the expected time to cover the lap difference at the other speed minus the actual
    /// passage-time difference. Example: Number 3 vs 2, PassageTime 100 vs 70, roundDistance 400,
    /// otherSpeed 10 gives 1*400/10 - 30 = 10. A zero otherSpeed returns 0 rather than dividing by
    /// zero.
    /// </summary>
    public decimal CalculateDelta(decimal otherNumber, decimal otherPassageTime, decimal otherSpeed, decimal roundDistance = Distance.FullLapLength)
    {
        var numberDifference = Number - otherNumber;
        var timeDifference = PassageTime - otherPassageTime;
        if (otherSpeed == 0) return 0;
        var deltaTotaal = (timeDifference - numberDifference * roundDistance / otherSpeed) * -1;
        return deltaTotaal;
    }

    #region conigurations

    public virtual Pulse Pulse { get; set; }
    public virtual ClockResult ClockResult { get; set; }
    public virtual ClockRaceSegment ClockRaceSegment { get; set; }

    internal class Configuration : EntityTypeConfiguration<ClockLap>
    {
        public Configuration()
        {
            HasOptional(x => x.ClockRaceSegment)
                .WithMany()
                .HasForeignKey(x => x.ClockRaceSegmentId)
                .WillCascadeOnDelete(false);

            // Precision (9,6) leaves three integer digits, so Number can hold fractional laps up
            // to 999.999999.
            Property(l => l.Number).HasPrecision(9, 6);
            Property(l => l.Time).HasPrecision(6, 2);
            Property(l => l.PassageTime).HasPrecision(12, 3);
            Property(l => l.Loop).HasMaxLength(3);
            // Precision (9,7) leaves only two integer digits for Speed.
            Property(l => l.Speed).HasPrecision(9, 7);

            HasRequired(x => x.ClockResult)
                .WithMany(c => c.ClockLaps)
                .HasForeignKey(x => x.ClockResultId)
                .WillCascadeOnDelete();

            // Deleting a pulse does not cascade to the laps that reference it.
            HasRequired(x => x.Pulse)
                .WithMany()
                .HasForeignKey(x => x.PulseId)
                .WillCascadeOnDelete(false);

            // These two annotations share an index name with orders 1 and 2. Together they form
            // one unique composite index on (PulseId, ClockResultId), so saving the same pulse
            // twice for one result fails.
            Property(x => x.PulseId)
                .HasColumnAnnotation("Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_ClockLap_PulseId_ClockResultId", 1)
                        { IsUnique = true }));

            Property(x => x.ClockResultId)
                .HasColumnAnnotation("Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_ClockLap_PulseId_ClockResultId", 2)
                        { IsUnique = true }));

            // A second unique index stops one clock result from holding two laps with the same
            // Number.
            HasIndex(l => new { l.ClockResultId, l.Number })
                .IsUnique()
                .HasName("IX_ClockLap_ClockResultId_Number");
        }
    }

    #endregion
}
