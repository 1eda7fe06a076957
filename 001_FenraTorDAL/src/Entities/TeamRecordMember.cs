namespace FenraTor.DAL.Entities
{
    using System.Data.Entity.ModelConfiguration;

    /// <summary>
    /// Represents an member of an team record.
    /// </summary>
    public class TeamRecordMember
    {
        #region Properties

        public int TeamRecordMemberId { get; set; }

        public int TeamRecordId { get; set; }
        /// <summary>
        /// Gets or sets the skater.
        /// </summary>
        public int SkaterId { get; set; }

        /// <summary>
        /// Gets or sets the member number.
        /// </summary>
        public int Number { get; set; }

        public virtual TeamRecord TeamRecord { get; set; }

        public virtual Skater Skater { get; set; }
        #endregion Properties
        public TeamRecordMember()
        {

        }
        internal class Configuration : EntityTypeConfiguration<TeamRecordMember>
        {
            public Configuration()
            {
                // Each member row requires both a team record and a skater.
                HasRequired(tr => tr.TeamRecord).WithMany(tr => tr.Members).HasForeignKey(tr => tr.TeamRecordId);
                HasRequired(tr => tr.Skater).WithMany().HasForeignKey(tr => tr.SkaterId);
            }
        }
    }
}
