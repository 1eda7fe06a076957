/*
 * Holds one skater's individual standing in a world cup, together with the per-stage point rows
 * behind it, mapped to its own table that also carries the columns inherited from
 * WorldCupStanding.
 */
using System.Collections.Generic;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.Infrastructure.Annotations;
using System.ComponentModel.DataAnnotations.Schema;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities
{
    public class WorldCupIndividualStanding : WorldCupStanding
    {
        public int SkaterId { get; set; }
        public int WorldCupId { get; set; }
        public virtual Skater Skater { get; set; }
        public virtual WorldCup WorldCup { get; set; }
        
        public virtual ICollection<WorldCupIndividualPoint> Points { get; set; } = new List<WorldCupIndividualPoint>();

        internal class Configuration : EntityTypeConfiguration<WorldCupIndividualStanding>
        {
            public Configuration()
            {
                // Deleting a world cup removes its standings and, through the point cascade, their
                // points; deleting a skater who still has standings is rejected.
                HasRequired(x => x.WorldCup).WithMany(s => s.IndividualStandings).HasForeignKey(x => x.WorldCupId).WillCascadeOnDelete();
				HasRequired(x => x.Skater).WithMany(s => s.WorldCupStandings).HasForeignKey(x => x.SkaterId).WillCascadeOnDelete(false);
                Map(x => x.MapInheritedProperties());
                ToTable("WorldCupIndividualStanding");
                // The unique pair of WorldCupId and then SkaterId keeps a single standing per
                // skater per cup.
                Property(x => x.WorldCupId)
					.HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_WorldCupId_SkaterId", 1) { IsUnique = true }
					));
				Property(x => x.SkaterId)
					.HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_WorldCupId_SkaterId", 2) { IsUnique = true }
					));
            }
        }
    }
}
