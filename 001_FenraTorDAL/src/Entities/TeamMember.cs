namespace FenraTor.DAL.Entities
{
    using System.Data.Entity.ModelConfiguration;

    /// <summary>
    /// Represents a member of a team.
    /// </summary>
    public class TeamMember
    {
        #region Properties

        /// <summary>
        /// Gets or sets the ID
        /// </summary>
        public int TeamMemberId { get; set; }

        /// <summary>
        /// Gets or sets the member number
        /// </summary>
        public int Number { get; set; }

        public int TeamCompetitorId { get; set; }

        public int CompetitorId { get; set; }

        /// <summary>
        /// Gets or sets the team competitor the member belongs to.
        /// </summary>
        public virtual TeamCompetitor TeamCompetitor { get; set; }

        /// <summary>
        /// Gets or sets the skater in this party
        /// </summary>
        public virtual IndividualCompetitor Competitor { get; set; }

        /// <summary>
        /// Gets the Team Member armband as a <see cref="FenraTor.DAL.Entities.Armbands"/> enum.
        /// </summary>
        public Armbands Armband
        {
            get
            {
                // The armband cycles every four member numbers: 1 is White, 2 is Red, 3 is Yellow,
                // 4 is Blue, 5 is White again.
                switch (Number % 4)
                {
                    case 1:
                        return Armbands.White;

                    case 2:
                        return Armbands.Red;

                    case 3:
                        return Armbands.Yellow;

                    case 0:
                        return Armbands.Blue;

                    default:
                        // Only reached for negative numbers, where the remainder is negative.
                        return Armbands.White;
                }
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Don't use this. EF only.
        /// </summary>
        public TeamMember()
        {
        }

        internal class Configuration : EntityTypeConfiguration<TeamMember>
        {
            public Configuration()
            {
                // Removing a team removes its member rows, but removing an individual competitor
                // is blocked while it is a team member.
                HasRequired(tm => tm.TeamCompetitor).WithMany(tc => tc.Members).HasForeignKey(tm => tm.TeamCompetitorId).WillCascadeOnDelete(true);
                HasRequired(tm => tm.Competitor).WithMany().HasForeignKey(tm => tm.CompetitorId).WillCascadeOnDelete(false);
            }
        }

        #endregion Methods
    }
}
