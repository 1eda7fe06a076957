/*
 * Describes a numbered stage of a world cup, with an optional name, a final flag, the competitions
 * it spans and the individual and team points awarded in it.
 */
using System.Collections.Generic;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.Infrastructure.Annotations;
using System.ComponentModel.DataAnnotations.Schema;
using FenraTor.DAL.Abstract;

namespace FenraTor.DAL.Entities
{
    public class WorldCupStage : TimeStampedEntity
    {
        public int WorldCupStageId { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public int WorldCupId { get; set; }
        public bool IsFinal { get; set; }

        public virtual WorldCup WorldCup { get; set; }

        public override string ToString()
        {
            // Name is optional, so this may return null.
            return Name;
        }

        public virtual ICollection<Competition> Competitions { get; set; } = new List<Competition>();

        public virtual ICollection<WorldCupIndividualPoint> IndividualPoints { get; set; } = new List<WorldCupIndividualPoint>();

        public virtual ICollection<WorldCupTeamPoint> TeamPoints { get; set; } = new List<WorldCupTeamPoint>();

        internal class Configuration : EntityTypeConfiguration<WorldCupStage>
        {
            public Configuration()
            {
                Property(x => x.Name).HasMaxLength(25).IsOptional();

				// Stages are deleted with their world cup, and the competition link is
				// many-to-many, so Entity Framework keeps it in a separate join table.
				HasRequired(x => x.WorldCup).WithMany(w => w.Stages).HasForeignKey(x => x.WorldCupId).WillCascadeOnDelete();
				HasMany(x => x.Competitions).WithMany(c => c.WorldCupStages);
				// Together these columns form a unique index, so each stage number occurs only
				// once per world cup; a second stage 3 in the same cup fails to save.
				Property(x => x.WorldCupId)
					.HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_WorldCupId_Number", 1) { IsUnique = true } ));
				Property(x => x.Number)
					.HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_WorldCupId_Number", 2) { IsUnique = true } ));
			}
        }
    }
}
