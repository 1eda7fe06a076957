using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;
using System.Linq;

namespace FenraTor.DAL.Entities;

/// <summary>
/// Mapping between an identifier from an external source and the <see cref="Person"/> representation in this application. 
/// </summary>
public class ExternalPersonId
{

    /// <summary>
    /// The short name of the external source
    /// </summary>
    public string? Source { get; set; }

    /// <summary>
    /// The identifier in the external source
    /// </summary>
    /// <remarks>
    /// May be a number or some obscure string value
    /// </remarks>
    public string? Identifier { get; set; }

    // Navigation properties

    /// <summary>
    /// The unique identifier of the corresponding person
    /// </summary>
    public int PersonId { get; set; }

    /// <summary>
    /// Application instance of a person corresponding to the external source and identifier
    /// </summary>
    public Person? Person { get; set; }
    /// <summary>
    /// Fluent mapping for the external identifier table; both key parts are required strings with
    /// fixed maximum lengths.
    /// </summary>
    internal class Configuration : EntityTypeConfiguration<ExternalPersonId>
    {
        public Configuration()
        {
            this.Property(xp => xp.Source).IsRequired().HasMaxLength(32);
            this.Property(xp => xp.Identifier).IsRequired().HasMaxLength(128);
            // The composite key allows at most one identifier per source for each person.
            this.HasKey(xp => new { xp.PersonId, xp.Source });
            // Lookups go from source and identifier to a person; this index is not unique, so the
            // same external identifier may map to several people.
            this.HasIndex(xp => new { xp.Source, xp.Identifier }).HasName("IDX_ExternalPersonId_Source_Identifier2");
        }
    }
}
