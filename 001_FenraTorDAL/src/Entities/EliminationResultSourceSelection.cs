/*
 * Stores, for one mass start result, which clock result was chosen as its source, and uses the
 * result's id as its own key.
 */
using FenraTor.DAL.Abstract;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

public class EliminationResultSourceSelection : TimeStampedEntity
{
    public int ResultId { get; set; }

    public int? SelectedClockResultId { get; set; }

    public virtual MassStartResult? Result { get; set; }

    public virtual ClockResult? SelectedClockResult { get; set; }

    internal class Configuration : EntityTypeConfiguration<EliminationResultSourceSelection>
    {
        public Configuration()
        {
            // ResultId is both key and foreign key to the result in a one-to-one link, so the
            // database never generates it; deleting the result deletes this row.
            HasKey(x => x.ResultId);
            Property(x => x.ResultId)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            HasRequired(x => x.Result)
                .WithOptional(x => x.EliminationSourceSelection)
                .WillCascadeOnDelete(true);

            // The chosen clock result is optional, and deleting it does not cascade to this row.
            HasOptional(x => x.SelectedClockResult)
                .WithMany()
                .HasForeignKey(x => x.SelectedClockResultId)
                .WillCascadeOnDelete(false);
        }
    }
}
