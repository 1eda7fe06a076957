/*
 * Holds the race status of one clock in one competition, with a unique index allowing at most one
 * row per competition and clock pair. Revision is a concurrency token, so Entity Framework puts
 * its original value in the update's WHERE clause. A save that finds the row's value changed fails
 * with a concurrency exception.
 */
using System.ComponentModel.DataAnnotations.Schema;
using FenraTor.DAL.Abstract;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

public class ClockRaceState : TimeStampedEntity
{
    public int ClockRaceStateId { get; set; }

    public int CompetitionId { get; set; }
    public int ClockId { get; set; }
    public ClockRaceStatus State { get; set; }
    public long Revision { get; set; }

    public virtual Competition Competition { get; set; }
    public virtual Clock Clock { get; set; }

    internal class Configuration : EntityTypeConfiguration<ClockRaceState>
    {
        public Configuration()
        {
            HasIndex(x => new { x.CompetitionId, x.ClockId })
                .IsUnique()
                .HasName("IX_ClockRaceState_CompetitionId_ClockId");

            HasRequired(x => x.Competition)
                .WithMany()
                .HasForeignKey(x => x.CompetitionId)
                .WillCascadeOnDelete();

            HasRequired(x => x.Clock)
                .WithMany()
                .HasForeignKey(x => x.ClockId)
                .WillCascadeOnDelete();
            
            // The database does not generate this value here, so conflict detection depends on
            // each writer changing Revision when it updates the row.
            Property(x => x.Revision)
                .IsConcurrencyToken();
        }
    }
}
