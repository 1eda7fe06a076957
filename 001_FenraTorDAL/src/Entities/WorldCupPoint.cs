/*
 * Abstract base holding an identity key and a point count for world cup point rows; the individual
 * point type maps these columns into its own table.
 */
using System.Data.Entity.ModelConfiguration;

namespace FenraTor.DAL.Entities
{
    public abstract class WorldCupPoint : FenraTor.DAL.Abstract.TimeStampedEntity
    {
        public int WorldCupPointId { get; set; }
        public int Points { get; set; }

        internal class Configuration : EntityTypeConfiguration<WorldCupPoint>
        {
            public Configuration()
            {
                HasKey(x => x.WorldCupPointId);
                Property(x => x.WorldCupPointId).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity);
            }
        }
    }
}
