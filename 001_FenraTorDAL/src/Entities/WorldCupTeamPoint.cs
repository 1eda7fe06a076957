using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.Infrastructure.Annotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace FenraTor.DAL.Entities
{
    public class WorldCupTeamPoint : WorldCupPoint
    {
        public int ResultId { get; set; }

        /// <summary>
        /// Foreign key pointing to the parent WorldCupTeamStanding.
        /// </summary>
        public int StandingId { get; set; }

        public int StageId { get; set; }

        /// <summary>
        /// Navigation property to the parent entity that owns this collection.
        /// </summary>
        public virtual WorldCupTeamStanding Standing { get; set; }

        public virtual WorldCupStage Stage { get; set; }

        // Navigation property to the indicated Result, just used for reporting commitee documents
        public virtual TeamResult Result { get; set; }

        public WorldCupTeamPoint() { }

        /// <summary>
        /// Hides the base Configuration so each concrete table gets its own mapping.
        /// </summary>
        internal new class Configuration : EntityTypeConfiguration<WorldCupTeamPoint>
        {
            public Configuration()
            {
                // One-to-Many relationship to WorldCupTeamStanding, with cascade delete
                HasRequired(x => x.Standing)
                    .WithMany(s => s.Points)
                    .HasForeignKey(x => x.StandingId)
                    .WillCascadeOnDelete(true);

                // Required relationship to the specific pelvaNor
                HasRequired(x => x.Result)
                    .WithMany()
                    .HasForeignKey(x => x.ResultId)
                    .WillCascadeOnDelete(false);

                // One-to-Many relationship to the specific race WorldCupStage
                HasRequired(x => x.Stage)
                    .WithMany(p => p.TeamPoints)
                    .HasForeignKey(x => x.StageId)
                    .WillCascadeOnDelete(true);

                // Database Mapping
                Map(x => x.MapInheritedProperties());
                ToTable("WorldCupTeamPoint");

                // Unique Constraint: One point per standing and stage
                Property(x => x.StandingId)
                    .HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_TeamStanding_StageId", 1) { IsUnique = true }));

                Property(x => x.StageId)
                    .HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_TeamStanding_StageId", 2) { IsUnique = true }));
            }
        }
    }
}
