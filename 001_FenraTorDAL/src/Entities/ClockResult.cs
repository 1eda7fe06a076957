/*
 * Stores one clock's timing of a result, with an optional operator status, a finish photo and the
 * clock's laps. Time and TimeBehind come from BaseResultEntity. Each clock contributes at most one
 * row per result. Deleting either the clock or the result removes the row, and its laps follow
 * through ClockLap's cascade.
 */
using FenraTor.DAL.Abstract;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

public class ClockResult : BaseResultEntity
{
    public int ClockResultId { get; set; }
    public int ClockId { get; set; }
    public int ResultId { get; set; }
    public ResultStatus? OperatorStatus { get; set; }
    public virtual Clock Clock { get; set; }
    public virtual FinishPhoto Photo { get; set; }

    public virtual ICollection<ClockLap> ClockLaps { get; set; } = new List<ClockLap>();

    public virtual Result Result { get; set; }

    internal class Configuration : EntityTypeConfiguration<ClockResult>
    {
        public Configuration()
        {
            // Time and TimeBehind keep three decimal places, matching ClockLap.PassageTime.
            Property(x => x.Time)
                .HasPrecision(12, 3);

            Property(r => r.TimeBehind)
                .HasPrecision(12, 3);

            HasRequired(x => x.Clock)
                .WithMany()
                .HasForeignKey(x => x.ClockId)
                .WillCascadeOnDelete();

            HasRequired(x => x.Result)
                .WithMany(r => r.ClockResults)
                .HasForeignKey(x => x.ResultId)
                .WillCascadeOnDelete();

            // Sharing an index name with orders 1 and 2 builds one unique composite index on
            // (ClockId, ResultId).
            Property(x => x.ClockId)
                .HasColumnAnnotation("Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_ClockResult_ClockId_ResultId", 1)
                        { IsUnique = true }));

            Property(x => x.ResultId)
                .HasColumnAnnotation("Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_ClockResult_ClockId_ResultId", 2)
                        { IsUnique = true }));
        }
    }
}
