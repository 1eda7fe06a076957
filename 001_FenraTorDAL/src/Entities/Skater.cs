using System.Collections.Generic;

namespace FenraTor.DAL.Entities
{
    using System.Data.Entity.ModelConfiguration;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Represents an skater
    /// </summary>
    public class Skater : Person
    {
        /// <summary>
        /// New skaters start as active and with an empty Region instance, so Region is never null
        /// on a new object.
        /// </summary>
        public Skater()
        {
            IsActive = true;
            Region = new Region();
        }
        #region Properties
      
        public virtual Region Region { get; set; }

        public bool IsActive { get; set; }

        /// <summary>
        /// The club the skater represents.
        /// </summary>
        public string Club { get; set; }

        public string TeamSponsor { get; set; }

        /// <summary>
        /// The city the skater lives in.
        /// </summary>
        public string City { get; set; }

        /// <summary>
        /// Three letter club code the skater represents.
        /// </summary>
        public string ShortCode { get; set; }

        /// <summary>
        /// Gets a comparable string value for the skater's age,the alphabetical order is the youngest to the oldest
        /// </summary>
        public string AgeCategoryCode { get; set; }

        /// <summary>
        /// Used to identify an ISU skater ID.
        /// </summary>
        public int? ApiId { get; set; }
        #endregion Properties

        #region Methods
        
        /// <summary>
        /// Linked through AgeCategoryCode; a null code means no age category.
        /// </summary>
        public virtual AgeCategory AgeCategory { get; set; }
        /// <summary>
        /// Gets all of the IndividualRecords this skater holds.
        /// </summary>
        public virtual ICollection<IndividualRecord> Records { get; set; }

        public ICollection<WorldCupIndividualStanding> WorldCupStandings { get; set; }

        /// <summary>
        /// Contains the Database Mapping configuration.
        /// </summary>
        internal class Configuration : EntityTypeConfiguration<Skater>
        {
            public Configuration()
            {
                // Optional relation keyed on the string code, with no inverse collection on
                // AgeCategory.
                HasOptional(p => p.AgeCategory).WithMany().HasForeignKey(p => p.AgeCategoryCode);
                Property(p => p.ApiId).IsOptional();
                Property(p => p.AgeCategoryCode).IsOptional().HasMaxLength(4);
                Property(p => p.Club).HasMaxLength(64);
                Property(p => p.TeamSponsor).HasMaxLength(64);
                Property(p => p.City).HasMaxLength(64);
                // The short code is capped at three characters.
                Property(p => p.ShortCode).HasMaxLength(3);
                // ApiId is a unique clustered index although it is nullable.
                HasIndex(p => p.ApiId).IsUnique().IsClustered();
                ToTable("Skater");
            }
        }

        #endregion Methods
    }
}
