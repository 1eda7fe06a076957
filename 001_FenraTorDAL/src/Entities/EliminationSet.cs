/*
 * Defines named elimination schemes as a three-level tree: a set with a unique code, variants for
 * each starting field size, and ordered rounds within each variant. Deleting a set cascades to its
 * variants, and deleting a variant cascades to its rounds. Composite unique indexes allow one
 * variant per set and starting skater count, and within a variant one round per sequence number
 * and one per elimination lap.
 */
using FenraTor.DAL.Abstract;
using System.Collections.Generic;
using System.Data.Entity.Infrastructure.Annotations;
using System.Data.Entity.ModelConfiguration;
using System.ComponentModel.DataAnnotations.Schema;

namespace FenraTor.DAL.Entities;

public class EliminationSet : TimeStampedEntity
{
    public int EliminationSetId { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }

    public virtual ICollection<EliminationSetVariant> Variants { get; set; } = new List<EliminationSetVariant>();

    internal class Configuration : EntityTypeConfiguration<EliminationSet>
    {
        public Configuration()
        {
            // Code is required, at most 32 characters and unique across all sets, so a lookup by
            // code finds at most one set.
            Property(x => x.Code)
                .IsRequired()
                .HasMaxLength(32)
                .HasColumnAnnotation(
                    IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_EliminationSet_Code") { IsUnique = true }));

            // Name is required and limited to 128 characters.
            Property(x => x.Name)
                .IsRequired()
                .HasMaxLength(128);
        }
    }
}

/// <summary>
/// One version of a set for a given number of starting skaters, holding its total laps, its
/// finalist count and its rounds.
/// </summary>
public class EliminationSetVariant : TimeStampedEntity
{
    public int EliminationSetVariantId { get; set; }

    public int EliminationSetId { get; set; }

    public int StartingSkaterCount { get; set; }

    public int TotalLaps { get; set; }

    public int FinalistCount { get; set; }

    public virtual EliminationSet? EliminationSet { get; set; }

    public virtual ICollection<EliminationSetRound> Rounds { get; set; } = new List<EliminationSetRound>();

    internal class Configuration : EntityTypeConfiguration<EliminationSetVariant>
    {
        public Configuration()
        {
            HasRequired(x => x.EliminationSet)
                .WithMany(x => x.Variants)
                .HasForeignKey(x => x.EliminationSetId)
                .WillCascadeOnDelete(true);

            // Column 1 of a unique index whose column 2 is StartingSkaterCount, so a set cannot
            // hold two variants for the same starting skater count.
            Property(x => x.EliminationSetId)
                .HasColumnAnnotation(
                    IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_EliminationSetVariant_SetId_StartingSkaterCount", 1) { IsUnique = true }));

            Property(x => x.StartingSkaterCount)
                .HasColumnAnnotation(
                    IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new IndexAttribute("IX_EliminationSetVariant_SetId_StartingSkaterCount", 2) { IsUnique = true }));
        }
    }
}

/// <summary>
/// One round of a variant, ordered by Sequence, holding the lap and planned count that it exposes
/// through IEliminationRoundDefinition.
/// </summary>
public class EliminationSetRound : TimeStampedEntity, Support.Elimination.IEliminationRoundDefinition
{
    public int EliminationSetRoundId { get; set; }

    public int EliminationSetVariantId { get; set; }

    public int Sequence { get; set; }

    public int EliminationLap { get; set; }

    public int PlannedEliminationCount { get; set; }

    public virtual EliminationSetVariant? EliminationSetVariant { get; set; }

    internal class Configuration : EntityTypeConfiguration<EliminationSetRound>
    {
        public Configuration()
        {
            HasRequired(x => x.EliminationSetVariant)
                .WithMany(x => x.Rounds)
                .HasForeignKey(x => x.EliminationSetVariantId)
                .WillCascadeOnDelete(true);

            // The variant id is the first column of two unique indexes, so both index attributes
            // go in one annotation; their second columns are Sequence and EliminationLap.
            Property(x => x.EliminationSetVariantId)
                .HasColumnAnnotation(
                    IndexAnnotation.AnnotationName,
                    new IndexAnnotation(new[]
                    {
                        new IndexAttribute("IX_EliminationSetRound_VariantId_Sequence", 1) { IsUnique = true },
                        new IndexAttribute("IX_EliminationSetRound_VariantId_EliminationLap", 1) { IsUnique = true }
                    }));

            Property(x => x.Sequence)
                .HasColumnAnnotation(
                    IndexAnnotation.AnnotationName,
                    new IndexAnnotation(
                        new IndexAttribute("IX_EliminationSetRound_VariantId_Sequence", 2) { IsUnique = true }));

            // Together with the index above, two rounds of the same variant can never share an
            // elimination lap.
            Property(x => x.EliminationLap)
                .HasColumnAnnotation(
                    IndexAnnotation.AnnotationName,
                    new IndexAnnotation(
                        new IndexAttribute("IX_EliminationSetRound_VariantId_EliminationLap", 2) { IsUnique = true }));
        }
    }
}
