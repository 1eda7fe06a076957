/*
 * Two entities hold a competition's elimination setup. The first is one configuration row per
 * competition, keyed by the competition's own id, with starting skater count, total laps, finalist
 * count and optional source references. The second is its list of rounds, each planning
 * eliminations at a given lap. Rounds implement IEliminationRoundDefinition from the elimination
 * support namespace. Deleting the competition removes its configuration, which then cascades to
 * the rounds.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.ModelConfiguration;
using FenraTor.DAL.Abstract;
using FenraTor.DAL.Support.Elimination;

namespace FenraTor.DAL.Entities;

public class CompetitionEliminationConfiguration : TimeStampedEntity
{
    public int CompetitionId { get; set; }

    public int? SourceEliminationSetId { get; set; }
    public int? SourceEliminationSetVariantId { get; set; }
    public int StartingSkaterCount { get; set; }
    public int TotalLaps { get; set; }
    public int FinalistCount { get; set; }

    public virtual Competition Competition { get; set; }

    public virtual ICollection<CompetitionEliminationRound> Rounds { get; set; }
        = new List<CompetitionEliminationRound>();

    internal class Configuration : EntityTypeConfiguration<CompetitionEliminationConfiguration>
    {
        public Configuration()
        {
            // The key is the competition's id and is not generated. Callers must set it to an
            // existing competition, which gives a one-to-zero-or-one link.
            HasKey(x => x.CompetitionId);

            Property(x => x.CompetitionId)
                .HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);

            // A competition may lack a configuration, but a configuration cannot exist without its
            // competition.
            HasRequired(x => x.Competition)
                .WithOptional(x => x.EliminationConfiguration)
                .WillCascadeOnDelete(true);
        }
    }
}

public class CompetitionEliminationRound : TimeStampedEntity, IEliminationRoundDefinition
{
    public int CompetitionEliminationRoundId { get; set; }

    /// <summary>
    /// Points at the configuration's key, which equals the competition id.
    /// </summary>
    public int CompetitionId { get; set; }
    public int Sequence { get; set; }
    public int EliminationLap { get; set; }
    public int PlannedEliminationCount { get; set; }

    public virtual CompetitionEliminationConfiguration EliminationConfiguration { get; set; }

    internal class Configuration : EntityTypeConfiguration<CompetitionEliminationRound>
    {
        public Configuration()
        {
            HasRequired(x => x.EliminationConfiguration)
                .WithMany(x => x.Rounds)
                .HasForeignKey(x => x.CompetitionId)
                .WillCascadeOnDelete();

            // Passing two IndexAttributes puts CompetitionId first in two unique composite
            // indexes. Within one competition, no two rounds may share a Sequence and no two may
            // share an EliminationLap.
            Property(x => x.CompetitionId)
                .HasColumnAnnotation("Index",
                    new IndexAnnotation(
                    [
                        new IndexAttribute("IX_CompetitionEliminationRound_CompetitionId_Sequence", 1)
                        {
                            IsUnique = true,
                        },
                        new IndexAttribute("IX_CompetitionEliminationRound_CompetitionId_EliminationLap", 1)
                        {
                            IsUnique = true,
                        },
                    ]));

            Property(x => x.Sequence)
                .HasColumnAnnotation("Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_CompetitionEliminationRound_CompetitionId_Sequence", 2)
                        {
                            IsUnique = true,
                        }));

            Property(x => x.EliminationLap)
                .HasColumnAnnotation("Index",
                    new IndexAnnotation(
                        new IndexAttribute("IX_CompetitionEliminationRound_CompetitionId_EliminationLap", 2)
                        {
                            IsUnique = true,
                        }));
        }
    }
}
