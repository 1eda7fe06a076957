using System.Data.Entity.ModelConfiguration;
using System.Linq;

namespace FenraTor.DAL.Entities;

/// <summary>
/// A person acting as an official
/// </summary>
public class Official : Person
{
    /// <summary>
    /// The unique identifier obtained from the external REST API
    /// </summary>
    public int? ApiId { get; set; }

    internal class Configuration : EntityTypeConfiguration<Official>
    {
        public Configuration()
        {
            this.Property(p => p.ApiId).IsOptional();
            // The unique index on the optional identifier is also the clustered index of the
            // official table.
            this.HasIndex(p => p.ApiId).IsUnique().IsClustered();
            // Officials are stored in their own table, separate from the person base table.
            this.ToTable("Official");
        }
    }
}
