/*
 * Links a competitor, a competition and a transponder; the composite key of all three ids lets one
 * competitor hold several transponders in the same competition but rejects duplicate rows.
 */
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities
{
    public class TransponderAssignment
    {
        public int CompetitorId { get; set; }
        public int CompetitionId { get; set; }
        public string TransponderId { get; set; }

        public virtual IndividualCompetitor Competitor { get; set; }
        public virtual Competition Competition { get; set; }
        public virtual Transponder Transponder { get; set; }

        internal class Configuration : EntityTypeConfiguration<TransponderAssignment>
        {
            public Configuration()
            {
                HasKey(x => new { x.CompetitorId, x.CompetitionId, x.TransponderId });
                Property(x => x.TransponderId).IsRequired().HasMaxLength(4).IsFixedLength();
                // Deleting a transponder or a competition removes its assignments, but the
                // competitor relation does not cascade, so the database rejects deleting a
                // competitor that still has assignments.
                HasRequired(x => x.Transponder).WithMany().HasForeignKey(x => x.TransponderId).WillCascadeOnDelete();
                HasRequired(x => x.Competition).WithMany(x => x.AssignedTransponders).HasForeignKey(x => x.CompetitionId).WillCascadeOnDelete();
                HasRequired(x => x.Competitor).WithMany(x => x.TransponderAssignments).HasForeignKey(x => x.CompetitorId).WillCascadeOnDelete(false);
            }
        }

        public override string ToString()
        {
            return $"{TransponderId}:{Competition}:{Competitor}";
        }
    }
}
