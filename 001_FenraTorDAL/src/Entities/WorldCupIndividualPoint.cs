/*
 * Records the world cup points that a single result earns for one skater's standing in one stage,
 * stored in its own table together with the inherited columns.
 */
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.Infrastructure.Annotations;
using System.ComponentModel.DataAnnotations.Schema;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities
{
    public class WorldCupIndividualPoint : WorldCupPoint
    {
        public int ResultId { get; set; }
        public int StandingId { get; set; }
        public int StageId { get; set; }
        public virtual WorldCupIndividualStanding Standing { get; set; }
        public virtual WorldCupStage Stage { get; set; }
        public virtual Result Result { get; set; }

        internal class Configuration : EntityTypeConfiguration<WorldCupIndividualPoint>
        {
            public Configuration()
            {
                // Removing a standing or a stage removes its points, while a result that still has
                // points attached cannot be deleted, because that relation does not cascade.
                HasRequired(x => x.Standing).WithMany(s => s.Points).HasForeignKey(x => x.StandingId).WillCascadeOnDelete();
				HasRequired(x => x.Result).WithMany().HasForeignKey(x => x.ResultId).WillCascadeOnDelete(false);
				HasRequired(x => x.Stage).WithMany(p => p.IndividualPoints).HasForeignKey(x => x.StageId).WillCascadeOnDelete();
				Map(x => x.MapInheritedProperties());
				ToTable("WorldCupIndividualPoint");
				// The unique pair of StandingId and then StageId allows only one point row per
				// standing per stage.
				Property(x => x.StandingId)
					.HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_StandingId_StageId", 1) { IsUnique = true } ));
				Property(x => x.StageId)
					.HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_StandingId_StageId", 2) { IsUnique = true } ));
            }
        }
    }
}
