using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

/// <summary>
/// A personal record of an individual in a competition event.
/// </summary>
/// <remarks>
/// A personal record may or may not be fastest ever. The criterion is typically the fastest for the given season in the given category.
/// </remarks>
public class IndividualRecord : Record
{
    // Navigation properties

    /// <summary>
    /// The unique identifier of the <see cref="Skater"/>
    /// </summary>
    public int SkaterId { get; set; }

    /// <summary>
    /// An individual participant in a competition event
    /// </summary>
    public virtual Skater? Skater { get; set; }

    /// <summary>
    /// Maps individual records within the shared record table.
    /// </summary>
    internal class Configuration : EntityTypeConfiguration<IndividualRecord>
    {
        public Configuration()
        {
            Map(t =>
                {
                    // Records share one table; this discriminator value marks the rows that belong
                    // to a skater.
                    t.Requires("Discriminator").HasValue("individual");
                }
            );
            // Each individual record needs a skater and shows up in that skater's record
            // collection.
            this.HasRequired(r => r.Skater)
                .WithMany(s => s.Records)
                .HasForeignKey(r => r.SkaterId);
        }
    }
}
