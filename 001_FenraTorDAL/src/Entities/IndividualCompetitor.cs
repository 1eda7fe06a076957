using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

/// <summary>
/// An individual event participant (a speed skater)
/// </summary>
/// <remarks>
/// The skater who are competing in an event like 1000 m ladies or 1500 m men.
/// </remarks>
public class IndividualCompetitor : Competitor
{
    // Navigation properties

    /// <summary>
    /// The unique identifier of the <see cref="Skater"/> corresponding to this instance 
    /// </summary>
    public int SkaterId { get; set; }

    /// <summary>
    /// The <see cref="Skater"/> corresponding to this instance 
    /// </summary>
    public virtual Skater? Skater { get; set; }

    /// <summary>
    /// A collection of timing transponders temporarily assigned to this instance during preliminaries 
    /// </summary>
    public virtual ICollection<TransponderAssignment>? TransponderAssignments { get; set; }

    public override string ToString()
    {
        // Throws if the skater is not loaded or the first name is empty, because it dereferences
        // the skater and indexes the first character.
        return $"[{CNR}] {this.Skater!.FirstName[0]}. {this.Skater!.LastName}";
    }

    /// <summary>
    /// Combines the stored gender letter with the competitor number; needs the skater to be loaded.
    /// </summary>
    [NotMapped]
    public string ApiIdentifier => $"{Skater!.GenderDbValue}{CNR}";

    internal class Configuration : EntityTypeConfiguration<IndividualCompetitor>
    {
        public Configuration()
        {
            // Computed value only, so it is excluded from the table.
            this.Ignore(x => x.ApiIdentifier);
            Map(m =>
                {
                    // Shares the competitor table with other competitor kinds; the discriminator
                    // value selects this type.
                    m.Requires("Discriminator").HasValue("individual");
                }
            );
            // The skater has no back-reference collection to its competitors.
            this.HasRequired(c => c.Skater).WithMany().HasForeignKey(c => c.SkaterId);
        }
    }
}
