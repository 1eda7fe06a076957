using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

/// <summary>
/// Email address to send ISU result message to instead of the Organization entity configured in the current league
/// </summary>
public class IsuEmail
{
    /// <summary>
    /// The unique identifier of this instance
    /// </summary>
    public int IsuEmailId { get; set; }

    /// <summary>
    /// Email address of whoever is to receive the reports
    /// </summary>
    public string? Address { get; set; }

    /// <summary>
    /// First name of the email address recipient
    /// </summary>
    public string? FirstName { get; set; }

    /// <summary>
    /// Last name of the email address recipient
    /// </summary>
    public string? LastName { get; set; }

    /// <summary>
    /// Mapping for report recipients.
    /// </summary>
    internal class Configuration : EntityTypeConfiguration<IsuEmail>
    {
        public Configuration()
        {
            // All three fields are required and limited to 50 characters, so longer addresses are
            // rejected when saved.
            this.Property(e => e.Address).IsRequired().HasMaxLength(50);
            this.Property(e => e.FirstName).IsRequired().HasMaxLength(50);
            this.Property(e => e.LastName).IsRequired().HasMaxLength(50);
        }
    }
}
