namespace FenraTor.DAL.Entities
{
    using System.Collections.Generic;
    using System.Data.Entity.ModelConfiguration;
    using System.ComponentModel.DataAnnotations;

    /// <summary>
    /// Represent a team speed skating team competitor.
    /// </summary>
    public class TeamCompetitor : Competitor
    {
        #region Properties

        /// <summary>
        /// Gets or sets the team name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Single-character code stored in the Category column; set only through Category.
        /// </summary>
        public string CategoryDbValue { get; private set; }

        public virtual Country Country { get; set; }

        /// <summary>
        /// Gets or sets the competitor's gender category.
        /// This together with the Name identifies uniquely a TeamCompetitor for any eventual update
        /// </summary>
        public Categories Category
        {
            get
            {
                // An unknown or null code reads as Men instead of throwing, unlike TeamRecord.
                switch (CategoryDbValue)
                {
                    case "M":
                        return Categories.Men;

                    case "F":
                        return Categories.Women;

                    case "X":
                        return Categories.Mixed;

                    default:
                        return Categories.Men;
                }
            }
            set => CategoryDbValue = DbEnum.GetDbValue(value);
        }

        /// <summary>
        /// Gets or sets the list of team members.
        /// </summary>
        public virtual ICollection<TeamMember> Members { get; set; } = new List<TeamMember>();
        #endregion Properties

        #region Methods

        public TeamCompetitor()
        {
            // Sets CategoryDbValue to the Men code so the required column is filled on new teams.
            Category = Categories.Men;

        }

        /// <summary>
        /// Returns the team name as the string reprensentation of the team competitor.
        /// </summary>
        /// <returns>Team name.</returns>
        public override string ToString()
        {
            // May be null before Name is assigned.
            return Name;
        }

        /// <summary>
        /// Built from the stored category code and CNR, for example "TM" followed by the CNR value
        /// for a men's team.
        /// </summary>
        public string ApiIdentifier => $"T{CategoryDbValue}{CNR}";

        internal class Configuration : EntityTypeConfiguration<TeamCompetitor>
        {
            public Configuration()
            {
                Property(t => t.Name).IsRequired().HasMaxLength(64);
                Property(t => t.CategoryDbValue).HasColumnName("Category").IsRequired().HasMaxLength(1).IsFixedLength();
                Ignore(t => t.Category);
                Ignore(x => x.ApiIdentifier);
                // Rows with Discriminator "team" in the shared competitor table are loaded as
                // TeamCompetitor.
                Map(m => m.Requires("Discriminator").HasValue("team"));
            }
        }
        #endregion Methods
    }
}
