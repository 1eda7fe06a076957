using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

/// <summary>
/// A footnote used in <see cref="Result"/>s to denote some irregularity or missing data
/// </summary>
public class Footnote
{
    /// <summary>
    /// The unique identifier of this instance
    /// </summary>
    public int FootnoteId { get; set; }

    /// <summary>
    /// 3-character code for use in result list
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// The translated text to be used in various contexts, like a tickertape
    /// </summary>
    /// <example>
    /// "Lapped", "Hit by skater; relegated"
    /// </example>
    public string? Description { get; set; }

    // Navigation properties

    /// <summary>
    /// The unique identifier of the associated <see cref="Result"/>
    /// </summary>
    public int ResultId { get; set; }

    /// <summary>
    /// The associated <see cref="Result"/> that refers to this footnote
    /// </summary>
    public virtual Result? Result { get; set; }

    /// <summary>
    /// Mapping for footnotes; code and description are both required.
    /// </summary>
    internal class Configuration : EntityTypeConfiguration<Footnote>
    {
        public Configuration()
        {
            // The code must be non-empty and at most 3 characters, matching the result list column
            // width.
            this.Property(x => x.Code).IsRequired().HasMaxLength(3);
            this.Property(x => x.Description).IsRequired().HasMaxLength(255);
            // Footnotes belong to exactly one result and are deleted with it.
            this.HasRequired(l => l.Result).WithMany(r => r.Footnotes).HasForeignKey(l => l.ResultId).WillCascadeOnDelete();
        }
    }
}
