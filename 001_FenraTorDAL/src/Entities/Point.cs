using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

/// <summary>
/// Separate point rewarded to a skater in a stage 
/// </summary>
/// <remarks>
/// A single point rewarded to a skater for winning, arriving second, etc. 
/// </remarks>
public class Point
{
    /// <summary>
    /// The unique identifier of this instance
    /// </summary>
    public int PointId { get; set; }

    /// <summary>
    /// The actual number of points
    /// </summary>
    public decimal Points { get; set; }


    /// <summary>
    /// The unique identifier of the corresponding <see cref="Standing"/>
    /// </summary>
    public int StandingId { get; set; }

    /// <summary>
    /// The pointing table formally configured as championship standing
    /// </summary>
    public virtual Standing? Standing { get; set; }

    /// <summary>
    /// The unique identifier of the associated <see cref="ChampionshipStage"/>
    /// </summary>
    public int StageId { get; set; }

    /// <summary>
    /// The stage in a championship when <see cref="Points"/> were rewarded
    /// </summary>
    public virtual ChampionshipStage? Stage { get; set; }

    /// <summary>
    /// The unique identifier of the associated <see cref="Result"/>
    /// </summary>
    public int? ResultId { get; set; }

    /// <summary>
    /// The result in a stage when <see cref="Points"/> were rewarded. Null for total only points.
    /// </summary>
    public virtual Result? Result { get; set; }

    internal class Configuration : EntityTypeConfiguration<Point>
    {
        public Configuration()
        {
            // Points allow up to 9999.999.
            this.Property(p => p.Points).HasPrecision(7, 3);
            // Deleting a standing removes its points; deleting a stage or a result does not
            // cascade, so points that still refer to it block the delete.
            this.HasRequired(p => p.Standing).WithMany(r => r.Points).HasForeignKey(p => p.StandingId).WillCascadeOnDelete();
            this.HasRequired(p => p.Stage).WithMany(s => s.Points).HasForeignKey(p => p.StageId).WillCascadeOnDelete(false);
            this.HasOptional(p => p.Result).WithMany(r => r.Points).HasForeignKey(p => p.ResultId).WillCascadeOnDelete(false);
            // Together with the next line this forms one unique index in column order, standing
            // then stage.
            Property(x => x.StandingId).HasColumnAnnotation("Index", new System.Data.Entity.Infrastructure.Annotations.IndexAnnotation(new IndexAttribute("IX_Standing_Stage", 1) { IsUnique = true }));
            // Only one point row is allowed per standing and stage, even if the rows have
            // different results.
            Property(x => x.StageId).HasColumnAnnotation("Index", new System.Data.Entity.Infrastructure.Annotations.IndexAnnotation(new IndexAttribute("IX_Standing_Stage", 2) { IsUnique = true }));
        }
    }

}
