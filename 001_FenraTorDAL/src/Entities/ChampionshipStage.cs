/*
 * Links a championship to one competition as a numbered, named stage and holds the points awarded
 * in that stage. Deleting the championship removes its stages. Deleting a referenced competition
 * does not cascade to the stages.
 */
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities;

public class ChampionshipStage
{
    public int ChampionshipStageId { get; set; }

    public int Number { get; set; }
    public string Name { get; set; }

    public int ChampionshipId { get; set; }
    public int CompetitionId { get; set; }

    public virtual ICollection<Point> Points { get; set; } = new List<Point>();

    public virtual Championship Championship { get; set; }
    public virtual Competition Competition { get; set; }

    internal class Configuration : EntityTypeConfiguration<ChampionshipStage>
    {
        public Configuration()
        {
            // Stage names are limited to 16 characters and may not be null.
            Property(x => x.Name)
                .HasMaxLength(16)
                .IsRequired()
                .IsRequired();

            // WithMany() without an argument gives Competition no navigation back to its stages.
            HasRequired(x => x.Competition)
                .WithMany()
                .HasForeignKey(x => x.CompetitionId)
                .WillCascadeOnDelete(false);

            HasRequired(x => x.Championship)
                .WithMany(x => x.Stages)
                .HasForeignKey(x => x.ChampionshipId)
                .WillCascadeOnDelete();
        }
    }
}
