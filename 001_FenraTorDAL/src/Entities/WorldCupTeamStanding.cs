/*
 * Team World Cup standing, stored in its own table with the inherited columns copied in. The
 * category is persisted as a one-letter code in CategoryDbValue, and Category translates it to and
 * from the Categories enum. Each standing owns its per-stage Points rows.
 */
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.Infrastructure.Annotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;

namespace FenraTor.DAL.Entities
{
    public class WorldCupTeamStanding : WorldCupStanding
    {
        public string TeamName { get; set; }

        public string CategoryDbValue { get; private set; }

        public virtual Country Country { get; set; }

        public int WorldCupId { get; set; }
        public virtual WorldCup WorldCup { get; set; }

        public Categories Category
        {
            get
            {
                // Any code other than M, F or X, including null on a newly built standing, reads
                // as Men.
                return CategoryDbValue switch
                {
                    "M" => Categories.Men,
                    "F" => Categories.Women,
                    "X" => Categories.Mixed,
                    _ => Categories.Men,
                };
            }
            set
            {
                // CategoryDbValue has a private setter, so outside code changes the stored code
                // only here.
                CategoryDbValue = DbEnum.GetDbValue(value);
            }
        }

        /// <summary>
        /// Starts empty so points can be added without a null check.
        /// </summary>
        public virtual ICollection<WorldCupTeamPoint> Points { get; set; } = [];

        public WorldCupTeamStanding() { }

        internal new class Configuration : EntityTypeConfiguration<WorldCupTeamStanding>
        {
            public Configuration()
            {
                HasRequired(x => x.WorldCup)
                    .WithMany(s => s.TeamStandings)
                    .HasForeignKey(x => x.WorldCupId)
                    .WillCascadeOnDelete(true);

                Property(s => s.TeamName)
                    .IsRequired()
                    .HasMaxLength(64);

                // Named Category in the table and fixed at one character, matching the
                // single-letter codes.
                Property(s => s.CategoryDbValue)
                    .HasColumnName("Category")
                    .IsRequired()
                    .HasMaxLength(1)
                    .IsFixedLength();

                // EF Map category enum to a different column and ignore enum mapping
                Ignore(s => s.Category);

                // Copies the inherited WorldCupStanding columns into this table instead of sharing
                // a base table.
                Map(x => x.MapInheritedProperties());
                ToTable("WorldCupTeamStanding");

                // Composite unique index for WorldCupId + TeamName + Category
                Property(x => x.WorldCupId)
                    .HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_WorldCupId_TeamName_Category", 1) { IsUnique = true }));

                Property(x => x.TeamName)
                    .HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_WorldCupId_TeamName_Category", 2) { IsUnique = true }));

                // Completes the unique index, so a team name appears once per category per World
                // Cup: Team A Men and Team A Mixed coexist, but a second Team A Men row is
                // rejected.
                Property(x => x.CategoryDbValue)
                    .HasColumnAnnotation("Index", new IndexAnnotation(new IndexAttribute("IX_WorldCupId_TeamName_Category", 3) { IsUnique = true }));
            }
        }
    }
}
